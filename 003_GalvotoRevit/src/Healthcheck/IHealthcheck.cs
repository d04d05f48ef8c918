using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Healthcheck;

/// <summary>
/// Block precedes Warn, so default(CheckSeverity) is Block rather than Warn.
/// </summary>
public enum CheckSeverity
{
    Block,
    Warn
}

/// <summary>
/// One readiness check against the active Revit document + view.
/// </summary>
public interface IHealthcheck
{
    /// <summary>Stable machine name of the check.</summary>
    string Name { get; }

    /// <summary>Runs the check and emits zero or more issues.</summary>
    IEnumerable<HealthcheckIssue> Run(
        ActiveDocumentSnapshot documentSnapshot,
        ActiveViewSnapshot activeViewSnapshot);
}
