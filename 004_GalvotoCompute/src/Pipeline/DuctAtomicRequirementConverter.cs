/*
 * Turns planned duct tag emissions into atomic content requirements, one per emission and in the
 * same order. For each emission it looks up the emission's duct in the input and copies that
 * duct's identity fields. It then adds the content type, a rule name derived from that type, and a
 * reason label built from the emission's reasons.
 */
namespace Galvoto.Compute.Pipeline
{
    internal sealed class DuctAtomicRequirementConverter : IDuctAtomicRequirementConverter
    {
        public IReadOnlyList<AtomicContentRequirement> Convert(
            DuctTagEmissionInput input,
            IReadOnlyList<PlannedDuctTagEmission> emissions)
        {
            Guard.ThrowIfNull(input, nameof(input));
            Guard.ThrowIfNull(emissions, nameof(emissions));

            return emissions.Select(emission =>
            {
                // GetDuct throws InvalidOperationException when the element is absent from
                // input.DuctsByElementId, so every planned emission must refer to a duct present
                // in the input.
                var duct = DuctTagEmissionPolicy.GetDuct(input, emission.ElementId);
                return new AtomicContentRequirement(
                    duct.ElementId,
                    duct.Group,
                    duct.InstanceName,
                    duct.FamilyName,
                    duct.TypeName,
                    emission.ContentType,
                    EmittingRuleNameFor(emission.ContentType))
                {
                    EmissionReason = EmissionReasonLabels.ForDuct(emission.Reasons, emission.ContentType)
                };
            }).ToList();
        }

        /// <summary>
        /// Each listed type produces exactly the string the fallback interpolation would, e.g.
        /// Length gives "DuctRunLengthEmission". Any other type gets its enum name inserted the
        /// same way instead of failing.
        /// </summary>
        private static string EmittingRuleNameFor(Configuration.ContentType contentType)
        {
            return contentType switch
            {
                Configuration.ContentType.Size => "DuctRunSizeEmission",
                Configuration.ContentType.Elevation => "DuctRunElevationEmission",
                Configuration.ContentType.Length => "DuctRunLengthEmission",
                Configuration.ContentType.Number => "DuctRunNumberEmission",
                Configuration.ContentType.SystemAbbreviation => "DuctRunSystemAbbreviationEmission",
                Configuration.ContentType.InsulationThickness => "DuctRunInsulationThicknessEmission",
                Configuration.ContentType.LiningThickness => "DuctRunLiningThicknessEmission",
                _ => $"DuctRun{contentType}Emission"
            };
        }
    }
}
