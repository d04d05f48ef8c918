using System;
using System.Reflection;
using Galvoto.Revit.Host.Manifest;

namespace Galvoto.Revit.Host.CommandPack;

/// <summary>
/// A pack loaded from one folder: its service provider, command assembly and manifest.
/// Generation is 0 until the click router publishes it.
/// </summary>
public sealed class LoadedCommandPack
{
    public LoadedCommandPack(
        IServiceProvider services,
        Assembly commandAssembly,
        CommandPackManifest manifest,
        string version,
        string packDirectory)
    {
        Services = services;
        CommandAssembly = commandAssembly;
        Manifest = manifest;
        Version = version;
        PackDirectory = packDirectory;
    }

    public IServiceProvider Services { get; }
    public Assembly CommandAssembly { get; }
    public CommandPackManifest Manifest { get; }
    public string Version { get; }
    public string PackDirectory { get; }
    public long Generation { get; private set; }

    internal void AssignGeneration(long generation) => Generation = generation;
}
