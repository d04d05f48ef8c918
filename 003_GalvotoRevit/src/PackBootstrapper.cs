using Galvoto.Revit.Auth;
using Galvoto.Revit.Chat;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Dimensioning;
using Galvoto.Revit.Host.Abstractions;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Infrastructure.Ribbon;
using Galvoto.Revit.Notifications;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Pipeline.ViewVisuals;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.Telemetry.TagAftercare;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.Chat;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.UI.ConfigEditor.Hosting;
using Galvoto.Revit.UI.Progress;
using Galvoto.Revit.UI.TaggingReview;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using Galvoto.Client.Auth;
using Galvoto.Client.Api;
using Galvoto.Client.Safety;
using Galvoto.Client.Storage;
using Galvoto.Client.Telemetry;
using Galvoto.Compute.Logging;
using Trail = Galvoto.Compute.Logging.Trail;

namespace Galvoto.Revit;

/// <summary>
/// Pack-side bootstrap shim. The Host calls <see cref="Build"/> with the
/// Host-side services, gets back an <see cref="IServiceProvider"/> with every
/// pack service registered, and the provider is stored on
/// <see cref="GalvotoApplication.Services"/> so command instances can be
/// resolved at dispatch time.
/// </summary>
public static class PackBootstrapper
{
    /// <summary>
    /// Build and store the pack <see cref="IServiceProvider"/>. Returns the
    /// same provider; the static assignment happens here too so a caller that
    /// does not capture the return value still has a usable global resolver.
    /// </summary>
    /// <param name="hostServices">
    ///   Handshake object. Every Host capability the pack depends on goes
    ///   through here.
    /// </param>
    public static IServiceProvider Build(IGalvotoHostServices hostServices)
    {
        // Without a version, the telemetry session is created with a null pack version.
        return Build(hostServices, packVersion: null);
    }

    /// <param name="packVersion">
    ///   Optional Host-resolved pack version, handed to the telemetry session.
    /// </param>
    public static IServiceProvider Build(IGalvotoHostServices hostServices, string? packVersion)
    {
        if (hostServices is null)
        {
            throw new ArgumentNullException(nameof(hostServices));
        }

        var collection = new ServiceCollection();
        // The handshake object is registered so services and the session banner can resolve it.
        collection.AddSingleton<IGalvotoHostServices>(hostServices);
        collection.AddSingleton<ISessionStore>(hostServices.SessionStore);
        CompositionRoot.RegisterAllServices(collection, hostServices, packVersion);

        // Singletons are created lazily, so none of the factories registered above have run yet.
        var provider = collection.BuildServiceProvider();

        // Publish the provider before resolving any singletons so code that
        // goes through GalvotoApplication.Services sees a non-null provider.
        GalvotoApplication.Services = provider;

        // Install the pack-side UserErrorPresenter so command entry-point catches
        // route through the WPF error dialog.
        UserErrorPresenter.Install(WpfUserDialog.ShowError);

        // Wire the process-wide unhandled-exception safety net.
        provider.GetRequiredService<GlobalExceptionReporter>().Install();

        // Best-effort safety refresh so a kill switch is in effect from the
        // first command execution; an exception here MUST NOT prevent pack load.
        try
        {
            provider.GetService<ISafetySwitchService>()?.ScheduleRefresh();
        }
        catch (Exception)
        {
            // Refresh queueing is best-effort; failure does not affect
            // pack load.
        }

        // The banner swallows its own failures, so writing it cannot stop the provider from being
        // returned.
        WriteTrailSessionBanner(provider);

        return provider;
    }

    /// <summary>
    /// Writes the pack version, host Revit version, session Id and API base URL. Any failure,
    /// including a missing telemetry session, is swallowed.
    /// </summary>
    private static void WriteTrailSessionBanner(IServiceProvider provider)
    {
        try
        {
            var session = provider.GetRequiredService<GalvotoTelemetrySession>();
            var host = provider.GetService<IGalvotoHostServices>();
            var packVersion = session.PackVersion;
            // The version is read by reflection, so a host object with no usable RevitVersion
            // property yields null instead of an error.
            var hostVersion = TryGetHostRevitVersion(host);

            Trail.WriteSessionBanner(
                packVersion,
                hostVersion,
                session.Id,
                new Dictionary<string, string?>(StringComparer.Ordinal)
                {
                    ["apiBaseUrl"] = host?.ApiBaseUrl,
                });
        }
        catch (Exception)
        {
            /* diagnostics must not affect pack load */
        }
    }

    /// <summary>
    /// Returns null for a null host, a missing or non-string property, a blank value or a throwing
    /// getter. Otherwise it returns the value trimmed.
    /// </summary>
    private static string? TryGetHostRevitVersion(IGalvotoHostServices? host)
    {
        if (host is null)
        {
            return null;
        }

        try
        {
            var prop = host.GetType().GetProperty(
                "RevitVersion",
                BindingFlags.Public | BindingFlags.Instance);
            if (prop is null || prop.PropertyType != typeof(string))
            {
                return null;
            }

            var value = prop.GetValue(host) as string;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Host-side ribbon timing hook, invoked after the Host has built the
    /// ribbon and pack services are resolvable.
    ///
    /// Order:
    ///   1. PackRibbonToolTipApplier.ApplyAll and DebugRibbonMenu.Apply.
    ///   2. Restore a stored session when the user is not yet authenticated
    ///      (failures are swallowed), then RibbonAccountButtonState.Refresh.
    ///   3. Warm up the configuration editor (failures are logged).
    ///   4. Start the chat polling loop.
    /// </summary>
    public static void OnRibbonBuilt(IServiceProvider services)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        PackRibbonToolTipApplier.ApplyAll();

        // Pack ribbon diagnostic menu.
        DebugRibbonMenu.Apply();

        // This is resolved outside the try, so a missing registration still throws to the host.
        var authSessionManager = services.GetRequiredService<IAuthSessionManager>();
        try
        {
            // Restore is attempted only when signed out. The call blocks the calling thread until
            // it completes, and its result is discarded.
            if (!authSessionManager.IsAuthenticated)
            {
                _ = authSessionManager.TryRestoreAsync().GetAwaiter().GetResult();
            }
        }
        catch (Exception)
        {
        }

        // This runs whether the restore succeeded, failed, threw or was skipped, so the button
        // reflects the actual state.
        RibbonAccountButtonState.Refresh(authSessionManager);

        try
        {
            ConfigEditorWindowLauncher.WarmUp(services);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn($"Preparing Configure Auto-Tag failed: {ex}");
        }

        // Start the chat polling loop once the ribbon has been built.
        services.GetRequiredService<ChatSync>().Start();
    }

    /// <summary>
    /// Host calls this when authentication has failed. The flow:
    ///   1. Try to refresh the access token (no dialog).
    ///   2. If the service explicitly rejects the refresh, give up.
    ///   3. Otherwise reuse <see cref="AuthenticationGate"/> to authenticate
    ///      the user interactively.
    /// Returns true when the user is authenticated after the recovery attempt.
    /// </summary>
    public static bool OnHostAuthenticationFailure(IServiceProvider services)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        var authSessionManager = services.GetRequiredService<IAuthSessionManager>();
        try
        {
            // A null or blank token falls through to the interactive prompt. Exceptions other than
            // GalvotoApiException propagate to the host.
            var refreshed = authSessionManager.RefreshAccessTokenAsync().GetAwaiter().GetResult();
            if (!string.IsNullOrWhiteSpace(refreshed))
            {
                // A silent refresh returns without updating the account button.
                return true;
            }
        }
        catch (GalvotoApiException)
        {
            // Explicit service rejection of the current refresh token: do not
            // present a second prompt or continue to a stale local session.
            return false;
        }

        var gate = services.GetRequiredService<AuthenticationGate>();
        var reauthenticated = gate.EnsureAuthenticated();
        // The button is refreshed whether or not the interactive attempt succeeded.
        RibbonAccountButtonState.Refresh(authSessionManager);
        return reauthenticated;
    }

    /// <summary>
    /// Pack-side cleanup, called by the Host before the pack is unloaded.
    /// </summary>
    public static void BeforeUnload(IServiceProvider services)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        // The checkpoint is written before any step runs, so it is recorded even if every step
        // fails.
        Trail.Checkpoint("Pack.BeforeUnload");

        // Every step below is independently guarded; a failing step does not
        // stop the remaining ones.
        SafeUnloadStep("NativeToast.Close", NativeToast.Close);
        SafeUnloadStep("ChatWindowLauncher.CloseForUnload", ChatWindowLauncher.CloseForUnload);
        // GetService is used so a missing registration makes this a no-op. This step pairs with
        // Start in OnRibbonBuilt.
        SafeUnloadStep("ChatSync.Dispose", () => services.GetService<ChatSync>()?.Dispose());
        SafeUnloadStep("PackRibbonF1Help.Uninstall", PackRibbonF1Help.Uninstall);
        SafeUnloadStep("DebugRibbonMenu.BeforeUnload", DebugRibbonMenu.BeforeUnload);
        // This pairs with Install in Build.
        SafeUnloadStep("GlobalExceptionReporter.Dispose", () => services.GetService<GlobalExceptionReporter>()?.Dispose());
        // This removes the presenter installed in Build, so no dialog callback from this load is
        // left behind.
        SafeUnloadStep("UserErrorPresenter.Clear", UserErrorPresenter.Clear);
        SafeUnloadStep("ConfigEditorThread.ShutDownForPackUnload", ConfigEditorThread.ShutDownForPackUnload);
        SafeUnloadStep("ProgressWindowThread.ShutDownForPackUnload", ProgressWindowThread.ShutDownForPackUnload);
        SafeUnloadStep("TaggingReviewSessionStore.ReleaseRuntimeReferencesForPackUnload", TaggingReviewSessionStore.ReleaseRuntimeReferencesForPackUnload);
        SafeUnloadStep("DimensionReviewStore.ReleaseRuntimeReferencesForPackUnload", DimensionReviewStore.ReleaseRuntimeReferencesForPackUnload);
        SafeUnloadStep("RevitContextAccessor.ReleaseRuntimeReferencesForPackUnload", RevitContextAccessor.ReleaseRuntimeReferencesForPackUnload);
        SafeUnloadStep("TagLabelTextSize.ReleaseRuntimeReferencesForPackUnload", TagLabelTextSize.ReleaseRuntimeReferencesForPackUnload);
        SafeUnloadStep("RevitWindowHandle.ReleaseRuntimeReferencesForPackUnload", RevitWindowHandle.ReleaseRuntimeReferencesForPackUnload);
        SafeUnloadStep("TagAftercareWatch.ReleaseRuntimeReferencesForPackUnload", TagAftercareWatch.ReleaseRuntimeReferencesForPackUnload);
        SafeUnloadStep("ViewVisualsCache.ReleaseRuntimeReferencesForPackUnload", ViewVisualsCache.ReleaseRuntimeReferencesForPackUnload);
        SafeUnloadStep("ProjectCensusCache.ReleaseRuntimeReferencesForPackUnload", ProjectCensusCache.ReleaseRuntimeReferencesForPackUnload);
        // Reset the session banner so the next pack load writes a fresh one.
        SafeUnloadStep("Trail.ResetSessionBanner", Trail.ResetSessionBanner);

        // Only null the static publication seam when it still points at this
        // provider, so a later provider that has already been published is not
        // overwritten.
        if (ReferenceEquals(GalvotoApplication.Services, services))
        {
            GalvotoApplication.Services = null;
        }
    }

    /// <summary>
    /// Execute a cleanup step whose failure must not block the pack
    /// unload sequence.
    /// </summary>
    private static void SafeUnloadStep(string name, Action action)
    {
        try
        {
            // Every exception type is caught here, including OutOfMemoryException.
            action();
        }
        catch (Exception ex)
        {
            // Debug.WriteLine is compiled only in DEBUG builds, so in other builds a failing step
            // leaves no trace.
            System.Diagnostics.Debug.WriteLine(
                $"[GALVOTO.Pack.BeforeUnload] Step \"{name}\" threw; continuing. {ex.GetType().FullName}: {ex.Message}");
        }
    }
}
