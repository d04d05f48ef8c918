/*
 * Describes how one secondary member is oriented: its candidate id, orientation, rotation,
 * measurement correction, readability flag and angle mode. These come either straight from the
 * constructor or from a primary PositionResult through FromPrimaryResult. Both paths reject a null
 * candidate id, and LocalTagSize and HorizontalFootprintAxis are optional init-only extras.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary
{
    public sealed record SecondaryMemberOrientation
    {
        public SecondaryMemberOrientation(
            string candidateId,
            TagOrientation orientation,
            double rotationRadians,
            double measurementRotationCorrectionRadians,
            bool skipViewReadabilityFlip,
            TagReadableAngleMode readableAngleMode)
        {
            Guard.ThrowIfNull(candidateId, nameof(candidateId));
            CandidateId = candidateId;
            Orientation = orientation;
            RotationRadians = rotationRadians;
            MeasurementRotationCorrectionRadians = measurementRotationCorrectionRadians;
            SkipViewReadabilityFlip = skipViewReadabilityFlip;
            ReadableAngleMode = readableAngleMode;
        }

        public string CandidateId { get; }
        public TagOrientation Orientation { get; }
        public double RotationRadians { get; }
        public double MeasurementRotationCorrectionRadians { get; }
        public bool SkipViewReadabilityFlip { get; }
        public TagReadableAngleMode ReadableAngleMode { get; }

        /// <summary>
        /// Stays null unless an initializer sets it; FromPrimaryResult fills it only when the
        /// orientation is a model direction.
        /// </summary>
        public TagSize? LocalTagSize { get; init; }
        internal Vector2D? HorizontalFootprintAxis { get; init; }

        public static SecondaryMemberOrientation FromPrimaryResult(
            string candidateId, PositionResult result)
        {
            Guard.ThrowIfNull(candidateId, nameof(candidateId));
            Guard.ThrowIfNull(result, nameof(result));
            // Copies the primary result's orientation fields and sets LocalTagSize to twice the
            // exact box extents, so extents 3 and 1.5 give a 6 by 3 size; HorizontalFootprintAxis
            // stays unset here.
            var orientation = new SecondaryMemberOrientation(
                candidateId,
                result.Orientation,
                result.RotationRadians,
                result.MeasurementRotationCorrectionRadians,
                result.SkipViewReadabilityFlip,
                result.ReadableAngleMode)
            {
                LocalTagSize = result.Orientation.IsModelDirection()
                    ? new TagSize(
                        result.Footprint.ExactBox.ExtentX * 2,
                        result.Footprint.ExactBox.ExtentY * 2)
                    : null,
            };
            return orientation;
        }
    }
}
