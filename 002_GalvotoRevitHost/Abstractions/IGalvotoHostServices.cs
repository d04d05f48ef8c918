namespace Galvoto.Revit.Host.Abstractions;

/// <summary>
/// Services the host hands to the command pack's <c>PackBootstrapper.Build</c>.
/// </summary>
public interface IGalvotoHostServices
{
    ISessionStore SessionStore { get; }
    string ApiBaseUrl { get; }
    string AppDataDirectory { get; }
}
