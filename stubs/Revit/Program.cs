// The Revit stand-in's entry point: Revit.exe <.addin file or folder> [action ...]
// Actions come from the remaining arguments, else from stdin, one per line (README.md lists them).
namespace RevitStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Revit.exe <.addin file or folder> [action ...]   (no actions: read them from stdin)");
            return 2;
        }

        var session = new RevitSession(AddinManifest.Read(args[0]));
        session.Start();
        var actions = args.Length > 1 ? args.Skip(1) : ReadLines(Console.In);
        foreach (var line in actions)
        {
            var action = line.Trim();
            if (action.Length == 0 || action.StartsWith("#", StringComparison.Ordinal)) continue;
            Console.WriteLine($"> {action}");
            if (!session.Perform(action)) break;
        }

        session.Shutdown();
        return 0;
    }

    private static IEnumerable<string> ReadLines(TextReader reader)
    {
        string? line;
        while ((line = reader.ReadLine()) is not null) yield return line;
    }
}
