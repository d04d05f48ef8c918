namespace Galvoto.Revit.Host.Abstractions;

/// <summary>
/// Key/value session state shared by the host and the command pack (e.g. "accessToken").
/// </summary>
public interface ISessionStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Remove(string key);
}
