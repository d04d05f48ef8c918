/*
 * Fills an IServiceCollection with the pack's services, taking the app-data directory, API base
 * URL and session store from the host services object. Host values are read once at the top and
 * captured by the factory lambdas, so the container never has to resolve them itself. Every
 * registration written here is a singleton, except the parameter sync dialog feedback service and
 * view model, which are transient. Compute services are added first, so if a later pack
 * registration repeats a service type, single resolution returns the later one.
 */
using GalvotoExtensions = Galvoto.Compute.DependencyInjection.GalvotoComputeServiceCollectionExtensions;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Chat;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Dimensioning;
using Galvoto.Revit.Host.Abstractions;
using Galvoto.Revit.Healthcheck;
using Galvoto.Revit.Infrastructure.Commands;
using Galvoto.Revit.Infrastructure.Transactions;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.ParameterSync;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI.ParameterSync;
using Galvoto.Revit.UI.TaggingReview;
using Galvoto.Revit.ViewNormalization;
using Galvoto.Revit.Validation;
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Client.Configuration;
using Galvoto.Client.Licensing;
using Galvoto.Client.Storage;
using Galvoto.Client.Safety;
using Galvoto.Client.Telemetry;
using Galvoto.Client.Trials;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Topology;
using Galvoto.Client.Chat;
using Microsoft.Extensions.DependencyInjection;

namespace Galvoto.Revit;

public static class CompositionRoot
{
    /// <summary>
    /// packVersion may be null; it is passed only to the telemetry session.
    /// </summary>
    public static void RegisterAllServices(
        IServiceCollection services,
        IGalvotoHostServices hostServices,
        string? packVersion = null)
    {
        // These are read once here, and the lambdas below capture the strings, so the host
        // properties are not queried again when services are later built.
        var appDataDirectory = hostServices.AppDataDirectory;
        var apiBaseUrl = hostServices.ApiBaseUrl;
        // The host-owned instance is registered directly, so every consumer shares the host's
        // object, and the provider does not dispose an instance it was handed.
        services.AddSingleton<ISessionStore>(hostServices.SessionStore);
        GalvotoExtensions.AddGalvotoCompute(services);

        // The options are loaded from disk now, during registration, not when first resolved; this
        // same instance is registered and also captured for the HTTP client timeout below.
        var apiOptions = GalvotoApiOptions.Load(appDataDirectory);
        services.AddSingleton(apiOptions);
        services.AddSingleton<IDataProtector, DpapiDataProtector>();
        services.AddSingleton<EncryptedFileStore>();
        // A factory is needed because the constructor also takes the directory string, which is
        // not a registered service; this and the token storage share the one EncryptedFileStore
        // singleton.
        services.AddSingleton(provider => new MachineIdService(
            provider.GetRequiredService<EncryptedFileStore>(),
            appDataDirectory));
        services.AddSingleton(provider => new TokenStorageService(
            provider.GetRequiredService<EncryptedFileStore>(),
            appDataDirectory));
        // The client and its HttpClient are built only on first resolution, so an invalid or
        // relative apiBaseUrl makes new Uri throw at that point, not while registering.
        services.AddSingleton<IGalvotoApiClient>(_ =>
            new GalvotoApiClient(
                new System.Net.Http.HttpClient
                {
                    BaseAddress = new Uri(apiBaseUrl),
                    Timeout = apiOptions.Timeout
                },
                onCorrelationSent: null));
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IDeviceSignalReader, WindowsDeviceSignalReader>();
        services.AddSingleton<IDeviceFingerprintService, DeviceFingerprintService>();
        services.AddSingleton<IAuthSessionManager, AuthSessionManager>();
        services.AddSingleton<AuthenticationGate>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ILicenseManager, LicenseManager>();
        services.AddSingleton<LicenseGate>();
        // The store is built from the directory alone; the discard parameter means no other
        // services are pulled from the provider.
        services.AddSingleton(_ => new SafetyStatusCacheStore(appDataDirectory));
        services.AddSingleton<ISafetySwitchService, SafetySwitchService>();
        services.AddSingleton<IFeatureSafetyGate, SafetyGate>();
        services.AddSingleton<ITelemetryService, TelemetryService>();
        services.AddSingleton<IChatService, ChatService>();
        services.AddSingleton<ChatInbox>();
        // PackBootstrapper starts ChatSync after the ribbon is built and disposes it before
        // unload.
        services.AddSingleton<ChatSync>();
        services.AddSingleton<ITaggingReviewFeedbackService, TaggingReviewFeedbackService>();
        // The session is created eagerly with the possibly null packVersion; PackBootstrapper
        // later reads its PackVersion and Id for the session banner.
        services.AddSingleton(new GalvotoTelemetrySession(packVersion));
        services.AddSingleton<RevitTelemetryReporter>();
        // PackBootstrapper resolves this by its concrete type, installs it at build time and
        // disposes it before unload.
        services.AddSingleton<GlobalExceptionReporter>();

        services.AddSingleton<IRevitTagMappingPathService, RevitTagMappingPathService>();
        services.AddSingleton<IGlobalGalvotoSettingsStore, GlobalGalvotoSettingsFileStore>();
        // Each of the four profile stores pairs a ProfileKinds value with the matching directory
        // from the path service, which is resolved when the store is first requested.
        services.AddSingleton<IProfileStore<TagOrientationProfile>>(provider =>
            new ProfileFileStore<TagOrientationProfile>(
                ProfileKinds.TagOrientation,
                provider.GetRequiredService<IRevitTagMappingPathService>().TagOrientationProfileDirectoryPath));
        services.AddSingleton<IProfileStore<DuctInsideLayoutProfile>>(provider =>
            new ProfileFileStore<DuctInsideLayoutProfile>(
                ProfileKinds.DuctInsideLayout,
                provider.GetRequiredService<IRevitTagMappingPathService>().DuctInsideLayoutProfileDirectoryPath));
        services.AddSingleton<IProfileStore<DuctTagRulesProfile>>(provider =>
            new ProfileFileStore<DuctTagRulesProfile>(
                ProfileKinds.DuctTagRules,
                provider.GetRequiredService<IRevitTagMappingPathService>().DuctTagRulesProfileDirectoryPath));
        services.AddSingleton<IProfileStore<SecondaryGroupLayoutProfile>>(provider =>
            new ProfileFileStore<SecondaryGroupLayoutProfile>(
                ProfileKinds.SecondaryGroupLayout,
                provider.GetRequiredService<IRevitTagMappingPathService>().SecondaryGroupLayoutProfileDirectoryPath));
        services.AddSingleton<ITagMappingConfigurationFileStore, TagMappingConfigurationFileStore>();
        services.AddSingleton<ITagMappingPresetRepository, TagMappingPresetRepository>();
        services.AddSingleton<IProjectPresetAssignmentRepository, ProjectPresetAssignmentRepository>();
        services.AddSingleton<PresetActivationJournal>();
        services.AddSingleton<IPresetApplicationService, PresetApplicationService>();
        services.AddSingleton<ITagMappingLocator, RevitTagMappingLocator>();
        services.AddSingleton<ITagMappingConfigurationReader, RevitTagMappingConfigurationReader>();
        services.AddSingleton<StartupBoosterConfigGenerator>();

        // The concrete accessor is the single instance; the two interface registrations below
        // forward to it, so all three resolve to the same object. Mapping each interface straight
        // to the type would give each its own singleton.
        services.AddSingleton<RevitContextAccessor>();
        services.AddSingleton<IRevitContextAccessor>(provider => provider.GetRequiredService<RevitContextAccessor>());
        services.AddSingleton<IRevitContextScopeFactory>(provider => provider.GetRequiredService<RevitContextAccessor>());
        services.AddSingleton<IActiveViewReader, RevitActiveViewReader>();
        services.AddSingleton<IActiveDocumentReader, RevitActiveDocumentReader>();
        services.AddSingleton<IActiveProjectPresetContextReader, ActiveProjectPresetContextReader>();
        services.AddSingleton<ILoadedFamilyReader, RevitLoadedFamilyReader>();
        services.AddSingleton<IProjectElementTypeReader, RevitProjectElementTypeReader>();
        services.AddSingleton<IProjectTagTypeReader, RevitProjectTagTypeReader>();
        services.AddSingleton<IParameterSyncCatalogService, ParameterSyncCatalogService>();
        services.AddSingleton<IParameterSyncSectionRunner, ParameterSyncSectionRunner>();
        services.AddSingleton<IParameterSyncTelemetryReporter, ParameterSyncTelemetryReporter>();
        services.AddSingleton<IParameterSyncSettingsStore, ParameterSyncSettingsStore>();
        // These are transient, so each resolution gets a new feedback service and view model, and
        // a view model instance is never reused across resolutions.
        services.AddTransient<IParameterSyncDialogFeedbackService, ParameterSyncDialogFeedbackService>();
        services.AddTransient<ParameterSyncDialogViewModel>();
        services.AddSingleton<IRevitTransactionRunner, RevitTransactionRunner>();
        services.AddSingleton<IRevitCommandScheduler, InlineRevitCommandScheduler>();
        services.AddSingleton<ViewTemplateOwnershipPolicy>();
        services.AddSingleton<ViewNormalizationService>();
        services.AddSingleton<HealthcheckRunner>();
        services.AddSingleton<ProjectFactsReader>();
        services.AddSingleton<TagFamilyRotateWithComponentRepairOrchestrator>();
        services.AddSingleton<IPlanOutlineExtractor, ConvexHullOutlineExtractor>();
        services.AddSingleton<IPlanLineExtractor, RevitPlanLineExtractor>();
        services.AddSingleton<IRevitDataBuilder, RevitDataBuilder>();
        services.AddSingleton<IDuctTopologyInputBuilder, DuctTopologyInputBuilder>();
        services.AddSingleton<IDuctTopologyEngine, DuctTopologyEngine>();
        services.AddSingleton<IDuctRunDebugVisualizationModelBuilder, DuctRunDebugVisualizationModelBuilder>();
        services.AddSingleton<IDuctRunDebugVisualizationWriter, DuctRunDebugVisualizationWriter>();
    }
}
