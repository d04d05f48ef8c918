namespace Galvoto.Revit.Configuration;

/// <summary>
/// Contract version and status values of a cascade answer.
/// </summary>
internal static class CascadeAnswerProtocol
{
    /// <summary>The contract version this client understands.</summary>
    internal const int ContractVersion = 1;

    /// <summary>
    /// These are the two status values a cascade answer may carry under ContractVersion.
    /// </summary>
    internal const string Answered = "answered";
    internal const string Declined = "declined";
}
