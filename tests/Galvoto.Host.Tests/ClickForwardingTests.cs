/*
 * Tests how ribbon clicks reach pack commands through ClickRouterState, ClickRouter and
 * ClickForwarderCommand. Both tests publish packs built from TestPack manifests whose buttons name
 * RecordingCommand, and its static Runs counter shows how often a command actually ran. Each test
 * publishes null at the end because the router state is static and shared between tests. The
 * second test uses reflection on non-public Revit API members to register the forwarder's command
 * id, construct a UIControlledApplication, raise a ribbon click and take the posted command.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Ribbon;
using Xunit;

namespace Galvoto.Host.Tests;

public class ClickForwardingTests
{
    /// <summary>
    /// A pending command stored under a pack that a later publish has replaced must not run, while
    /// one stored under the current pack runs once.
    /// </summary>
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public void Forwarder_runs_a_click_only_under_the_generation_it_was_stored_for(bool storedUnderOldPack, int expectedRuns)
    {
        var manifest = TestPack.Manifest(TestPack.Panel("Main",
            TestPack.Button("AutoTag", typeof(RecordingCommand).FullName!)));
        // Both packs come from the same manifest and differ only as objects, so the outcome
        // depends on which pack instance the command was stored under.
        var oldPack = NewPack(manifest);
        var newPack = NewPack(manifest);
        ClickRouterState.PublishActivePack(oldPack);
        ClickRouterState.PublishActivePack(newPack);
        // Runs is static, so it is reset right before the click instead of relying on test order.
        RecordingCommand.Runs = 0;

        ClickRouterState.StorePendingCommand(storedUnderOldPack ? oldPack : newPack, "AutoTag");
        var message = string.Empty;
        var result = new ClickForwarderCommand().Execute(null!, ref message, null!);

        // Succeeded is expected even in the case where nothing runs.
        Assert.Equal(Result.Succeeded, result);
        Assert.Equal(expectedRuns, RecordingCommand.Runs);
        // The pending command is cleared whether or not it ran.
        Assert.Null(ClickRouterState.PendingCommand);
        ClickRouterState.PublishActivePack(null);
    }

    [Fact]
    public void A_click_runs_a_debug_menu_entry_once_by_its_own_handler_and_a_pack_button_through_the_forwarder()
    {
        var command = typeof(RecordingCommand).FullName!;
        ClickRouterState.PublishActivePack(NewPack(TestPack.Manifest(TestPack.Panel("Main",
            TestPack.Button("AutoTag", command), TestPack.Button("Debug_PipeRuns", command)))));
        // Registering the forwarder's id lets the router's post of that command be accepted.
        typeof(RevitCommandId).GetMethod("Register", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [ClickRouter.ForwarderCommandId]);
        var ui = new UIApplication(null!);
        // The router listens through a UIControlledApplication wrapping the same UIApplication
        // that ClickThenIdle takes posted commands from.
        var router = new ClickRouter((UIControlledApplication)Activator.CreateInstance(typeof(UIControlledApplication),
            BindingFlags.NonPublic | BindingFlags.Instance, null, [ui, null], null)!);
        var entry = new EntryHandler();
        RecordingCommand.Runs = 0;
        router.Start();
        try
        {
            // A menu item with its own handler runs that handler once and does not also run
            // through the forwarder.
            ClickThenIdle(ui, new RibbonMenuItem { Id = "Debug_PipeRuns", CommandHandler = entry });
            Assert.Equal((1, 0), (entry.Runs, RecordingCommand.Runs));
            // A plain button with no handler runs only through the posted forwarder command.
            ClickThenIdle(ui, new RibbonButton { Id = "AutoTag" });
            Assert.Equal((1, 1), (entry.Runs, RecordingCommand.Runs));
        }
        finally
        {
            // Stopping in finally detaches the router even when an assertion fails.
            router.Stop();
            ClickRouterState.PublishActivePack(null);
        }
    }

    /// <summary>As the Revit stand-in: the click runs the item's handler and tells the listeners; idle runs a posted command.</summary>
    private static void ClickThenIdle(UIApplication ui, RibbonItem item)
    {
        typeof(ComponentManager).GetMethod("Activate", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [item]);
        // Nothing posted means the click was fully handled by the item itself, as for the menu
        // entry.
        if (typeof(UIApplication).GetMethod("TakePostedCommand", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(ui, null) is null)
            return;
        var message = string.Empty;
        new ClickForwarderCommand().Execute(null!, ref message, null!);
    }

    private sealed class EntryHandler : System.Windows.Input.ICommand
    {
        public int Runs;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => Runs++;
    }

    /// <summary>
    /// NoServices resolves nothing, the assembly is the test assembly that holds RecordingCommand,
    /// and each pack gets a fresh directory.
    /// </summary>
    private static LoadedCommandPack NewPack(Galvoto.Revit.Host.Manifest.CommandPackManifest manifest) =>
        new(new NoServices(), typeof(RecordingCommand).Assembly, manifest, manifest.Version, TestPack.NewDirectory());

    private sealed class NoServices : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}

public sealed class RecordingCommand : IExternalCommand
{
    /// <summary>
    /// Static so that the count holds no matter which instance ran.
    /// </summary>
    public static int Runs;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Runs++;
        return Result.Succeeded;
    }
}
