namespace Galvoto.Compute.Dimensioning;

/// <summary>Ticked and obtainable state of one element type.</summary>
public readonly record struct DimensionTypeState(bool IsPresent, bool IsHalftoned);

/// <summary>The ticked and enabled dimension element types.</summary>
/// <param name="Enabled">Types that drawing presentation currently allows.</param>
/// <param name="Ticked">Subset used when neither the drawing nor the session has a choice.</param>
public readonly record struct DimensionTypeChoices(
    DimensionElementTypes Enabled,
    DimensionElementTypes Ticked);

/// <summary>Pure rules for defaults and restored choices.</summary>
public static class DimensionTypeDefaults
{
    /// <summary>Returns remembered choices only when they enable at least one requested type.</summary>
    /// <param name="defaults">Visible types and first-run defaults.</param>
    /// <param name="remembered">Latest ticked choice for the drawing.</param>
    /// <returns>Restored choices, or <paramref name="defaults"/> when none applies.</returns>
    public static DimensionTypeChoices Remembered(
        DimensionTypeChoices defaults,
        DimensionElementTypes? remembered)
    {
        // The remembered set is first cut down to the types enabled now. It is kept only if it
        // shares a type with the default ticks, so when there are no default ticks it never
        // applies.
        if (remembered is { } saved
            && (saved & defaults.Enabled) is var ticked
            && (ticked & defaults.Ticked) != DimensionElementTypes.None)
        {
            // Enabled is left as given, so a restored tick cannot bring back a type that is absent
            // now.
            return defaults with { Ticked = ticked };
        }

        return defaults;
    }

    /// <summary>First-run Plan choices: duct, pipe, and penetration.</summary>
    /// <param name="ducts">Present duct state.</param>
    /// <param name="pipes">Present pipe state.</param>
    /// <param name="penetrations">Present imported penetration state.</param>
    public static DimensionTypeChoices For(
        DimensionTypeState ducts,
        DimensionTypeState pipes,
        DimensionTypeState penetrations) =>
        Choose(
            (ducts, DimensionElementTypes.Ducts),
            (pipes, DimensionElementTypes.Pipes),
            (penetrations, DimensionElementTypes.Penetrations));

    /// <summary>First-run Section choices: duct and other equipment.</summary>
    /// <param name="ducts">Present duct state.</param>
    /// <param name="equipment">Present other-equipment state.</param>
    public static DimensionTypeChoices ForSection(
        DimensionTypeState ducts,
        DimensionTypeState equipment) =>
        Choose((ducts, DimensionElementTypes.Ducts), (equipment, DimensionElementTypes.Equipment));

    private static DimensionTypeChoices Choose(
        params (DimensionTypeState State, DimensionElementTypes Type)[] types)
    {
        var enabled = DimensionElementTypes.None;
        var ticked = DimensionElementTypes.None;
        foreach (var (state, type) in types)
        {
            if (state.IsPresent)
            {
                enabled |= type;
            }

            // A halftoned type is still enabled but is not ticked by default.
            if (state is { IsPresent: true, IsHalftoned: false })
            {
                ticked |= type;
            }
        }

        // When every present type is halftoned, all present types are ticked instead; with none
        // present both sets stay None. Example: halftoned ducts and plain pipes give Enabled
        // Ducts|Pipes and Ticked Pipes.
        return new(enabled, ticked == DimensionElementTypes.None ? enabled : ticked);
    }
}
