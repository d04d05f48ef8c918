/*
 * Describes a failed configuration file by kind, source and message, and shows any recovery
 * instruction after a blank line.
 */
namespace Galvoto.Compute.Configuration;

public sealed record ConfigurationFileFailure(
    ConfigurationFileFailureKind Kind,
    string Source,
    string Message,
    string RecoveryInstruction)
{
    public string DisplayText =>
        string.IsNullOrWhiteSpace(RecoveryInstruction)
            ? Message
            : Message + "\n\n" + RecoveryInstruction;
}
