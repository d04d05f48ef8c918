/*
 * Defines the ribbon Auto-Tag command and static checks that the tagging flow can use. Execute
 * hands off to the launcher with the Place pipeline profile and the Ribbon surface. The helpers
 * check that the runtime settings hold at least one mapping with a physical tag binding. They also
 * validate the saved tag mapping against facts read from the current project, and collect
 * pre-existing tags in a view as placement obstacles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.UI.ConfigEditor.Validation;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class AutoTagCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => AutoTagCommandLauncher.Execute(commandData, AutoTagPipelineProfile.Place, AutoTagRunSurface.Ribbon);

        /// <summary>
        /// Returns true only when the mapping index is non-null and non-empty, and at least one
        /// mapping has a physical tag binding.
        /// </summary>
        internal static bool HasUsableTagMapping(RuntimeGalvotoSettings config)
        {
            var cube = config.MappingIndex;
            return cube is not null
                && cube.Count > 0
                && config.MappingIndex.Values.Any(mapping => mapping.PhysicalTagBindings.Count > 0);
        }

        /// <summary>
        /// Returns true when validation finds no blocking issues. A failure while looking up the
        /// preset name is swallowed so that validation still runs, and HVAC stays the issue domain
        /// when no active preset matches or the lookup throws.
        /// </summary>
        internal static bool TryValidateActiveConfigurationForCurrentDocument(
            RuntimeGalvotoSettings config,
            ITagMappingPresetRepository presetRepository,
            ProjectFactsReader projectFactsReader,
            out string? currentPresetName,
            out IReadOnlyList<ConfigEditorIssue> issues)
        {
            currentPresetName = null;
            issues = Array.Empty<ConfigEditorIssue>();
            var domain = TagMappingPresetDomain.HVAC;
            try
            {
                var activePresetId = presetRepository.GetActivePresetId();
                // Preset ids are matched ignoring case.
                var activePreset = presetRepository.ListPresets()
                    .FirstOrDefault(preset => string.Equals(
                        preset.Id,
                        activePresetId,
                        StringComparison.OrdinalIgnoreCase));
                currentPresetName = activePreset?.Name;
                if (activePreset is not null)
                    domain = activePreset.Domain;
            }
            catch (InvalidOperationException)
            {
                currentPresetName = null;
            }

            try
            {
                // A null saved mapping throws here. The catch below turns that into a single
                // "Presets" issue and a false result.
                var configuration = config.SavedTagMapping
                    ?? throw new InvalidOperationException("Active preset configuration is empty.");
                // Project facts are read only for the groups that the configuration references.
                var facts = projectFactsReader.Read(ProjectFactsReader.GroupsFrom(configuration));
                var report = ConfigValidator.Validate(configuration, facts);
                issues = ConfigEditorIssueAdapter.ToConfigEditorIssues(report, domain);
                return !report.HasBlocking;
            }
            catch (InvalidOperationException ex)
            {
                issues = new[]
                {
                    new ConfigEditorIssue(
                        "Active preset could not be validated",
                        ex.Message,
                        "Presets"),
                };
                return false;
            }
        }

        internal static IReadOnlyList<PreExistingTagObstacle> CollectPreExistingTagObstacles(Document doc, View view)
        {
            return PreExistingTagObstacleCollector.Collect(doc, view);
        }
    }
}
