/*
 * Replaces the buttons of the "Debug" panel on the "Galvoto" ribbon tab with one dropdown menu.
 * The menu groups the buttons into categories derived from their ids. Clicking an entry does not
 * run the original button's handler. Instead it queues the button id and raises a shared
 * ExternalEvent, whose handler later drains the queue, looks each id up in a map read from an
 * embedded JSON manifest, and creates and executes the named IExternalCommand through reflection.
 * The static event, handler and failure/unload flags are shared across clicks and guarded by Gate,
 * and once BeforeUnload has run, further clicks are refused.
 */
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Infrastructure.Ribbon;

/// <summary>
/// Collapses the debug panel's buttons into a single categorized menu. Menu
/// entries keep the original buttons' metadata (icons, tooltips, enabled state)
/// and forward their commands to Revit through an ExternalEvent, so command
/// construction and Execute run in a Revit API context.
/// </summary>
internal static class DebugRibbonMenu
{
    /// <summary>
    /// Also serves as the marker Apply checks to detect that the panel already holds the menu.
    /// </summary>
    private const string MenuId = "Galvoto_DebugMenu";
    private static readonly object Gate = new();
    private static Autodesk.Revit.UI.ExternalEvent? _externalEvent;
    private static DebugMenuEventHandler? _eventHandler;
    /// <summary>
    /// Latched by EnsureBridge on any setup error and never reset, so a broken manifest is reported
    /// once rather than on every Apply.
    /// </summary>
    private static bool _bridgeFailed;
    /// <summary>
    /// Set only by BeforeUnload and never reset, which blocks both building a new bridge and
    /// queueing further ids.
    /// </summary>
    private static bool _unloaded;

    /// <summary>
    /// Returns quietly when the tab or panel is absent, the panel is empty, it holds no
    /// RibbonButton, or the bridge cannot be built. Calling it again after success is a no-op. The
    /// Clear below also removes any panel items that are not RibbonButton.
    /// </summary>
    public static void Apply()
    {
        var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
        var tab = ribbon?.Tabs.FirstOrDefault(t => t.Id == "Galvoto");
        var source = tab?.Panels.FirstOrDefault(p => p.Source?.Title == "Debug")?.Source;
        if (source is null || source.Items.Count == 0) return;

        // Already applied.
        if (source.Items.Count == 1 && source.Items[0].Id == MenuId) return;

        var buttons = source.Items.OfType<Autodesk.Windows.RibbonButton>().ToArray();
        if (buttons.Length == 0) return;
        // The bridge is set up before the panel is touched, so a manifest failure leaves the
        // original buttons in place.
        if (!EnsureBridge()) return;

        try
        {
            // The menu is built before Clear, so an exception while building leaves the panel
            // unchanged.
            var menu = BuildMenu(buttons);
            source.Items.Clear();
            source.Items.Add(menu);
        }
        catch (Exception ex)
        {
            Trail.Fail("DebugMenu.Apply", ex);
        }
    }

    /// <summary>
    /// Taking Gate means a TryQueue running concurrently either finishes first or sees _unloaded.
    /// Pending ids are dropped so they never run after unload. Both fields are nulled even if
    /// Dispose throws.
    /// </summary>
    public static void BeforeUnload()
    {
        lock (Gate)
        {
            _unloaded = true;
            _eventHandler?.Clear();
            _eventHandler = null;
            try { _externalEvent?.Dispose(); }
            catch (Exception ex) { Trail.Fail("DebugMenu.Unload", ex); }
            _externalEvent = null;
        }
    }

    /// <summary>
    /// GroupBy keeps categories in the order their first button appears. The menu and category rows
    /// reuse the first button's CommandHandler, and only leaf entries get a ForwardCommand. With no
    /// buttons the menu is empty and its CommandHandler is null.
    /// </summary>
    internal static Autodesk.Windows.RibbonMenuButton BuildMenu(
        IEnumerable<Autodesk.Windows.RibbonButton> buttons)
    {
        var originalButtons = buttons.ToArray();
        var menu = new Autodesk.Windows.RibbonMenuButton
        {
            Id = MenuId,
            Text = "Debug",
            ShowText = true,
            ShowImage = false,
            Size = Autodesk.Windows.RibbonItemSize.Standard,
            CommandHandler = originalButtons.FirstOrDefault()?.CommandHandler
        };

        // For example, ids "Debug_DrawX", "Debug_PipeY", "Debug_Aabb" give categories Geometry
        // (holding DrawX and Aabb) then Pipes, with ids ending _Category_0 and _Category_1.
        foreach (var group in originalButtons.GroupBy(button => CategoryFor(button.Id)))
        {
            var category = new Autodesk.Windows.RibbonMenuItem
            {
                Id = "Galvoto_DebugMenu_Category_" + menu.Items.Count,
                Text = group.Key,
                ShowText = true,
                ShowImage = false,
                CommandHandler = menu.CommandHandler
            };

            foreach (var button in group)
            {
                // The entry keeps the original button Id because that string is the key looked up
                // in the manifest command map when the entry is clicked.
                var entry = new Autodesk.Windows.RibbonMenuItem
                {
                    Id = button.Id,
                    // Some original stacked labels contain their own newlines;
                    // keep each Revit menu row single-line and menu-width stable.
                    Text = button.Text?.Replace("\r", " ").Replace("\n", " "),
                    ShowText = button.ShowText,
                    ShowImage = button.ShowImage,
                    IsEnabled = button.IsEnabled,
                    Image = button.Image,
                    LargeImage = button.LargeImage,
                    ToolTip = button.ToolTip,
                    CommandHandler = new ForwardCommand(button.Id)
                };

                category.Items.Add(entry);
            }

            menu.Items.Add(category);
        }

        return menu;
    }

    /// <summary>
    /// Creates the handler and ExternalEvent once. Later calls return the cached result, and after
    /// a failure or unload they return false without retrying.
    /// </summary>
    private static bool EnsureBridge()
    {
        lock (Gate)
        {
            if (_externalEvent is not null) return true;
            if (_bridgeFailed || _unloaded) return false;

            try
            {
                var map = DebugMenuCommandMap.Load();
                // An empty map is treated as a failure, so no menu is built whose every entry
                // would fail.
                if (map.Count == 0) throw new InvalidOperationException("Debug menu command map is empty.");
                _eventHandler = new DebugMenuEventHandler(map);
                _externalEvent = Autodesk.Revit.UI.ExternalEvent.Create(_eventHandler);
                return true;
            }
            catch (Exception ex)
            {
                _bridgeFailed = true;
                _eventHandler = null;
                Trail.Fail("DebugMenu.Bridge", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// The id is enqueued before Raise so the handler will find it whenever Execute runs. Pending
    /// counts as success because an already-raised event will drain the whole queue, including this
    /// id.
    /// </summary>
    private static bool TryQueue(string buttonId)
    {
        lock (Gate)
        {
            if (_unloaded || _externalEvent is null || _eventHandler is null) return false;
            _eventHandler.Enqueue(buttonId);
            var result = _externalEvent.Raise();
            if (result is Autodesk.Revit.UI.ExternalEventRequest.Accepted or
                Autodesk.Revit.UI.ExternalEventRequest.Pending)
            {
                return true;
            }

            // Raise was refused, so the id just added is taken back out rather than left to run on
            // some later, unrelated event.
            _eventHandler.Remove(buttonId);
            return false;
        }
    }

    /// <summary>
    /// Wraps one button id. Execute only hands that id to TryQueue and warns the user if it was not
    /// queued.
    /// </summary>
    private sealed class ForwardCommand : System.Windows.Input.ICommand
    {
        private readonly string _buttonId;
        public ForwardCommand(string buttonId) { _buttonId = buttonId; }
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            try
            {
                if (TryQueue(_buttonId)) return;
                ShowWarning("Galvoto could not start that debug command. Try again when Revit is idle.");
            }
            catch (Exception ex)
            {
                Trail.Fail("DebugMenu.Forward", ex);
            }
        }
    }

    /// <summary>
    /// Shared by all menu entries. Clicks enqueue ids from the UI side, and Revit calls Execute
    /// when the raised event is serviced.
    /// </summary>
    private sealed class DebugMenuEventHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        private readonly Dictionary<string, string> _commandMap;
        private readonly object _queueLock = new();
        private readonly Queue<string> _pending = new();

        public DebugMenuEventHandler(Dictionary<string, string> commandMap) => _commandMap = commandMap;

        public void Enqueue(string buttonId)
        {
            lock (_queueLock) _pending.Enqueue(buttonId);
        }

        /// <summary>
        /// Removes only the last matching id. Earlier duplicates from previous clicks stay queued:
        /// [A, B, A] with Remove(A) becomes [A, B].
        /// </summary>
        public void Remove(string buttonId)
        {
            lock (_queueLock)
            {
                var remaining = _pending.ToList();
                for (var i = remaining.Count - 1; i >= 0; i--)
                {
                    if (!string.Equals(remaining[i], buttonId, StringComparison.Ordinal)) continue;
                    remaining.RemoveAt(i);
                    break;
                }
                _pending.Clear();
                foreach (var item in remaining) _pending.Enqueue(item);
            }
        }

        public void Clear() { lock (_queueLock) _pending.Clear(); }
        public string GetName() => "Galvoto Debug Menu Commands";

        /// <summary>
        /// Takes a snapshot and clears the queue under the lock, then runs outside it, so clicks
        /// during a long command queue up for a later event. Each command fails independently.
        /// Every failure is logged but only the first is shown.
        /// </summary>
        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            List<string> batch;
            lock (_queueLock) { batch = _pending.ToList(); _pending.Clear(); }

            string? firstError = null;
            foreach (var buttonId in batch)
            {
                try { RunCommand(buttonId, app); }
                catch (Exception ex)
                {
                    Trail.Fail("DebugMenu.Execute", ex);
                    firstError ??= $"{buttonId}: {ex.GetType().Name}: {ex.Message}";
                }
            }
            if (firstError is not null)
                ShowWarning("Galvoto debug command failed: " + firstError);
        }

        /// <summary>
        /// Resolves the mapped type name only within this assembly and instantiates it before the
        /// safety check. A Failed result is turned into an exception, while Succeeded and Cancelled
        /// both count as done.
        /// </summary>
        private void RunCommand(string buttonId, Autodesk.Revit.UI.UIApplication app)
        {
            if (!_commandMap.TryGetValue(buttonId, out var fullName) || string.IsNullOrWhiteSpace(fullName))
                throw new InvalidOperationException($"Button '{buttonId}' has no command mapping.");
            var type = typeof(DebugRibbonMenu).Assembly.GetType(fullName)
                ?? throw new InvalidOperationException($"Command type '{fullName}' was not found in the Pack assembly.");
            if (Activator.CreateInstance(type) is not Autodesk.Revit.UI.IExternalCommand command)
                throw new InvalidOperationException($"Type '{fullName}' does not implement IExternalCommand.");
            // A refusal from the safety gate skips the command silently, with no warning and no
            // logged error.
            if (!EnsureSafetyAllowed(buttonId)) return;

            var data = CreateCommandData(app);
            var elements = new Autodesk.Revit.DB.ElementSet();
            var message = string.Empty;
            var result = command.Execute(data, ref message, elements);
            if (result == Autodesk.Revit.UI.Result.Failed)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                    ? "Command returned Failed." : message);
        }

        /// <summary>
        /// Activator is called with nonPublic true, so a non-public constructor is accepted. Only
        /// Application is set and every other member keeps its default.
        /// </summary>
        private static Autodesk.Revit.UI.ExternalCommandData CreateCommandData(Autodesk.Revit.UI.UIApplication app)
        {
            var commandData = (Autodesk.Revit.UI.ExternalCommandData)Activator.CreateInstance(
                typeof(Autodesk.Revit.UI.ExternalCommandData), true)!;
            commandData.Application = app;
            return commandData;
        }

        /// <summary>
        /// Fails open: if no gate service is registered, or the gate throws, the command is
        /// allowed.
        /// </summary>
        private static bool EnsureSafetyAllowed(string buttonId)
        {
            try
            {
                if (GalvotoApplication.Services?.GetService(typeof(Galvoto.Revit.Host.Abstractions.IFeatureSafetyGate))
                    is not Galvoto.Revit.Host.Abstractions.IFeatureSafetyGate gate)
                    return true;
                return gate.EnsureAllowed(buttonId);
            }
            catch (Exception ex)
            {
                Trail.Fail("DebugMenu.Safety", ex);
                return true;
            }
        }
    }

    private static class DebugMenuCommandMap
    {
        public static Dictionary<string, string> Load()
        {
            var json = ReadEmbeddedManifest();
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            var manifest = System.Text.Json.JsonSerializer.Deserialize<DebugMenuManifest>(json, options)
                ?? throw new InvalidOperationException("Debug menu manifest did not deserialize.");

            // Ordinal and first-wins: a later duplicate id is skipped, as is any entry lacking an
            // id or a command class name.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var panel in manifest.Panels ?? Enumerable.Empty<DebugMenuPanel>())
            {
                foreach (var button in Flatten(panel.Buttons))
                {
                    if (string.IsNullOrWhiteSpace(button.Id) ||
                        string.IsNullOrWhiteSpace(button.CommandClassName) ||
                        map.ContainsKey(button.Id))
                    {
                        continue;
                    }

                    map[button.Id] = button.CommandClassName;
                }
            }

            return map;
        }

        /// <summary>
        /// Depth-first pre-order, so a button comes before its stacked children. A parent id
        /// therefore wins over a same-named nested one.
        /// </summary>
        private static IEnumerable<DebugMenuButton> Flatten(IEnumerable<DebugMenuButton>? buttons)
        {
            foreach (var button in buttons ?? Enumerable.Empty<DebugMenuButton>())
            {
                yield return button;
                foreach (var nested in Flatten(button.StackedButtons)) yield return nested;
            }
        }

        /// <summary>
        /// The resource is chosen by a case-insensitive suffix match, and the first match is used
        /// if several end with the manifest name.
        /// </summary>
        private static string ReadEmbeddedManifest()
        {
            var assembly = typeof(DebugRibbonMenu).Assembly;
            var name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("command-pack-manifest.json", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Embedded 'command-pack-manifest.json' was not found in the Pack assembly.");
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException($"Could not open embedded resource '{name}'.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private sealed class DebugMenuManifest
        {
            [System.Text.Json.Serialization.JsonPropertyName("panels")]
            public List<DebugMenuPanel>? Panels { get; set; }
        }

        private sealed class DebugMenuPanel
        {
            [System.Text.Json.Serialization.JsonPropertyName("buttons")]
            public List<DebugMenuButton>? Buttons { get; set; }
        }

        private sealed class DebugMenuButton
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public string? Id { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("commandClassName")]
            public string? CommandClassName { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("stackedButtons")]
            public List<DebugMenuButton>? StackedButtons { get; set; }
        }
    }

    /// <summary>
    /// The menu's one WPF call, in its own method: where WPF is absent (Mono) only this call fails,
    /// not the click and event handlers around it.
    /// </summary>
    private static void ShowWarning(string text) =>
        System.Windows.MessageBox.Show(text, "Galvoto", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    /// <summary>
    /// The checks run top to bottom and the first match wins. So "Debug_PipeConnectorDetail" lands
    /// in Classification, not Pipes, and a null id goes to Other Diagnostics.
    /// </summary>
    private static string CategoryFor(string? id)
    {
        if (id is null) return "Other Diagnostics";
        if (id.EndsWith("Classification", StringComparison.Ordinal) ||
            id == "Debug_SelectedElementParameters" ||
            id == "Debug_NormalIdentity" ||
            id.EndsWith("ConnectorDetail", StringComparison.Ordinal)) return "Classification";
        if (id.StartsWith("Debug_Congestion", StringComparison.Ordinal)) return "Congestion";
        if (id.StartsWith("Debug_Draw", StringComparison.Ordinal)) return "Geometry";
        if (id.StartsWith("Debug_Tag", StringComparison.Ordinal)) return "Tag Diagnostics";
        if (id.StartsWith("Debug_Align", StringComparison.Ordinal) ||
            id.StartsWith("Debug_Section", StringComparison.Ordinal)) return "Align & Sections";
        if (id.StartsWith("Debug_Pipe", StringComparison.Ordinal)) return "Pipes";
        if (id.StartsWith("Debug_Conduit", StringComparison.Ordinal)) return "Conduits";
        if (id.StartsWith("Debug_AutoTag", StringComparison.Ordinal)) return "Auto-Tag Diagnostics";
        return id switch
        {
            "Debug_Aabb" or "Debug_SolidLines" or "Debug_SymbolLines" or
                "Debug_GenericModelExtraction" or "Debug_SymbolHullCacheProbe" => "Geometry",
            "Debug_PlacementTrace" or "Debug_DuctInsideLayout" or "Debug_TestLog" => "Auto-Tag Diagnostics",
            _ => "Other Diagnostics"
        };
    }
}
