/*
 * Hosts the Galvoto command pack inside Revit: OnStartup runs a fixed sequence that prepares
 * dependencies for the running Revit version, resolves the AppData folder and API base URL, and
 * locates the pack root next to the host DLL. It then repairs an interrupted pack swap, loads the
 * pack from current, builds its ribbon, calls the pack's OnRibbonBuilt hook and hands the pack to
 * ClickRouter. Only after that does it create the HTTP client and update service and publish them,
 * with the pack, into the static UpdateCommandState. OnShutdown tears these pieces down in
 * isolated steps and clears that static state and ClickRouterState. Any failure during startup,
 * except one from the auto-update checker, aborts with an error dialog.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Galvoto.Revit.Host.Abstractions;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Ribbon;
using Galvoto.Revit.Host.Update;

namespace Galvoto.Revit.Host;

/// <summary>
/// The Galvoto host. Revit external application that loads the command pack,
/// builds its ribbon, starts command dispatch and wires up pack updates.
/// </summary>
public class GalvotoHostApplication : IExternalApplication
{
    /// <summary>
    /// Each field is set during OnStartup so that OnShutdown can stop or dispose it; it stays null
    /// if startup failed before reaching it.
    /// </summary>
    private ClickRouter? _clickRouter;
    private RibbonHotReloader? _ribbonReloader;
    private CommandPackLoader? _packLoader;
    private System.Net.Http.HttpClient? _httpClient;
    private AutoUpdateChecker? _autoUpdateChecker;

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            DiagnosticLogger.Log("=== GalvotoHostApplication.OnStartup START ===");

            string versionFolder = application.ControlledApplication.VersionNumber;
            // This runs before any other startup work and is keyed by Revit's version number
            // string, such as "2024".
            HostDependencyBootstrap.EnsureInitialized(versionFolder);

            // This method catches its own exceptions, so a failed legacy check never aborts
            // startup.
            WarnIfLegacyInstallDetected();
            string appDataDirectory = ResolveAppDataDirectory();
            string apiBaseUrl = HostConfig.GetApiBaseUrl(appDataDirectory);

            var locations = ResolveInstalledPackLocation();
            string packRootDirectory = locations.PackRootDirectory;
            string revitFolder = locations.RevitFolder;
            DiagnosticLogger.Log($"  AppData: {appDataDirectory}");
            DiagnosticLogger.Log($"  ApiBaseUrl: {apiBaseUrl}");
            DiagnosticLogger.Log($"  RevitFolder: {revitFolder}");
            DiagnosticLogger.Log($"  RevitVersion: {versionFolder}");
            DiagnosticLogger.Log($"  PackRoot: {packRootDirectory}");

            var sessionStore = new SessionStore();
            var hostServices = new GalvotoHostServices(sessionStore, apiBaseUrl, appDataDirectory, versionFolder);

            // This must run before the load from current below, because it may recreate current by
            // moving previous back into place.
            StartupRecovery(packRootDirectory);

            // --- Load initial pack from current\ ---
            var manifestReader = new Galvoto.Revit.Host.Manifest.CommandPackManifestReader();
            var manifestValidator = new Galvoto.Revit.Host.Manifest.CommandPackManifestValidator();
            _packLoader = new CommandPackLoader(manifestReader, manifestValidator);

            string currentPackDir = System.IO.Path.Combine(packRootDirectory, "current");
            DiagnosticLogger.Log($"  Loading pack from: {currentPackDir}");

            // If loading throws, the outer catch logs the error, shows the startup dialog and
            // returns Failed.
            var loaded = _packLoader.Load(currentPackDir, hostServices);
            // The total button count is used only in the log line.
            int btnCount = loaded.Manifest.Panels.Sum(p => p.Buttons.Count);
            DiagnosticLogger.Log($"  Pack loaded. Version={loaded.Version}, Assembly={loaded.CommandAssembly.FullName}, " +
                $"panels={loaded.Manifest.Panels.Count}, buttons={btnCount}");

            // --- Build ribbon from manifest ---
            _ribbonReloader = new RibbonHotReloader(application);
            // The ribbon is built before the pack's OnRibbonBuilt hook runs and before click
            // dispatch starts.
            _ribbonReloader.ApplyRibbon(loaded.Manifest, loaded.PackDirectory);
            DiagnosticLogger.Log("  Ribbon built.");

            // --- Add Update button ---
            UpdateButtonHelper.AddUpdateButton();
            DiagnosticLogger.Log("  Update button added.");

            // --- Notify pack that ribbon is ready ---
            InvokePackOnRibbonBuilt(loaded);
            DiagnosticLogger.Log("  Pack OnRibbonBuilt called.");

            // --- Start command dispatch ---
            _clickRouter = new ClickRouter(application);
            // SetActivePack returns the pack it published, and a null result counts as a startup
            // failure. The local is reassigned so that UpdateCommandState later stores the same
            // instance the router holds.
            loaded = _clickRouter.SetActivePack(loaded) ?? throw new InvalidOperationException(
                "ClickRouter did not publish the startup command pack.");
            _clickRouter.Start();
            DiagnosticLogger.Log("  ClickRouter started.");

            // --- Refresh update button icon after ribbon is fully ready ---
            UpdateButtonHelper.RefreshUpdateButtonIcon();

            // --- HTTP client and update service ---
            _httpClient = CreateHttpClient(apiBaseUrl, sessionStore);

            var updateService = new UpdateService(
                _httpClient, _packLoader, _ribbonReloader, _clickRouter,
                packRootDirectory, revitFolder);
            // These static slots give the update command access to the service, the pack and the
            // host services. ClearHostPackState resets them at shutdown.
            UpdateCommandState.UpdateService = updateService;
            UpdateCommandState.CurrentPack = loaded;
            UpdateCommandState.HostServices = hostServices;

            try
            {
                // The version lambda reads UpdateCommandState.CurrentPack on every call instead of
                // capturing the startup pack, so it reports whichever pack is published there at
                // that moment.
                _autoUpdateChecker = new AutoUpdateChecker(
                    updateService,
                    () => UpdateCommandState.CurrentPack?.Version,
                    application);
                _autoUpdateChecker.Start();
                DiagnosticLogger.Log("  AutoUpdateChecker started.");
            }
            catch (Exception ex)
            {
                // Non-fatal: startup keeps going even if the auto-updater can't be started.
                DiagnosticLogger.Log($"  AutoUpdateChecker failed to start (non-fatal): {ex.GetType().Name}: {ex.Message}");
                // The dispose is wrapped so that cleanup after a non-fatal failure cannot throw
                // out of OnStartup.
                try { _autoUpdateChecker?.Dispose(); } catch { /* non-fatal */ }
                _autoUpdateChecker = null;
            }

            DiagnosticLogger.Log("=== OnStartup COMPLETE ===");
            DiagnosticLogger.LogProcessMemory("startup-complete");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the dialog shows only its type and
            // message.
            DiagnosticLogger.Log($"!!! OnStartup FAILED: {ex}");
            TaskDialog.Show("Galvoto - Startup Error",
                $"Galvoto failed to start.\n\n{ex.GetType().Name}: {ex.Message}\n\nIf this persists after restarting Revit, contact support.");
            return Result.Failed;
        }
    }

    /// <summary>
    /// Teardown order is ribbon, auto-update checker, click router, pack retirement, then the HTTP
    /// client. It returns Succeeded even if some steps failed.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        // Log points are ordered so that if Revit aborts shutdown at any step,
        // the diagnostic log still tells you exactly where the teardown stopped.
        // Each step runs in its own try/catch so a throw can't prevent
        // later steps from running.
        DiagnosticLogger.Log("=== GalvotoHostApplication.OnShutdown START ===");

        try { _ribbonReloader?.Stop(); }
        catch (Exception ex) { DiagnosticLogger.Log($"OnShutdown: ribbon theme cleanup failed: {ex}"); }

        try { _autoUpdateChecker?.Dispose(); }
        catch (Exception ex) { DiagnosticLogger.Log($"OnShutdown: AutoUpdateChecker.Dispose failed: {ex.GetType().Name}: {ex.Message}"); }
        finally { _autoUpdateChecker = null; }

        try { _clickRouter?.Stop(); }
        catch (Exception ex) { DiagnosticLogger.Log($"OnShutdown: ClickRouter.Stop failed: {ex.GetType().Name}: {ex.Message}"); }

        try { RetireActivePackForShutdown(); }
        catch (Exception ex) { DiagnosticLogger.Log($"OnShutdown: Pack retire failed: {ex.GetType().Name}: {ex.Message}"); }

        try { _httpClient?.Dispose(); _httpClient = null; }
        catch (Exception ex) { DiagnosticLogger.Log($"OnShutdown: HttpClient dispose failed: {ex.GetType().Name}: {ex.Message}"); }

        // These fields are cleared only after every step has run, so earlier steps can still use
        // them.
        _clickRouter = null;
        _ribbonReloader = null;
        _packLoader = null;

        DiagnosticLogger.Log("=== GalvotoHostApplication.OnShutdown COMPLETE ===");
        return Result.Succeeded;
    }

    /// <summary>
    /// Retires the active command pack at shutdown: clears it from the click router,
    /// retires it through the pack loader, and always clears the shared host pack state.
    /// </summary>
    private void RetireActivePackForShutdown()
    {
        // The pack in UpdateCommandState is preferred, and the router's published pack is the
        // fallback when that slot is null.
        var loaded = UpdateCommandState.CurrentPack ?? ClickRouterState.ActivePack;
        if (loaded is null)
        {
            DiagnosticLogger.Log("OnShutdown: no active pack to retire.");
            ClearHostPackState();
            return;
        }

        DiagnosticLogger.Log($"OnShutdown: retiring pack generation={loaded.Generation}, version={loaded.Version}.");
        try
        {
            try
            {
                // The router drops the pack before the loader retires it. A failure here is only
                // logged, so retirement still goes ahead.
                _clickRouter?.SetActivePack(null);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"OnShutdown: SetActivePack(null) failed: {ex.GetType().Name}: {ex.Message}");
            }

            if (_packLoader is not null)
            {
                _packLoader.Retire(loaded);
                DiagnosticLogger.Log("OnShutdown: pack retired.");
            }
            else
            {
                DiagnosticLogger.Log("OnShutdown: pack loader missing; skipping CommandPackLoader.Retire.");
            }
        }
        finally
        {
            // The finally block clears the static state even if Retire throws; that exception then
            // reaches OnShutdown's catch and is logged there.
            ClearHostPackState();
        }
    }

    /// <summary>
    /// This resets every static slot that OnStartup filled, plus the preconfirmed update and the
    /// router's published pack.
    /// </summary>
    private static void ClearHostPackState()
    {
        UpdateCommandState.CurrentPack = null;
        UpdateCommandState.UpdateService = null;
        UpdateCommandState.HostServices = null;
        UpdateCommandState.ClearPreconfirmedUpdate();
        ClickRouterState.PublishActivePack(null);
    }

    /// <summary>
    /// Cleanup hint for old installs. Shows a single TaskDialog listing leftover
    /// paths still on disk. Wrapped in try/catch so a failure here can never
    /// block startup.
    /// </summary>
    private static void WarnIfLegacyInstallDetected()
    {
        try
        {
            var leftover = LegacyInstallDetector.FindLeftoverPaths(null, null, null);
            // With no leftover paths, nothing is logged and no dialog appears.
            if (leftover.Count == 0) return;

            foreach (var path in leftover)
                DiagnosticLogger.Log($"Legacy install leftover: {path}");

            string message = LegacyInstallDetector.BuildWarningMessage(leftover);
            DiagnosticLogger.Log($"Legacy install warning shown ({leftover.Count} path(s)).");
            TaskDialog.Show("Galvoto - Old Install Detected", message);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"Legacy install detection failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns %AppData%\Galvoto, creating it if needed.
    /// Runs once per Revit session at OnStartup.
    /// </summary>
    private static string ResolveAppDataDirectory()
    {
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // A blank result throws, and the outer catch in OnStartup turns that into a startup
        // failure.
        if (string.IsNullOrWhiteSpace(roamingAppData))
            throw new InvalidOperationException("Windows ApplicationData directory is unavailable.");
        var dir = System.IO.Path.Combine(roamingAppData, "Galvoto");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Resolves the host DLL's own directory. The pack root is its CommandPack subfolder;
    /// its parent folder is the R20xx version folder.
    /// </summary>
    private static (string PackRootDirectory, string RevitFolder) ResolveInstalledPackLocation()
    {
        // Example: a host DLL in ...\R2024\Host gives hostDir ...\R2024\Host, pack root
        // ...\R2024\Host\CommandPack and RevitFolder "R2024".
        string? hostDir = System.IO.Path.GetDirectoryName(typeof(GalvotoHostApplication).Assembly.Location);
        if (string.IsNullOrWhiteSpace(hostDir))
            throw new InvalidOperationException("Cannot resolve the installed Galvoto Host directory.");

        string? parentDir = System.IO.Directory.GetParent(hostDir)?.FullName;
        string? versionFolder = string.IsNullOrWhiteSpace(parentDir)
            ? null
            : System.IO.Path.GetFileName(parentDir!.TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar));
        // Only the "R20" prefix is checked, case-insensitively, so "r2099" also passes.
        if (string.IsNullOrWhiteSpace(versionFolder) ||
            !versionFolder!.StartsWith("R20", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Installed Galvoto Host must live under an R20xx folder. Host directory: '{hostDir}'.");
        }

        return (System.IO.Path.Combine(hostDir, "CommandPack"), versionFolder!);
    }

    /// <summary>
    /// Recovers from a Revit crash during the pack directory swap.
    /// If current\ is missing but previous\ exists, restore previous\ to current\.
    /// </summary>
    internal static void StartupRecovery(string packRootDirectory)
    {
        string currentDir = System.IO.Path.Combine(packRootDirectory, "current");
        string previousDir = System.IO.Path.Combine(packRootDirectory, "previous");

        // Recovery acts only when current is missing and previous exists. If both are missing,
        // nothing happens here and the pack load fails later. If both exist, both are left
        // untouched.
        if (!System.IO.Directory.Exists(currentDir) && System.IO.Directory.Exists(previousDir))
        {
            try
            {
                UpdateService.ClearReadOnly(previousDir);
                System.IO.Directory.Move(previousDir, currentDir);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"StartupRecovery failed restoring '{previousDir}' to '{currentDir}': {ex.GetType().Name}: {ex.Message}");
                // The wrapped exception aborts startup through OnStartup's outer catch.
                throw new InvalidOperationException(
                    $"Startup recovery failed while restoring '{previousDir}' to '{currentDir}'.", ex);
            }
        }
    }

    private static System.Net.Http.HttpClient CreateHttpClient(string apiBaseUrl, Abstractions.ISessionStore sessionStore)
    {
        // AuthHeaderHandler sits in front of a plain HttpClientHandler, and the HttpClient
        // disposes this handler chain when it is disposed at shutdown.
        var innerHandler = new AuthHeaderHandler(sessionStore)
        {
            InnerHandler = new System.Net.Http.HttpClientHandler()
        };

        // new Uri throws if apiBaseUrl is not an absolute URI, which fails startup. The
        // five-minute timeout applies to every request sent through this client.
        return new System.Net.Http.HttpClient(innerHandler)
        {
            BaseAddress = new Uri(apiBaseUrl),
            Timeout = TimeSpan.FromMinutes(5)
        };
    }

    /// <summary>
    /// The hook is found by reflection and must be a public static method on
    /// Galvoto.Revit.PackBootstrapper. It is looked up by name only, so more than one public
    /// static overload named OnRibbonBuilt makes GetMethod throw.
    /// </summary>
    internal static void InvokePackOnRibbonBuilt(LoadedCommandPack pack)
    {
        // GetType returns null when the pack assembly lacks this type, and that is turned into a
        // required-hook failure.
        var bootstrapperType = pack.CommandAssembly.GetType("Galvoto.Revit.PackBootstrapper")
            ?? throw new InvalidOperationException(
                "Required pack hook type 'Galvoto.Revit.PackBootstrapper' was not found.");
        var method = bootstrapperType.GetMethod("OnRibbonBuilt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            ?? throw new InvalidOperationException(
                "Required pack hook 'Galvoto.Revit.PackBootstrapper.OnRibbonBuilt(IServiceProvider)' was not found.");
        try
        {
            // The pack's Services object is passed as the single argument. An exception thrown by
            // the hook arrives wrapped in TargetInvocationException and is rethrown with the
            // hook's own exception as the inner exception.
            method.Invoke(null, new object[] { pack.Services });
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw new InvalidOperationException(
                "Required pack hook 'Galvoto.Revit.PackBootstrapper.OnRibbonBuilt' failed.",
                ex.InnerException);
        }
    }
    /// <summary>
    /// Unlike OnRibbonBuilt, this hook is looked up by its exact IServiceProvider signature, so
    /// other overloads cause no ambiguity. It returns true only when the hook returns a boxed true;
    /// any other return value, including null, yields false.
    /// </summary>
    internal static bool InvokePackOnHostAuthenticationFailure(LoadedCommandPack pack)
    {
        var bootstrapperType = pack.CommandAssembly.GetType("Galvoto.Revit.PackBootstrapper")
            ?? throw new InvalidOperationException(
                "Required pack hook type 'Galvoto.Revit.PackBootstrapper' was not found.");
        var method = bootstrapperType.GetMethod("OnHostAuthenticationFailure",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null,
                new[] { typeof(IServiceProvider) },
                null)
            ?? throw new InvalidOperationException(
                "Required pack hook 'Galvoto.Revit.PackBootstrapper.OnHostAuthenticationFailure(IServiceProvider)' was not found.");
        try
        {
            var result = method.Invoke(null, new object[] { pack.Services });
            return result is bool repaired && repaired;
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw new InvalidOperationException(
                "Required pack hook 'Galvoto.Revit.PackBootstrapper.OnHostAuthenticationFailure' failed.",
                ex.InnerException);
        }
    }
}
