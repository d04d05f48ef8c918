/*
 * Holds placement distances in model millimetres, derived from paper-millimetre values for a given
 * view scale. FromConfig multiplies each configured or default paper value by the view scale. A
 * missing config falls back to Default, whose values are model-mm at a 1:50 reference and are
 * rescaled by viewScale/50. Placement code reads the fields directly, or through
 * ResolveOutsideHostOffsetMm, which adds element-specific offset. LeaderAttachmentSides sits
 * outside the positional list, so both paths set it after construction.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Placement;

public sealed record GlobalPlacementSettings(
    double InterTagPaddingMm,       // Клиренс между тегами (tag-tag, tag-leader)
    double IntraTagPaddingMm,       // Клиренс одного тега от собственного хоста
    double ModelGeometryPaddingMm,  // Клиренс тега от геометрии без per-element padding
    double OwnershipMarginMm,       // Минимальный зазор тега от стен / наружной boundary
    double InsideHostInsetMm,       // На сколько отступить внутрь от ближайшей осевой линии / края хоста
    double OutsideHostOffsetMm,     // На сколько смещаться наружу от ближайшей осевой линии / края хоста
    double FlexDuctAdditionalOutsideHostOffsetMm,
    double OverflowTagClearanceMm,  // На сколько выводить overflow-тег наружу от стены
    bool DebugSkipCollisionCheck = false,  // Debug gate: strict проверка коллизий тегов временно отключается
    bool DebugDrawZones = false,
    bool EnableGridPatternDetection = true,
    double SecondaryLeaderMinimumFirstLegMm = 75.0,
    double LeaderLandingEndInsetMm = 75.0,
    double LeaderLandingDepthMm = 50.0)
{
    /// <summary>
    /// Paper-mm defaults used by FromConfig; each is multiplied by the view scale to give model-mm.
    /// </summary>
    private const double DefaultInterTagPaddingPaperMm = 0.75;
    private const double DefaultIntraTagPaddingPaperMm = 0.25;
    private const double DefaultModelGeometryPaddingPaperMm = 0.4;
    private const double DefaultOwnershipMarginPaperMm = 3.0;
    private const double DefaultInsideHostInsetPaperMm = 0.5;
    private const double DefaultOutsideHostOffsetPaperMm = 0.25;
    private const double DefaultFlexDuctAdditionalOutsideHostOffsetPaperMm = 0.2;
    private const double DefaultOverflowTagClearancePaperMm = 0.125;
    private const double DefaultSecondaryLeaderMinimumFirstLegPaperMm = 1.5;
    private const double DefaultLeaderLandingEndInsetPaperMm = 1.5;
    private const double DefaultLeaderLandingDepthPaperMm = 1.0;
    /// <summary>
    /// Scale at which Default's model-mm values equal the paper defaults times 50; ScaleToView
    /// divides the target scale by it.
    /// </summary>
    private const double ReferenceViewScale = 50.0;

    /// <summary>
    /// Model-mm values for 1:50, e.g. 37.5 = 0.75 × 50; grid detection is false here, while
    /// FromConfig sets it true.
    /// </summary>
    public static readonly GlobalPlacementSettings Default = new(
        37.5, 12.5, 20.0, 150.0, 25.0, 12.5, 10.0, 6.25, false, false, false, 75.0, 75.0, 50.0);

    /// <summary>
    /// Settable after construction and kept by with-expressions, so ScaleToView leaves it
    /// unchanged.
    /// </summary>
    public LeaderAttachmentSides LeaderAttachmentSides { get; set; } = LeaderAttachmentSides.LeftRightOnly;

    /// <summary>
    /// Создаёт настройки из конфига. viewScale используется для пересчёта paper-mm значений в model-mm.
    /// Формат конфига: расстояния в paper-mm (клиренс тегов, отступы), реальные 3D-зоны — в model-mm (мм).
    /// При масштабе 1:50 один paper-mm = 50 model-mm.
    /// </summary>
    public static GlobalPlacementSettings FromConfig(
        GlobalPlacementSettingsJson? json,
        double viewScale,
        LeaderAttachmentSides leaderAttachmentSides = LeaderAttachmentSides.LeftRightOnly)
    {
        // At 1:100 the factor is 100/50 = 2, so InterTagPaddingMm becomes 75, the same as 0.75 ×
        // 100 on the config path.
        if (json == null)
            return ScaleToView(Default, viewScale) with { LeaderAttachmentSides = leaderAttachmentSides };

        // Each missing json value falls back to its paper default. Ownership margin, flex-duct
        // extra offset and the leader distances are never read from json, and the debug flags are
        // always false.
        return new GlobalPlacementSettings(
            InterTagPaddingMm:               json.TagToTagPadding.GetValueOrDefault(DefaultInterTagPaddingPaperMm) * viewScale,
            IntraTagPaddingMm:               json.SameHostTagPadding.GetValueOrDefault(DefaultIntraTagPaddingPaperMm) * viewScale,
            ModelGeometryPaddingMm:          json.ModelGeometryPadding.GetValueOrDefault(DefaultModelGeometryPaddingPaperMm) * viewScale,
            OwnershipMarginMm:               DefaultOwnershipMarginPaperMm * viewScale,
            InsideHostInsetMm:               json.InsideHostInset.GetValueOrDefault(DefaultInsideHostInsetPaperMm) * viewScale,
            // OutsideHostOffset — paper-mm → model-mm
            OutsideHostOffsetMm:             json.OutsideHostOffset.GetValueOrDefault(DefaultOutsideHostOffsetPaperMm) * viewScale,
            FlexDuctAdditionalOutsideHostOffsetMm: DefaultFlexDuctAdditionalOutsideHostOffsetPaperMm * viewScale,
            // OverflowTagClearance — paper-mm → model-mm
            OverflowTagClearanceMm:          json.OverflowTagClearance.GetValueOrDefault(DefaultOverflowTagClearancePaperMm) * viewScale,
            DebugSkipCollisionCheck:         false,
            DebugDrawZones:                  false,
            EnableGridPatternDetection:      true,
            SecondaryLeaderMinimumFirstLegMm: DefaultSecondaryLeaderMinimumFirstLegPaperMm * viewScale,
            LeaderLandingEndInsetMm:          DefaultLeaderLandingEndInsetPaperMm * viewScale,
            LeaderLandingDepthMm:             DefaultLeaderLandingDepthPaperMm * viewScale)
        {
            LeaderAttachmentSides = leaderAttachmentSides
        };
    }

    /// <summary>
    /// Multiplies the current values by viewScale/50, so it agrees with FromConfig only when the
    /// current values are the 1:50 ones, as in Default.
    /// </summary>
    public GlobalPlacementSettings ScaleToView(double viewScale) => ScaleToView(this, viewScale);

    /// <summary>
    /// Example: 75 model-mm at 1:50 is 1.5 paper-mm.
    /// </summary>
    public static double ToPaperScale(double modelMm, double viewScale) => modelMm / viewScale;

    /// <summary>
    /// With Default this is max(20, 37.5, 12.5) = 37.5.
    /// </summary>
    public double MaximumCollisionPaddingMm =>
        System.Math.Max(ModelGeometryPaddingMm, System.Math.Max(InterTagPaddingMm, IntraTagPaddingMm));

    /// <summary>
    /// The flex-duct and wall-penetration groups exclude each other, so at most one addition
    /// applies. With Default, a flex duct with 25 mm insulation gets 12.5 + 10 + 25 = 47.5. The 100
    /// mm added for wall penetrations does not scale with the view.
    /// </summary>
    public double ResolveOutsideHostOffsetMm(PlacementCandidate candidate)
    {
        var offsetMm = OutsideHostOffsetMm;
        if (candidate.ElementGroup == ElementGroup.FlexDuct)
            offsetMm += FlexDuctAdditionalOutsideHostOffsetMm + candidate.InsulationThicknessMm.GetValueOrDefault();
        if (IsWallPenetration(candidate))
            offsetMm += 100.0;
        return offsetMm;
    }

    /// <summary>
    /// Needs both the group and an exact, case-sensitive instance name match.
    /// </summary>
    private static bool IsWallPenetration(PlacementCandidate candidate) =>
        candidate.ElementGroup is ElementGroup.MechanicalEquipment or ElementGroup.GenericModel
        && candidate.InstanceName == "WallPenetration";

    /// <summary>
    /// Every distance field gets the same factor; the flags and LeaderAttachmentSides carry over
    /// unchanged.
    /// </summary>
    private static GlobalPlacementSettings ScaleToView(GlobalPlacementSettings baseSettings, double viewScale)
    {
        var scale = viewScale / ReferenceViewScale;
        return baseSettings with
        {
            InterTagPaddingMm = baseSettings.InterTagPaddingMm * scale,
            IntraTagPaddingMm = baseSettings.IntraTagPaddingMm * scale,
            ModelGeometryPaddingMm = baseSettings.ModelGeometryPaddingMm * scale,
            OwnershipMarginMm = baseSettings.OwnershipMarginMm * scale,
            InsideHostInsetMm = baseSettings.InsideHostInsetMm * scale,
            OutsideHostOffsetMm = baseSettings.OutsideHostOffsetMm * scale,
            FlexDuctAdditionalOutsideHostOffsetMm = baseSettings.FlexDuctAdditionalOutsideHostOffsetMm * scale,
            OverflowTagClearanceMm = baseSettings.OverflowTagClearanceMm * scale,
            SecondaryLeaderMinimumFirstLegMm = baseSettings.SecondaryLeaderMinimumFirstLegMm * scale,
            LeaderLandingEndInsetMm = baseSettings.LeaderLandingEndInsetMm * scale,
            LeaderLandingDepthMm = baseSettings.LeaderLandingDepthMm * scale
        };
    }
}
