using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Client.Auth;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.UI.ConfigEditor.Hosting;
using Galvoto.Revit.UI.ConfigEditor.Previews;
using Galvoto.Revit.Validation;
using Wpf.Ui.Appearance;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>Creates the editor's WPF window on the editor thread and shows it modal over Revit's main window.</summary>
/// <remarks>
/// Every service the view model needs is resolved on Revit's thread before the window thread starts.
/// </remarks>
internal static class ConfigEditorWindowLauncher
{
    /// <summary>
    /// DeclaredOnly keeps inherited members from being prepared again for each derived type. Static
    /// and non-public members are included.
    /// </summary>
    private const BindingFlags DeclaredMembers =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    private static readonly string[] AheadOfUseNamespaces =
    [
        "Galvoto.Revit.UI.ConfigEditor",
        "Galvoto.Revit.Configuration",
        "Galvoto.Compute.Configuration"
    ];

    /// <summary>
    /// Looked up once, when this class is first used. Every later compile is then a plain delegate
    /// call.
    /// </summary>
    private static readonly Action<RuntimeMethodHandle> PrepareMethod
        = (Action<RuntimeMethodHandle>)Delegate.CreateDelegate(
            typeof(Action<RuntimeMethodHandle>),
            typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers", throwOnError: true)!
                .GetMethod("PrepareMethod", [typeof(RuntimeMethodHandle)])!);

    /// <summary>Shows the window once, on the caller's thread. The caller keeps an already-open window in front.</summary>
    public static void Show(UIApplication application, IConfigEditorProbe? probe = null)
    {
        if (application is null) throw new ArgumentNullException(nameof(application));

        // Captured here, on Revit's thread, before the modal editor is up.
        var owner = RevitWindowHandle.Capture(application);

        var services = GalvotoApplication.EnsureServices();
        var configService = services.GetRequiredService<IConfigService>();
        var globalSettingsStore = services.GetRequiredService<IGlobalGalvotoSettingsStore>();
        var tagOrientationProfileStore = services.GetRequiredService<IProfileStore<TagOrientationProfile>>();
        var ductInsideLayoutProfileStore = services.GetRequiredService<IProfileStore<DuctInsideLayoutProfile>>();
        var ductTagRulesProfileStore = services.GetRequiredService<IProfileStore<DuctTagRulesProfile>>();
        var secondaryGroupLayoutProfileStore = services.GetRequiredService<IProfileStore<SecondaryGroupLayoutProfile>>();
        var presetRepository = services.GetRequiredService<ITagMappingPresetRepository>();
        var tagMappingLocator = services.GetRequiredService<ITagMappingLocator>();
        var pathService = services.GetRequiredService<IRevitTagMappingPathService>();
        var configFileStore = services.GetRequiredService<ITagMappingConfigurationFileStore>();
        var presetApplicationService = services.GetRequiredService<IPresetApplicationService>();
        var factsReader = services.GetRequiredService<ProjectFactsReader>();
        var contextScopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
        var activeProjectPresetContextReader = services.GetRequiredService<IActiveProjectPresetContextReader>();
        var sessionManager = services.GetRequiredService<IAuthSessionManager>();
        var authenticationGate = services.GetRequiredService<AuthenticationGate>();
        var boosterConfigGenerator = services.GetRequiredService<StartupBoosterConfigGenerator>();
        probe?.Mark("services");

        var scope = new RevitCommandContext(application);
        // Disposed when Show returns, so the scope spans the whole ShowModal call.
        using var contextScope = contextScopeFactory.BeginScope(scope);
        var activeMappingFailure = ReloadActiveMapping(configService);
        probe?.Mark("reload mapping");

        TryRestoreSession(sessionManager);
        probe?.Mark("restore session");

        ApplicationThemeManager.GetAppTheme();
        probe?.Mark("theme");

        var gateway = new RevitGateway(scope, contextScopeFactory);
        var project = new ConfigEditorProject(
            gateway,
            factsReader,
            presetApplicationService,
            activeProjectPresetContextReader,
            boosterConfigGenerator);

        // Null when no preview source can be created; Element Setup then shows no previews.
        using var previewSource = RevitElementSetupPreviewSource.TryCreate(scope, contextScopeFactory);
        probe?.Mark("preview source");

        // GPU rendering is held off while the window is shown.
        using var showHold = GpuRendering.Hold();
        // This factory runs on the editor thread. CurrentDispatcher inside it is that thread's
        // dispatcher, which the previews post to.
        ConfigEditorThread.ShowModal(owner, gateway, () =>
        {
            probe?.Mark("window thread");

            // The view model owns the previews once it is constructed.
            ElementSetupPreviews<ImageSource>? previews = previewSource is null
                ? null
                : new ElementSetupPreviews<ImageSource>(
                    new GatewayPreviewSource(gateway, previewSource),
                    new WpfPreviewDispatcher(System.Windows.Threading.Dispatcher.CurrentDispatcher));

            // Disposes the previews if construction fails before the view model owns them.
            ConfigEditorViewModel viewModel;
            try
            {
                viewModel = new ConfigEditorViewModel(
                    configService,
                    globalSettingsStore,
                    tagOrientationProfileStore,
                    ductInsideLayoutProfileStore,
                    ductTagRulesProfileStore,
                    secondaryGroupLayoutProfileStore,
                    presetRepository,
                    tagMappingLocator,
                    pathService,
                    configFileStore,
                    project,
                    sessionManager,
                    authenticationGate,
                    activeMappingFailure: activeMappingFailure,
                    elementSetupPreviews: previews);
            }
            catch
            {
                previews?.Dispose();
                throw;
            }
            probe?.Mark("view model");
            // From here on the view model owns the previews. Disposing it on failure releases
            // them, and they are not disposed a second time.
            try
            {
                var window = new ConfigEditorWindow(viewModel);
                probe?.Mark("window");
                probe?.Attach(window, viewModel);
                return (window, viewModel);
            }
            catch
            {
                viewModel.Dispose();
                throw;
            }
        });
    }

    /// <summary>Reads the active project's pinned mapping, not the per-user default.</summary>
    private static ConfigurationFileFailure? ReloadActiveMapping(IConfigService configService)
    {
        ConfigurationFileFailure? failure;
        try
        {
            failure = configService.Reload().TagMappingFailure;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Error($"Configure Auto-Tag: reloading the configuration failed: {ex}");
            failure = new ConfigurationFileFailure(
                ConfigurationFileFailureKind.Unreadable,
                string.Empty,
                "GalvoTo could not load its configuration.",
                "Apply a preset in Configure Auto-Tag, or restart Revit and try again.");
        }

        // A missing mapping file counts as no failure. Only other failure kinds reach the editor.
        return failure is { Kind: not ConfigurationFileFailureKind.Missing }
            ? failure
            : null;
    }

    private static void TryRestoreSession(IAuthSessionManager sessionManager)
    {
        try
        {
            // Blocks Revit's thread until the restore finishes, so the session state is settled
            // before the view model is built.
            sessionManager.TryRestoreAsync().GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // A failed restore leaves the session signed out, which is the correct state.
        }
    }

    /// <summary>Compiles the UI namespaces' own methods and constructors and the few services the window touches.</summary>
    public static void WarmUp(IServiceProvider services)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));

        // WarmUp returns at once. The repository is passed as the work item's state, and the
        // execution context does not flow to the pool thread.
        ThreadPool.UnsafeQueueUserWorkItem(
            WarmUpInBackground,
            services.GetRequiredService<ITagMappingPresetRepository>());

        // The page instances are discarded. Only building them on the editor thread while it is
        // idle matters.
        ConfigEditorThread.RunWhenIdle(BuildStyles, BuildPresetsPage, BuildElementSetupPage, BuildGlobalSettingsPage, BuildIssuesPage);
    }

    private static void WarmUpInBackground(object? presetRepository)
    {
        try
        {
            ((ITagMappingPresetRepository)presetRepository!).WarmUp();
            CompileAhead();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn($"Configure Auto-Tag: background preparation failed: {ex}");
        }
    }

    /// <summary>
    /// Compiles every method this window can call ahead of use, each one once and without running it, so the
    /// compilation happens off Revit's thread.
    /// </summary>
    private static void CompileAhead()
    {
        // Without WPF (Mono) there is nothing to compile ahead, and reflecting over signatures that name WPF types
        // inside generics crashes that runtime.
        if (Type.GetType("System.Windows.Window, PresentationFramework", throwOnError: false) is null)
            return;

        var started = Stopwatch.GetTimestamp();
        var compiled = 0;
        foreach (var type in AheadOfUseTypes())
        {
            foreach (var method in type.GetMethods(DeclaredMembers))
                compiled += TryCompile(method);
            foreach (var constructor in type.GetConstructors(DeclaredMembers))
                compiled += TryCompile(constructor);
        }

        // Multiplying before dividing keeps precision in integer math. For example, 25,000,000
        // ticks at a Frequency of 10,000,000 gives 2500 ms.
        var elapsedMs = (Stopwatch.GetTimestamp() - started) * 1000 / Stopwatch.Frequency;
        Logger.Info($"Configure Auto-Tag: compiled {compiled} methods ahead of use in {elapsedMs} ms.");
    }

    /// <summary>
    /// The non-generic types in the editor's namespaces, from this assembly and from the assembly that holds the
    /// configuration services.
    /// </summary>
    private static IEnumerable<Type> AheadOfUseTypes()
    {
        var assemblies = new[] { typeof(ConfigEditorWindowLauncher).Assembly, typeof(IConfigService).Assembly };

        foreach (var assembly in assemblies)
        {
            Type?[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // On a partial load, Types holds null for each type that failed. Those entries are
                // filtered out below.
                types = ex.Types;
            }

            foreach (var type in types)
            {
                // Open generic types are skipped because they cannot be prepared without type
                // arguments. The ordinal prefix match also takes sub-namespaces such as the
                // Hosting and Previews namespaces.
                if (type is not null
                    && !type.ContainsGenericParameters
                    && type.Namespace is { } ns
                    && Array.Exists(AheadOfUseNamespaces, prefix => ns.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    yield return type;
                }
            }
        }
    }

    /// <summary>Skips a method that cannot be compiled ahead of use; it compiles on first call instead.</summary>
    private static int TryCompile(MethodBase method)
    {
        // Abstract members have no body to prepare.
        if (method.IsAbstract
            || method.ContainsGenericParameters
            || (method.Attributes & MethodAttributes.PinvokeImpl) != 0
            || (method.GetMethodImplementationFlags() & (MethodImplAttributes.Runtime | MethodImplAttributes.InternalCall)) != 0)
        {
            // P/Invoke, runtime-implemented and internal-call methods have no IL body either. They
            // count as zero.
            return 0;
        }

        try
        {
            // Each prepared method adds 1 to the total that CompileAhead logs.
            PrepareMethod(method.MethodHandle);
            return 1;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or TypeLoadException
            or FileNotFoundException or BadImageFormatException)
        {
            // A method that references a type this host lacks, or that the JIT refuses, is left to JIT on first use.
            return 0;
        }
    }

    private static void BuildStyles() => _ = new SharedControlsDictionary();

    private static void BuildPresetsPage() => _ = new PresetsView();

    private static void BuildElementSetupPage() => _ = new ElementSetupView();

    private static void BuildGlobalSettingsPage() => _ = new GlobalSettingsView();

    private static void BuildIssuesPage() => _ = new IssuesView();
}
