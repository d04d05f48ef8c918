/*
 * Tests the pack as the host starts it. Each test builds the container through
 * PackBootstrapper.Build over a test backend and overrides backend routes per endpoint as needed.
 * Task dialogs are read from the redirected console. After each Build, the error presenter is
 * replaced by a list. The tests cover container completeness, the licence, safety and
 * authentication gates, the ribbon-built and host-failure callbacks, the weekly usage rollup, and
 * unload ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galvoto.Client.Auth;
using Galvoto.Client.Safety;
using Galvoto.Compute.Usage;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Chat;
using Galvoto.Revit.Host.Abstractions;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvoto.Revit.Tests;

/// <summary>
/// The pack as the host starts it: PackBootstrapper.Build over the host's services, the backend
/// answered on 127.0.0.1. One class, so tests sharing the pack's static seams run one at a time.
/// </summary>
public sealed class PackCoreTests : IDisposable
{
    private readonly PackTestBackend _backend = new();
    /// <summary>
    /// Collects the messages that would otherwise have been shown in error windows.
    /// </summary>
    private readonly List<string> _shownErrors = [];
    /// <summary>Revit's task dialogs (the stand-in prints them) as the user would have seen them.</summary>
    private readonly System.IO.StringWriter _dialogs = new();
    private readonly System.IO.TextWriter _console = Console.Out;

    public PackCoreTests() => Console.SetOut(_dialogs);

    public void Dispose()
    {
        Console.SetOut(_console);
        _backend.Dispose();
    }

    private IServiceProvider Build()
    {
        var provider = PackBootstrapper.Build(_backend.NewHost(), "1.0.0-test");
        // Build installs the WPF dialog; the tests read what would have been shown.
        UserErrorPresenter.Install((message, _) => _shownErrors.Add(message));
        return provider;
    }

    private static async Task<IServiceProvider> SignedIn(IServiceProvider provider)
    {
        // Signing in stores the session, including the refresh token that a later Build restores
        // from.
        await provider.GetRequiredService<IAuthSessionManager>().LoginAsync("ana.lima@example.test", "pw");
        return provider;
    }

    [Fact]
    public void Container_resolves_every_service_the_composition_root_registers()
    {
        var provider = Build();
        var registrations = new ServiceCollection();
        // This separate collection is filled only to list the registered service types; every
        // resolution goes through the provider that Build returned.
        CompositionRoot.RegisterAllServices(registrations, _backend.NewHost());

        var unresolved = new List<string>();
        // Distinct collapses types registered more than once, and both null results and thrown
        // exceptions are collected, so every failure shows in one run.
        foreach (var serviceType in registrations.Select(descriptor => descriptor.ServiceType).Distinct())
        {
            try
            {
                if (provider.GetService(serviceType) is null) unresolved.Add(serviceType.FullName + ": null");
            }
            catch (Exception ex)
            {
                // GetBaseException reaches the innermost cause beneath any wrapping added while
                // resolving.
                unresolved.Add(serviceType.FullName + ": " + ex.GetBaseException().Message);
            }
        }

        Assert.Empty(unresolved);
        // Build must also publish its provider as GalvotoApplication.Services.
        Assert.Same(provider, GalvotoApplication.Services);
    }

    [Theory]
    [InlineData("{\"valid\":false,\"reason\":\"revoked\",\"license\":{\"status\":\"revoked\",\"machineId\":\"m\",\"licenseType\":\"beta\"}}", null, "has been revoked")]
    [InlineData("{\"valid\":false,\"reason\":\"expired\",\"license\":{\"status\":\"expired\",\"machineId\":\"m\",\"licenseType\":\"beta\"}}", null, "has expired")]
    [InlineData("{\"valid\":false,\"reason\":\"other device\",\"license\":{\"status\":\"active\",\"machineId\":\"m\",\"licenseType\":\"trial\"}}", null, "registered to another device")]
    [InlineData("{\"valid\":false,\"reason\":\"none\",\"license\":null}", "pending", "could not activate")]
    [InlineData("{\"valid\":false,\"reason\":\"none\",\"license\":null}", "403", "No licence for this account.")]
    public async Task License_gate_refuses_with_the_licence_message(string validation, string? activation, string message)
    {
        // Validation always says invalid. In the first three rows, the licence status it returns
        // decides the message. With no licence, the activation answer decides it: either a pending
        // status or a 403 whose message is shown as given.
        _backend.Routes["GET /api/v1/licenses/validate"] = (200, "{\"success\":true,\"data\":" + validation + "}");
        _backend.Routes["POST /api/v1/licenses/activate"] = activation == "403"
            ? (403, PackTestBackend.Error("LICENSE_NOT_FOUND", "No licence for this account."))
            : (200, PackTestBackend.Ok(new
            {
                id = "l-1", userId = "u-1", status = activation, licenseType = "beta", machineId = Guid.NewGuid(), machineName = "pc",
                activatedAt = DateTimeOffset.UtcNow, lastValidatedAt = DateTimeOffset.UtcNow, expiresAt = (DateTimeOffset?)null, trialDeviceId = (string?)null,
            }));
        var gate = (await SignedIn(Build())).GetRequiredService<LicenseGate>();

        Assert.False(gate.EnsureLicensed("Align.Startup", includeDisplayName: true));
        Assert.Contains("[TaskDialog] Galvoto - Align", _dialogs.ToString());
        Assert.Contains(message, _dialogs.ToString());
    }

    [Fact]
    public async Task Safety_gate_blocks_a_paused_feature_and_always_allows_account_help_bug_report_and_messages()
    {
        _backend.Routes["GET /api/v1/safety/status"] = (200, PackTestBackend.Ok(new
        {
            pluginEnabled = false,
            pluginTitle = "Galvoto paused",
            pluginMessage = "Galvoto is paused for maintenance.",
            features = new Dictionary<string, object> { ["Account"] = new { enabled = false } },
        }));
        var provider = Build();
        // The safety status is fetched once here, and the gate's answers below depend on it.
        await provider.GetRequiredService<ISafetySwitchService>().CheckAsync("AutoTag");
        var gate = provider.GetRequiredService<IFeatureSafetyGate>();

        Assert.False(gate.EnsureAllowed("AutoTag"));
        var shown = _dialogs.ToString();
        Assert.Contains("[TaskDialog] Galvoto paused", shown);
        Assert.Contains("Galvoto is paused for maintenance.", shown);
        // These features stay allowed even though the whole plugin is disabled and Account is
        // switched off explicitly.
        Assert.All(new[] { "Account", "Help", "SendBugReport", "Messages" }, id => Assert.True(gate.EnsureAllowed(id)));
        // The dialog text is unchanged, so allowing those features showed nothing more.
        Assert.Equal(shown, _dialogs.ToString());
    }

    [Fact]
    public async Task Authentication_gate_passes_a_session_restored_from_the_stored_refresh_token()
    {
        await SignedIn(Build());

        // Revit restarted: a new pack over the same app data, nobody signed in yet.
        var gate = Build().GetRequiredService<AuthenticationGate>();

        // The backend's Calls list records each request as method and path, which shows that the
        // gate passed by refreshing, with no dialog shown.
        Assert.True(gate.EnsureAuthenticated());
        Assert.Contains("POST /api/v1/auth/refresh", _backend.Calls);
        Assert.DoesNotContain("[TaskDialog]", _dialogs.ToString());
    }

    [Fact]
    public async Task OnRibbonBuilt_restores_the_stored_session_shows_the_account_and_starts_chat()
    {
        await SignedIn(Build());
        // An empty message list lets the inbox reach Synced.
        _backend.Routes["GET /api/v1/chat"] = (200, PackTestBackend.Ok(new { messages = Array.Empty<object>() }));
        var account = new Autodesk.Windows.RibbonButton { Id = "Account", Text = "Account" };
        var source = new Autodesk.Windows.RibbonPanelSource { Title = "Support" };
        source.Items.Add(account);
        var tab = new Autodesk.Windows.RibbonTab { Id = "Galvoto" };
        tab.Panels.Add(new Autodesk.Windows.RibbonPanel { Source = source });
        // The host replaces the Galvoto tab on every build.
        foreach (var stale in Autodesk.Windows.ComponentManager.Ribbon.Tabs.Where(existing => existing.Id == "Galvoto").ToList())
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Remove(stale);
        // The ribbon is shared process state, so any leftover tab was removed above and this one
        // is removed again in finally.
        Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(tab);
        try
        {
            var provider = Build();
            // Restores the session stored by the earlier sign-in, writes the account's display
            // name onto the Account button, and starts chat syncing.
            PackBootstrapper.OnRibbonBuilt(provider);

            Assert.Equal("Ana Lima", account.Text);
            var inbox = provider.GetRequiredService<ChatSync>().Inbox;
            // Sync completes asynchronously, so the test waits up to five seconds for the Synced
            // state.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => inbox.SyncState == ChatSyncState.Synced, 5000));
            Assert.Equal("ana.lima@example.test", inbox.Account);
            // Disposed so that syncing does not carry on into later tests.
            provider.GetRequiredService<ChatSync>().Dispose();
        }
        finally
        {
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Remove(tab);
        }
    }

    [Theory]
    [InlineData(403, false)]
    [InlineData(401, true)]
    public async Task Host_authentication_failure_gives_up_on_a_rejected_refresh_and_otherwise_asks_to_sign_in(int status, bool asksToSignIn)
    {
        var provider = await SignedIn(Build());
        // 401 ends the session, so the user is asked to sign in (no WPF here: the gate says so); another refusal ends recovery.
        _backend.Routes["POST /api/v1/auth/refresh"] = (status, PackTestBackend.Error("AUTH_REFRESH_INVALID", "Sign in again."));

        // Recovery returns false for both statuses; only the 401 case goes on to the sign-in
        // prompt, whose failure to open is printed.
        Assert.False(PackBootstrapper.OnHostAuthenticationFailure(provider));
        Assert.Equal(asksToSignIn, _dialogs.ToString().Contains("The Galvoto sign-in window could not be opened"));
    }

    [Fact]
    public void Weekly_usage_rolls_the_finished_week_into_one_pending_summary()
    {
        var file = "usage-test-" + Guid.NewGuid().ToString("N") + ".json";
        var sent = new List<IReadOnlyDictionary<string, object?>>();
        var run = new Dictionary<string, long> { ["runCount"] = 1, ["successCount"] = 1 };
        // One minute before a week starts and the exact instant it starts fall into consecutive
        // weeks, and the second instant's own date is its week start.
        var week1 = WeeklyUsageWeek.GetUtcWeekStartDate(new DateTime(2026, 12, 13, 23, 59, 0, DateTimeKind.Utc));
        var week2 = WeeklyUsageWeek.GetUtcWeekStartDate(new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc));
        try
        {
            // Two runs in the first week bring its runCount to 2.
            WeeklyUsageTelemetryHelper.Record(file, "Test", week1, run, _ => true);
            WeeklyUsageTelemetryHelper.Record(file, "Test", week1, run, _ => true);
            // The week ended; the first send fails, so the summary stays pending for the next run.
            WeeklyUsageTelemetryHelper.Record(file, "Test", week2, run, _ => false);
            // Only this callback records. It receives just the pending first-week total of 2,
            // while the two second-week runs stay as the current counters.
            WeeklyUsageTelemetryHelper.Record(file, "Test", week2, run, state =>
            {
                sent.Add(WeeklyUsageTelemetryHelper.ToTelemetryData(state));
                return true;
            });

            Assert.Equal(("2026-12-07", "2026-12-14"), (week1, week2));
            var summary = Assert.Single(sent);
            Assert.Equal("2026-12-07", summary["weekStartUtc"]);
            Assert.Equal(2L, summary["runCount"]);
            // Reloaded from disk, the state has nothing pending, and the new week holds its own
            // two runs.
            var state = WeeklyUsageJsonStore.LoadOrCreate(file, () => new WeeklyUsageStateDto());
            Assert.False(WeeklyUsageRollupEngine.HasPending(state));
            Assert.Equal(("2026-12-14", 2L), (state.WeekStartUtc, state.Counters["runCount"]));
        }
        finally
        {
            // The usage file lives in the shared app data directory, so it is deleted even if an
            // assert fails.
            System.IO.File.Delete(System.IO.Path.Combine(Galvoto.Compute.Logging.TrailPaths.AppDataDirectory, file));
        }
    }

    [Fact]
    public void BeforeUnload_runs_every_step_when_one_throws()
    {
        // Resolving ChatSync through this wrapper throws, which makes one unload step fail.
        var failing = new ThrowingFor<ChatSync>(Build());
        // Published by hand so the asserts can see that BeforeUnload withdraws it.
        GalvotoApplication.Services = failing;

        PackBootstrapper.BeforeUnload(failing);

        // Later steps still ran: the presenter was cleared and the published provider withdrawn.
        UserErrorPresenter.ShowError("after unload");
        Assert.Empty(_shownErrors);
        Assert.Null(GalvotoApplication.Services);
    }

    /// <summary>
    /// Passes every lookup through to the inner provider except for T, which throws.
    /// </summary>
    private sealed class ThrowingFor<T>(IServiceProvider inner) : IServiceProvider
    {
        public object? GetService(Type serviceType) =>
            serviceType == typeof(T) ? throw new InvalidOperationException("step failure") : inner.GetService(serviceType);
    }
}
