/*
 * Bundles one physical tag candidate with the element geometry, convention entry and tag size it
 * is placed against, plus measurement corrections, into one record. Identity and element details
 * are read through from Candidate and Geometry rather than stored, while the failure reasons,
 * measured text and frame size have setters so results can be recorded on the same instance.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Review;

namespace Galvoto.Compute.Placement;

public sealed record PlacementCandidate(
    PhysicalTagCandidate Candidate,
    ElementPlacementGeometry Geometry,
    ConventionEntry Convention,
    TagSize TagSize,
    double MeasurementRotationCorrectionRadians,
    Vector2D MeasurementTagCenterToAnchorOffset)
{
    /// <summary>
    /// These forwarding properties are evaluated on each access, so a with-expression copy that
    /// replaces Candidate or Geometry reports the new values.
    /// </summary>
    public ElementKey ElementId => Candidate.ElementId;
    public string CandidateId => Candidate.Id;
    public PhysicalBindingId PhysicalBindingId => Candidate.TagBinding.Id;
    public ContentType PlacementContentType => Candidate.PlacementContentType;
    public ElementGroup ElementGroup => Geometry.ElementGroup;
    public string InstanceName => Geometry.InstanceName;
    public string FamilyName => Geometry.FamilyName;
    public double? InsulationThicknessMm => Geometry.InsulationThicknessMm;
    /// <summary>
    /// Nothing here keeps this text and PlacementFailureUserReason in step; each is set on its own.
    /// </summary>
    public string? PlacementFailureReason { get; set; }

    public TaggingReviewReason PlacementFailureUserReason { get; set; }

    /// <summary>Measured tag string before convention-based text fix-up.</summary>
    public string? MeasuredText { get; set; }

    /// <summary>Vendor label frame size for reading note rendering. Null for non-frame families.</summary>
    public TagSize? ReadingFrameTagSize { get; set; }

    /// <summary>
    /// Init-only, so this can be set only in an object initializer or with-expression.
    /// </summary>
    public ReadingNoteSizeMm ReadingNoteSize { get; init; }

    /// <summary>Resolved arrow-leg length used for horizontal-landing eligibility.</summary>
    public double MinimumArrowLegMm { get; init; }

    /// <summary>Explicit source-to-tail offset for deterministic fallback placement cases.</summary>
    public Vector2D? MeasurementTagCenterToLeaderAttachOffset { get; set; }

    public InstanceTagOrientation TagOrientationSetting { get; init; }

    /// <summary>
    /// Internal, so code outside this assembly cannot read or set this pass.
    /// </summary>
    internal TagOrientationPass OrientationPass { get; init; }
}
