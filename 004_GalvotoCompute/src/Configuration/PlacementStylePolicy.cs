using System;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Configuration boundary for common placement policy.
/// <para>
/// <c>TagMappingConfiguration.PlacementStyle</c> remains optional JSON text.
/// Null/empty or the <c>Standard</c> token means default placement;
/// <c>EMZ</c> means EMZ placement. Both tokens are matched ordinally,
/// ignoring case. Unknown style text fails validation and resolves to
/// Standard.
/// </para>
/// </summary>
public static class PlacementStylePolicy
{
	public const string StandardJson = "Standard";
	/// <summary>
	/// ToJson writes Standard as null, which TryParse reads back as Standard, so both styles
	/// round-trip.
	/// </summary>
	public const string EmzJson = "EMZ";

	/// <summary>
	/// Validates a persisted placement token without applying culture folding.
	/// Empty text is intentional; <paramref name="style"/> remains Standard when parsing fails.
	/// </summary>
	public static bool TryParse(string json, out PlacementStyle style)
	{
		// Style is set before any check so that every false return leaves Standard.
		style = PlacementStyle.Standard;
		// Whitespace-only text also counts as Standard, not only null or empty text.
		if (string.IsNullOrWhiteSpace(json) || string.Equals(json, StandardJson, StringComparison.OrdinalIgnoreCase)) return true;
		if (string.Equals(json, EmzJson, StringComparison.OrdinalIgnoreCase))
		{
			style = PlacementStyle.Emz;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Reads the optional configuration token into the shared placement enum.
	/// Invalid or empty text deliberately normalises to <see cref="PlacementStyle.Standard"/>.
	/// </summary>
	public static PlacementStyle Resolve(TagMappingConfiguration config)
	{
		Guard.ThrowIfNull(config, nameof(config));
		// Bad text never throws here. It resolves to Standard, the same as a missing token.
		return TryParse(config.PlacementStyle, out var style) ? style : PlacementStyle.Standard;
	}

	/// <summary>
	/// Converts the enum back to persisted text. Standard is represented by an
	/// absent token.
	/// </summary>
	public static string? ToJson(PlacementStyle style) => style == PlacementStyle.Emz ? EmzJson : null;

	/// <summary>
	/// Selects the command placement contract for one mapping row.
	/// An explicitly enabled row-level standard exclusion overrides an EMZ preset.
	/// Standard preset placement never becomes EMZ through row metadata.
	/// </summary>
	public static PlacementStyle ResolveRow(PlacementStyle presetStyle, ResolvedMapping row)
	{
		Guard.ThrowIfNull(row, nameof(row));
		// An Emz preset with UseStandardPlacement false gives Emz. An Emz preset with it true, or
		// any Standard preset, gives Standard.
		return presetStyle == PlacementStyle.Emz && !row.UseStandardPlacement
			? PlacementStyle.Emz
			: PlacementStyle.Standard;
	}
}
