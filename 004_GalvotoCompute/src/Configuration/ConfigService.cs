/*
 * Builds and caches one RuntimeGalvotoSettings snapshot from the tag mapping, the global settings
 * and four active profiles, and hands it to callers. The snapshot is built lazily on first read,
 * rebuilt by Reload, and partly rebuilt by UpdateGlobalSettings, which swaps in new global
 * settings and re-resolves the profiles while keeping the loaded mapping. Every read and write of
 * the cached snapshot happens under one lock, and each change replaces the snapshot object rather
 * than mutating it. Load failures become empty or default parts plus error text on the snapshot,
 * except where Reload rethrows.
 */
using Galvoto.Compute.Rules.DefaultBundle;
using Galvoto.Compute.Rules;
using Galvoto.Compute.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galvoto.Compute.Configuration
{
    /// <summary>
    /// Loads the tag mapping, global settings and active profiles into a single RuntimeGalvotoSettings instance
    /// that all downstream rule evaluations read from.
    /// </summary>
    public sealed class ConfigService : IConfigService
    {
        // Compiled rules from the shared DefaultBundle.
        private static readonly IReadOnlyList<ITriggerRule> TriggerRules = DefaultBundleRules.Build();

        private readonly ITagMappingLocator _locator;
        private readonly ITagMappingConfigurationReader _reader;
        private readonly IGlobalGalvotoSettingsStore _globalSettingsStore;
        private readonly IProfileStore<TagOrientationProfile> _tagOrientationProfileStore;
        private readonly IProfileStore<DuctInsideLayoutProfile> _ductInsideLayoutProfileStore;
        private readonly IProfileStore<DuctTagRulesProfile> _ductTagRulesProfileStore; private readonly IProfileStore<SecondaryGroupLayoutProfile> _secondaryGroupLayoutProfileStore;
        /// <summary>
        /// Guards _current. CurrentOrEmpty can assign _current, so it must only run while this lock
        /// is held.
        /// </summary>
        private readonly object _syncRoot = new();

        /// <summary>
        /// Null until the first read or Reload. Once set it is only replaced, never cleared, so a
        /// failed lazy load is not retried until Reload runs.
        /// </summary>
        private RuntimeGalvotoSettings? _current;

        /// <summary>
        /// All seven dependencies are required. Nothing is loaded here, so a bad configuration
        /// surfaces on the first read rather than at construction.
        /// </summary>
        public ConfigService(
            ITagMappingLocator locator,
            ITagMappingConfigurationReader reader,
            IGlobalGalvotoSettingsStore globalSettingsStore,
            IProfileStore<TagOrientationProfile> tagOrientationProfileStore,
            IProfileStore<DuctInsideLayoutProfile> ductInsideLayoutProfileStore,
            IProfileStore<DuctTagRulesProfile> ductTagRulesProfileStore, IProfileStore<SecondaryGroupLayoutProfile> secondaryGroupLayoutProfileStore)
        {
            _locator = locator ?? throw new ArgumentNullException(nameof(locator));
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _globalSettingsStore = globalSettingsStore ?? throw new ArgumentNullException(nameof(globalSettingsStore));
            _tagOrientationProfileStore = tagOrientationProfileStore ?? throw new ArgumentNullException(nameof(tagOrientationProfileStore));
            _ductInsideLayoutProfileStore = ductInsideLayoutProfileStore ?? throw new ArgumentNullException(nameof(ductInsideLayoutProfileStore));
            _ductTagRulesProfileStore = ductTagRulesProfileStore ?? throw new ArgumentNullException(nameof(ductTagRulesProfileStore)); _secondaryGroupLayoutProfileStore = secondaryGroupLayoutProfileStore ?? throw new ArgumentNullException(nameof(secondaryGroupLayoutProfileStore));
        }

        /// <summary>
        /// Can return null when the cached snapshot came from a failed load or an unavailable tag
        /// mapping, because those snapshots are built with MappingIndex null.
        /// </summary>
        public IReadOnlyDictionary<(ElementGroup, string FamilyName, string TypeName), ResolvedMapping> MappingIndex
        {
            get
            {
                lock (_syncRoot)
                    return CurrentOrEmpty().MappingIndex;
            }
        }

        public RuntimeGalvotoSettings Current
        {
            get
            {
                lock (_syncRoot)
                    return CurrentOrEmpty();
            }
        }

        /// <summary>
        /// A failed load leaves an empty snapshot in place before rethrowing, so later reads see
        /// empty settings rather than the previous snapshot or a fresh retry.
        /// </summary>
        public RuntimeGalvotoSettings Reload()
        {
            lock (_syncRoot)
            {
                try
                {
                    _current = LoadRuntimeSettings();
                    return _current;
                }
                catch
                {
                    _current = CreateEmptySettings();
                    throw;
                }
            }
        }

        /// <summary>
        /// Validation runs before the lock is taken, so invalid settings throw without touching the
        /// current snapshot.
        /// </summary>
        public void UpdateGlobalSettings(GlobalGalvotoSettings settings)
        {
            Guard.ThrowIfNull(settings, nameof(settings));
            settings.Validate();

            lock (_syncRoot)
            {
                // The snapshot stores the result of Copy, not the caller's instance. Each profile
                // kind is then re-resolved against it with a null load error.
                var updatedSettings = settings.Copy();
                var tagOrientation = ProfileKinds.TagOrientation.ResolveActive(updatedSettings, null, _tagOrientationProfileStore);
                var ductInsideLayout = ProfileKinds.DuctInsideLayout.ResolveActive(updatedSettings, null, _ductInsideLayoutProfileStore);
                var ductTagRules = ProfileKinds.DuctTagRules.ResolveActive(updatedSettings, null, _ductTagRulesProfileStore);
                var secondaryGroupLayout = ProfileKinds.SecondaryGroupLayout.ResolveActive(updatedSettings, null, _secondaryGroupLayoutProfileStore);

                // The with expression carries MappingIndex, SavedTagMapping, TagMappingFailure and
                // TriggerRules over from the existing snapshot. If there is no snapshot yet,
                // CurrentOrEmpty loads one first.
                _current = CurrentOrEmpty() with
                {
                    GlobalSettings = updatedSettings,
                    GlobalSettingsLoadError = null,
                    TagOrientation = tagOrientation.Profile,
                    TagOrientationLoadError = tagOrientation.LoadError,
                    DuctInsideLayout = ductInsideLayout.Profile,
                    DuctInsideLayoutLoadError = ductInsideLayout.LoadError,
                    DuctTagRules = ductTagRules.Profile,
                    DuctTagRulesLoadError = ductTagRules.LoadError,
                    SecondaryGroupLayout = secondaryGroupLayout.Profile,
                    SecondaryGroupLayoutLoadError = secondaryGroupLayout.LoadError
                };
            }
        }

        /// <summary>
        /// Any exception from the lazy load is swallowed and replaced with an empty snapshot, which
        /// is then cached.
        /// </summary>
        private RuntimeGalvotoSettings CurrentOrEmpty()
        {
            if (_current != null) return _current;
            try { _current = LoadRuntimeSettings(); }
            catch { _current = CreateEmptySettings(); }
            return _current;
        }

        /// <summary>
        /// Has no mapping index and no saved mapping, uses default global settings, and still
        /// carries the shared TriggerRules.
        /// </summary>
        private RuntimeGalvotoSettings CreateEmptySettings() =>
            new(MappingIndex: null, TriggerRules: TriggerRules, SavedTagMapping: null)
            {
                GlobalSettings = new GlobalGalvotoSettings()
            };

        /// <summary>
        /// Global settings load before the profiles because each profile resolution takes their
        /// settings and load error as input. A Loaded mapping result fills MappingIndex and
        /// SavedTagMapping, an Unavailable one fills TagMappingFailure, and the casts leave the
        /// unmatched fields null.
        /// </summary>
        private RuntimeGalvotoSettings LoadRuntimeSettings()
        {
            var tagMappingLoad = LoadTagMapping();
            var globalSettingsLoad = LoadGlobalSettingsOrDefault();

            var tagOrientation = ProfileKinds.TagOrientation.ResolveActive(
                globalSettingsLoad.Settings, globalSettingsLoad.LoadError, _tagOrientationProfileStore);
            var ductInsideLayout = ProfileKinds.DuctInsideLayout.ResolveActive(
                globalSettingsLoad.Settings, globalSettingsLoad.LoadError, _ductInsideLayoutProfileStore);
            var ductTagRules = ProfileKinds.DuctTagRules.ResolveActive(
                globalSettingsLoad.Settings, globalSettingsLoad.LoadError, _ductTagRulesProfileStore);
            var secondaryGroupLayout = ProfileKinds.SecondaryGroupLayout.ResolveActive(
                globalSettingsLoad.Settings, globalSettingsLoad.LoadError, _secondaryGroupLayoutProfileStore);

            return new RuntimeGalvotoSettings(
                MappingIndex: (tagMappingLoad as TagMappingLoadResult.Loaded)?.Index,
                TriggerRules: TriggerRules,
                SavedTagMapping: (tagMappingLoad as TagMappingLoadResult.Loaded)?.Configuration)
            {
                TagMappingFailure = (tagMappingLoad as TagMappingLoadResult.Unavailable)?.Failure,
                GlobalSettings = globalSettingsLoad.Settings,
                GlobalSettingsLoadError = globalSettingsLoad.LoadError,
                TagOrientation = tagOrientation.Profile,
                TagOrientationLoadError = tagOrientation.LoadError,
                DuctInsideLayout = ductInsideLayout.Profile,
                DuctInsideLayoutLoadError = ductInsideLayout.LoadError,
                DuctTagRules = ductTagRules.Profile,
                DuctTagRulesLoadError = ductTagRules.LoadError,
                SecondaryGroupLayout = secondaryGroupLayout.Profile,
                SecondaryGroupLayoutLoadError = secondaryGroupLayout.LoadError
            };
        }

        /// <summary>
        /// InvalidOperationException, IOException and UnauthorizedAccessException, whether raised
        /// while loading or by Validate, fall back to default settings with the exception message.
        /// Any other exception propagates out of the load.
        /// </summary>
        private (GlobalGalvotoSettings Settings, string? LoadError) LoadGlobalSettingsOrDefault()
        {
            try
            {
                var settings = _globalSettingsStore.LoadOrCreate();
                settings.Validate();
                return (settings, null);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                return (new GlobalGalvotoSettings(), ex.Message);
            }
        }

        /// <summary>
        /// Every exception except OutOfMemoryException is logged and turned into an Unavailable
        /// result with an Unreadable failure, so a broken mapping does not stop global settings and
        /// profiles from loading.
        /// </summary>
        private TagMappingLoadResult LoadTagMapping()
        {
            try
            {
                return MappingConfigLoader.LoadFromLocator(_locator, _reader);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Logger.Error($"Tag mapping load failed unexpectedly: {ex}");

                return new TagMappingLoadResult.Unavailable(new ConfigurationFileFailure(
                    ConfigurationFileFailureKind.Unreadable,
                    string.Empty,
                    "The active tag mapping could not be loaded: " + ex.Message,
                    "Open Configure Auto-Tag and apply a preset, or restore the file from the backups folder."));
            }
        }
    }
}
