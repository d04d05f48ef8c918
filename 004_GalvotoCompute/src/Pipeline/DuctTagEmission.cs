/*
 * Duct source kinds, default per-content frequencies for duct tag emission, and whether an
 * emission is required or a frequency fill.
 */
namespace Galvoto.Compute.Pipeline;

public enum DuctSourceKind { Standard, Fabrication }

public static class DuctTagEmissionDefaults
{
    public const int LengthFrequency = 1;
    public const int NumberFrequency = 1;
    public const int SizeFrequency = 5;
    public const int LiningThicknessFrequency = 5;
    public const int InsulationThicknessFrequency = 0;
    public const int ElevationFrequency = 5;
    public const int SystemAbbreviationFrequency = 0;
}

public enum DuctTagEmissionKind { Required, FrequencyFill }
