using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Galvoto.Revit.Host.CommandPack;

/// <summary>
/// Isolated <see cref="AssemblyLoadContext"/> for third-party command-pack dependencies.
/// Revit API and Host-owned contracts must resolve through the default context
/// so type identity remains stable.
/// </summary>
internal sealed class CommandPackLoadContext : AssemblyLoadContext
{
    /// <summary>
    /// Host-owned contracts that third-party packs compile against.
    /// Must stay on the default ALC as definition-only assemblies.
    /// </summary>
    private static readonly string[] HostOwnedAssemblyNames =
    {
        "Galvoto.Revit.Host.Abstractions",
        "Galvoto.LookupEngine.UI",
        "Galvoto.LookupEngine.UI.Abstractions",
    };

    private readonly string _packDirectory;

    /// <summary>
    /// The context is collectible, so it can unload only when nothing still references its
    /// assemblies or types.
    /// </summary>
    public CommandPackLoadContext(string packDirectory)
        : base(isCollectible: true)
    {
        _packDirectory = packDirectory;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Host-owned contracts are checked first and loaded into the default context, so a pack
        // folder's own copy of a contract is never used. Returning null here would leave
        // resolution to the default context's own probing.
        if (ShouldLoadFromHostDirectory(assemblyName))
        {
            return LoadHostOwnedAssemblyFromDefaultContext(assemblyName);
        }

        if (ShouldResolveFromDefault(assemblyName))
        {
            return null;
        }

        var dependencyPath = Path.Combine(_packDirectory, assemblyName.Name + ".dll");
        if (!File.Exists(dependencyPath))
        {
            // Any name not on the default list must come from the pack folder. Throwing here means
            // it never falls back to another copy.
            throw new FileNotFoundException(
                $"Pack dependency '{assemblyName.Name}.dll' was not found in '{_packDirectory}'. " +
                "Only framework, Revit API, AdWindows, and Host-owned assemblies (Host.Abstractions, LookupEngine.UI) " +
                "may resolve from the default context.",
                dependencyPath);
        }

        // The stream is closed once the assembly is loaded, so this method does not keep the
        // pack's file open, and the loaded assembly reports an empty Location.
        using var stream = File.OpenRead(dependencyPath);
        return LoadFromStream(stream);
    }

    /// <summary>
    /// Framework, Revit API, AdWindows, and satellite resource assemblies must resolve
    /// through the default context so type identity stays stable.
    /// </summary>
    private static bool ShouldResolveFromDefault(AssemblyName assemblyName)
    {
        var simpleName = assemblyName.Name ?? "";

        // Only the satellite suffix is matched case-insensitively. Exact names are case-sensitive.
        // The "System." prefix sends a pack's copy of, for example, System.Text.Json to the
        // default context.
        return simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)
            || simpleName == "RevitAPI"
            || simpleName == "RevitAPIUI"
            || simpleName == "AdWindows"
            || simpleName == "WindowsBase"
            || simpleName == "PresentationCore"
            || simpleName == "PresentationFramework"
            || simpleName == "System.Xaml"
            || simpleName == "UIAutomationProvider"
            || simpleName == "UIAutomationTypes"
            || simpleName == "Microsoft.VisualBasic"
            || simpleName == "Microsoft.Win32.Registry"
            || simpleName == "Microsoft.Win32.Primitives"
            || simpleName == "netstandard"
            || simpleName == "mscorlib"
            || simpleName.StartsWith("System.", StringComparison.Ordinal)
            || simpleName.StartsWith("Microsoft.CSharp", StringComparison.Ordinal);
    }

    /// <summary>
    /// Host-owned contract assemblies must resolve from the Host directory on the default ALC
    /// before the isolated pack folder is consulted.
    /// </summary>
    private static bool ShouldLoadFromHostDirectory(AssemblyName assemblyName)
    {
        var simpleName = assemblyName.Name ?? "";
        foreach (var candidate in HostOwnedAssemblyNames)
        {
            if (string.Equals(simpleName, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a Host-owned assembly already loaded in the default ALC, or loads it
    /// from the Host directory into the default ALC.
    /// </summary>
    private static Assembly LoadHostOwnedAssemblyFromDefaultContext(AssemblyName assemblyName)
    {
        var simpleName = assemblyName.Name
            ?? throw new FileNotFoundException("Cannot resolve an assembly with no name from the Host directory.");

        // The match is on simple name only, so whichever version is already loaded is returned.
        foreach (var loaded in AssemblyLoadContext.Default.Assemblies)
        {
            if (string.Equals(loaded.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
            {
                return loaded;
            }
        }

        // If the Host itself was loaded without a file path, Location is empty and
        // GetDirectoryName returns null, which throws here.
        var hostDirectory = Path.GetDirectoryName(typeof(CommandPackLoadContext).Assembly.Location)
            ?? throw new InvalidOperationException("Cannot resolve the Galvoto Host assembly directory.");

        var hostAssemblyPath = Path.Combine(hostDirectory, simpleName + ".dll");
        if (!File.Exists(hostAssemblyPath))
        {
            throw new FileNotFoundException(
                $"Host-owned assembly '{simpleName}.dll' was not found in the Host folder '{hostDirectory}'. " +
                "Run ./dev all <year> so Host-owned default-ALC dependencies (Host.Abstractions, LookupEngine.UI) " +
                "are deployed beside Galvoto.Revit.Host.dll.",
                hostAssemblyPath);
        }

        DiagnosticLogger.Log("CommandPackLoadContext: loading Host-owned assembly into default ALC: " + hostAssemblyPath);
        return AssemblyLoadContext.Default.LoadFromAssemblyPath(hostAssemblyPath);
    }
}
