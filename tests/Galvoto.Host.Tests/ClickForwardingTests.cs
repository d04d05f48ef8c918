using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Ribbon;
using Xunit;

namespace Galvoto.Host.Tests;

public class ClickForwardingTests
{
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public void Forwarder_runs_a_click_only_under_the_generation_it_was_stored_for(bool storedUnderOldPack, int expectedRuns)
    {
        var manifest = TestPack.Manifest(TestPack.Panel("Main",
            TestPack.Button("AutoTag", typeof(RecordingCommand).FullName!)));
        var oldPack = NewPack(manifest);
        var newPack = NewPack(manifest);
        ClickRouterState.PublishActivePack(oldPack);
        ClickRouterState.PublishActivePack(newPack);
        RecordingCommand.Runs = 0;

        ClickRouterState.StorePendingCommand(storedUnderOldPack ? oldPack : newPack, "AutoTag");
        var message = string.Empty;
        var result = new ClickForwarderCommand().Execute(null!, ref message, null!);

        Assert.Equal(Result.Succeeded, result);
        Assert.Equal(expectedRuns, RecordingCommand.Runs);
        Assert.Null(ClickRouterState.PendingCommand);
        ClickRouterState.PublishActivePack(null);
    }

    private static LoadedCommandPack NewPack(Galvoto.Revit.Host.Manifest.CommandPackManifest manifest) =>
        new(new NoServices(), typeof(RecordingCommand).Assembly, manifest, manifest.Version, TestPack.NewDirectory());

    private sealed class NoServices : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}

public sealed class RecordingCommand : IExternalCommand
{
    public static int Runs;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Runs++;
        return Result.Succeeded;
    }
}
