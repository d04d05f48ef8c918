using Autodesk.Revit.UI;
using Galvoto.Client.Safety;
using Galvoto.Revit.Host.Abstractions;

namespace Galvoto.Revit.Auth;

/// <summary>
/// The remote safety switch as the host and the debug menu ask it: a paused feature shows the
/// switch's title and message and does not start.
/// </summary>
public sealed class SafetyGate : IFeatureSafetyGate
{
    private readonly ISafetySwitchService _safetySwitch;

    public SafetyGate(ISafetySwitchService safetySwitch)
    {
        _safetySwitch = safetySwitch ?? throw new ArgumentNullException(nameof(safetySwitch));
    }

    public bool EnsureAllowed(string featureKey)
    {
        var decision = _safetySwitch.GetDecision(featureKey);
        if (decision.Allowed)
            return true;

        TaskDialog.Show(decision.Title, decision.Message);
        return false;
    }
}
