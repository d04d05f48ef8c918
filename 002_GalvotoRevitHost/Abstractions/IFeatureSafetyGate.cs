namespace Galvoto.Revit.Host.Abstractions;

/// <summary>
/// Safety-switch check run before a ribbon command starts; called with the button id.
/// Returns false when the feature is paused.
/// </summary>
public interface IFeatureSafetyGate
{
    bool EnsureAllowed(string featureKey);
}
