using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Host.Manifest;
using Xunit;

namespace Galvoto.Revit.Tests;

public class ManifestTests
{
    private static readonly Assembly Pack = typeof(Galvoto.Revit.PackBootstrapper).Assembly;

    [Fact]
    public void Shipped_manifest_passes_the_host_validator_and_gives_every_pack_command_a_button()
    {
        var reader = new CommandPackManifestReader();
        var manifest = reader.Read(Path.Combine(AppContext.BaseDirectory, "commands-manifest.json"));
        var version = reader.ReadVersion(Path.Combine(AppContext.BaseDirectory, "version.json"));

        var validation = new CommandPackManifestValidator().Validate(manifest, version, AppContext.BaseDirectory);
        Assert.True(validation.IsValid, string.Join(Environment.NewLine, validation.Errors));
        Assert.Equal(Pack.GetName().Name + ".dll", manifest.CommandAssemblyName);

        // The host creates each command with Activator.CreateInstance on the name it finds here.
        var named = Leaves(manifest).Select(button => button.CommandClassName).ToList();
        var unresolved = named.Where(name => Pack.GetType(name) is not { IsAbstract: false } type
            || !typeof(IExternalCommand).IsAssignableFrom(type)
            || type.GetConstructor(Type.EmptyTypes) is null).ToList();
        Assert.Empty(unresolved);

        var commands = LoadableTypes()
            .Where(type => !type.IsAbstract && IsCommand(type))
            .Select(type => type.FullName!);
        Assert.Empty(commands.Except(named, StringComparer.Ordinal));

        // The tagging commands sit in the Tagging panel under their profiles' ids and names (the safety switch takes the id).
        var tagging = Leaves(manifest.Panels.Where(panel => panel.Title == "Tagging")).ToList();
        Assert.All(new[] { AutoTagPipelineProfile.Place, AutoTagPipelineProfile.Retag, AutoTagPipelineProfile.Emz }, profile =>
            Assert.Contains(tagging, button => button.Id == profile.TrailCommandName && button.Text == profile.DisplayName));
    }

    [Fact]
    public void Embedded_manifest_is_the_shipped_one_and_the_debug_menu_maps_every_debug_button()
    {
        string? resource = Pack.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith("command-pack-manifest.json", StringComparison.OrdinalIgnoreCase));
        Assert.NotNull(resource);
        using (var embedded = new StreamReader(Pack.GetManifestResourceStream(resource!)!))
        {
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "commands-manifest.json")), embedded.ReadToEnd());
        }

        var load = Pack.GetType("Galvoto.Revit.Infrastructure.Ribbon.DebugRibbonMenu+DebugMenuCommandMap")!
            .GetMethod("Load", BindingFlags.Public | BindingFlags.Static)!;
        var map = (Dictionary<string, string>)load.Invoke(null, null)!;

        var manifest = new CommandPackManifestReader().Read(Path.Combine(AppContext.BaseDirectory, "commands-manifest.json"));
        var debugButtons = Leaves(manifest.Panels.Where(panel => panel.Title == "Debug")).ToList();
        Assert.NotEmpty(debugButtons);
        Assert.All(debugButtons, button =>
        {
            Assert.StartsWith("Debug_", button.Id);
            Assert.True(map.TryGetValue(button.Id, out var mapped), button.Id + " is not in the debug menu's command map");
            Assert.Equal(button.CommandClassName, mapped);
        });
    }

    private static IEnumerable<ManifestButton> Leaves(CommandPackManifest manifest) => Leaves(manifest.Panels);

    private static IEnumerable<ManifestButton> Leaves(IEnumerable<ManifestPanel> panels) =>
        panels.SelectMany(panel => panel.Buttons).SelectMany(LeavesOf);

    private static IEnumerable<ManifestButton> LeavesOf(ManifestButton button) =>
        button.IsSeparator ? []
        : button.StackedButtons is { Count: > 0 } stacked ? stacked.SelectMany(LeavesOf)
        : [button];

    /// <summary>Types deriving from WPF windows do not load under Mono; the commands do. They are read from a copy loaded by
    /// bytes, as the host loads the pack: Mono keeps a type that failed to load failed, and so every type holding it.</summary>
    private static IEnumerable<Type> LoadableTypes()
    {
        try
        {
            return Assembly.Load(File.ReadAllBytes(Pack.Location)).GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.OfType<Type>();
        }
    }

    /// <summary>A type holding a WPF value (e.g. a review row's Thickness) cannot be checked under Mono; it is no command.</summary>
    private static bool IsCommand(Type type)
    {
        try
        {
            return typeof(IExternalCommand).IsAssignableFrom(type);
        }
        catch (TypeLoadException)
        {
            return false;
        }
    }
}
