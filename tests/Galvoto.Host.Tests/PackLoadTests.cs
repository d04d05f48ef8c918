/*
 * Checks two things against pack folders written to disk: the command pack loader's refusals and
 * the host's startup recovery. Both load cases throw before any assembly is loaded. A missing
 * client DLL gives a load exception. A version.json version that differs from the manifest's gives
 * a validation exception.
 */
using System;
using System.IO;
using Galvoto.Revit.Host;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Manifest;
using Xunit;

namespace Galvoto.Host.Tests;

public class PackLoadTests
{
    [Theory]
    [InlineData("1.4.0", "Galvoto.Revit.dll,Galvoto.Compute.dll", typeof(CommandPackLoadException), "'Galvoto.Client.dll' not found")]
    [InlineData("1.4.1", "Galvoto.Revit.dll,Galvoto.Client.dll,Galvoto.Compute.dll", typeof(CommandPackValidationException),
        "does not match version.json version '1.4.1'")]
    public void Load_refuses_a_pack_before_loading_any_assembly(
        string fileVersion, string files, Type expected, string expectedMessage)
    {
        var dir = TestPack.NewDirectory();
        // The manifest always declares 1.4.0; only the version.json version and the list of empty
        // files change between cases.
        TestPack.Write(dir, "1.4.0", fileVersion, files.Split(','));
        var loader = new CommandPackLoader(new CommandPackManifestReader(), new CommandPackManifestValidator());
        var services = new GalvotoHostServices(new SessionStore(), "http://127.0.0.1:5000/", dir);

        var ex = Assert.Throws(expected, () => loader.Load(dir, services));

        Assert.Contains(expectedMessage, ex.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Startup_recovery_restores_previous_only_when_current_is_missing(bool currentExists)
    {
        var root = TestPack.NewDirectory();
        Directory.CreateDirectory(Path.Combine(root, "previous"));
        File.WriteAllText(Path.Combine(root, "previous", "version.json"), "{\"version\":\"1.3.0\"}");
        if (currentExists)
            Directory.CreateDirectory(Path.Combine(root, "current"));

        GalvotoHostApplication.StartupRecovery(root);

        // With no current folder, the previous pack ends up as current, so current holds its
        // version.json and previous is gone; when current already exists, previous is left in
        // place.
        Assert.Equal(!currentExists, File.Exists(Path.Combine(root, "current", "version.json")));
        Assert.Equal(currentExists, Directory.Exists(Path.Combine(root, "previous")));
    }
}
