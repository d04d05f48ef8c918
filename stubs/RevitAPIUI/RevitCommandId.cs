// Stand-in for Revit's API (RevitAPIUI): command ids. The external commands a session registers from its
// .addin manifests are found by their AddInId (any letter case).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public class RevitCommandId : APIObject
{
    private static readonly Dictionary<string, RevitCommandId> Registered = new(StringComparer.OrdinalIgnoreCase);

    private RevitCommandId(string name) => Name = name;

    public string Name { get; }

    public static RevitCommandId? LookupCommandId(string name)
    {
        lock (Registered)
            return name is not null && Registered.TryGetValue(name, out var id) ? id : null;
    }

    internal static RevitCommandId Register(string name)
    {
        lock (Registered)
        {
            var id = new RevitCommandId(name);
            Registered[name] = id;
            return id;
        }
    }
}
