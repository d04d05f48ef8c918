namespace Galvoto.Compute.Configuration;

using System.Collections.Generic;

/// <summary>
/// Optional trigger settings for duct tag bindings. A setting left unset uses the factory value.
/// </summary>
/// <param name="MinimumDuctLengthMm">The minimum duct length in millimetres.</param>
/// <param name="Frequency">The trigger frequency.</param>
/// <param name="DefaultLengthToSkipMm">The default length to skip in millimetres.</param>
public sealed record DuctTagBindingTriggerSettings(double? MinimumDuctLengthMm, int? Frequency, double? DefaultLengthToSkipMm);

/// <summary>
/// The trigger settings of <see cref="DuctTagBindingTriggerSettings"/> plus the settings used for
/// atomic content.
/// </summary>
public sealed record DuctAtomicTriggerSettings(double? MinimumDuctLengthMm, int? Frequency, double? DefaultLengthToSkipMm) {
  /// <summary>
  /// These are settable properties outside the positional list. They are not constructor arguments,
  /// but they still count in record equality and are copied by a with expression.
  /// </summary>
  public double? DefaultSlope { get; set; }
  public double? MinimumPipeLengthMm { get; set; }
}

/// <summary>
/// A duct group's resolved mapping.
/// </summary>
public sealed record ResolvedMapping(
  ElementGroup ElementGroup,
  string InstanceName,
  IReadOnlySet<ContentType> AvailableAtomicContent,
  IReadOnlyDictionary<PhysicalBindingId, PhysicalTagBinding> PhysicalTagBindings,
  IReadOnlyDictionary<ContentType, DuctAtomicTriggerSettings> AtomicTriggerSettings,
  IReadOnlyList<PhysicalTagBindingOverlap> PhysicalTagBindingOverlaps,
  ElementGroup? ConfigElementGroup = null) {
  /// <summary>The config element group when set, otherwise <see cref="ElementGroup"/>.</summary>
  public ElementGroup EditorElementGroup => this.ConfigElementGroup ?? this.ElementGroup;
  /// <summary>
  /// Record equality compares the collection members with their own Equals, which is reference
  /// equality unless the collection type overrides it. PipeFlow and UseStandardPlacement keep their
  /// defaults unless an initialiser sets them.
  /// </summary>
  public PipeFlow PipeFlow { get; init; }
  /// <summary>
  /// This starts as an empty string rather than null and can be changed after construction.
  /// </summary>
  public string SelectorId { get; set; } = string.Empty;
  public bool UseStandardPlacement { get; init; }
}
