using Galvoto.Compute;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Identifier of one physical tag family binding.
/// </summary>
/// <param name="Value">Key of the binding.</param>
public readonly record struct PhysicalBindingId(string Value);

/// <summary>
/// One resolved tag family binding and the content types it covers.
/// </summary>
public sealed record PhysicalTagBinding(
	PhysicalBindingId Id,
	IReadOnlySet<ContentType> CoveredContentTypes,
	string TagFamilyName,
	string TagFamilyTypeName,
	bool IsEnabled)
{
	public bool AllowIncompleteTag { get; init; }
}


/// <summary>
/// Resolved active tag family binding index, built from a mapping
/// configuration and keyed by element group, sub-category and instance name.
/// </summary>
public static class MappingIndexBuilder
{
	/// <summary>
	/// Builds the active resolved mapping index. Returns empty when any group's
	/// element group or any named instance is unrecognized, so callers see no
	/// partial index.
	/// </summary>
	public static IReadOnlyDictionary<(ElementGroup Group, string SubCategory, string InstanceName), ResolvedMapping>
		Build(TagMappingConfiguration config)
	{
		Guard.ThrowIfNull(config, nameof(config));
		// A null Groups is treated as no groups, which yields an empty index.
		var groups = AutoTagCopy.From(TagMappingCollectionCoalescer.Coalesce(config)).Groups ?? System.Array.Empty<GroupMapping>();
		if (!CanBuildCompleteIndex(groups)) return new Dictionary<(ElementGroup, string, string), ResolvedMapping>();

		var mappings = new Dictionary<(ElementGroup Group, string SubCategory, string InstanceName), ResolvedMapping>();
		foreach (var group in groups)
		{
			// The parse result is not checked here because CanBuildCompleteIndex has already
			// required every group's element group to parse, so that check must stay ahead of this
			// loop.
			System.Enum.TryParse(group.ElementGroup, true, out ElementGroup configElementGroup);
			// FabricationDuct rows are keyed as Duct, so their claims compete with Duct rows for
			// the same keys. The config group still goes to the catalog lookups.
			var eg = ToRuntimeElementGroup(configElementGroup);
			foreach (var instance in group.Instances ?? System.Array.Empty<InstanceMapping>())
			{
				if (instance.ElementFamilySelectors is null) continue;
				foreach (var selector in instance.ElementFamilySelectors)
				{
					// One ResolvedMapping is built per selector and shared by every key that
					// selector claims.
					var resolved = BuildResolvedMapping(selector, instance.InstanceName, configElementGroup, eg);
					foreach (var (subCategory, rawInstanceName) in ElementFamilySelectorClaims.Enumerate(selector))
					{
						var key = (eg, subCategory, Canonical: rawInstanceName);
						// Duplicate or wildcard-overlapping claims keep the first
						// claim; later ones are skipped.
						if (HasConflictingKey(mappings, key)) continue;
						mappings[key] = resolved;
					}
				}
			}
		}
		return mappings;
	}

	/// <summary>
	/// Blank instance names pass unchecked, and only named instances must be known to the catalog.
	/// An empty group list passes.
	/// </summary>
	private static bool CanBuildCompleteIndex(IReadOnlyList<GroupMapping> groups)
	{
		foreach (var group in groups)
		{
			if (!System.Enum.TryParse(group.ElementGroup, true, out ElementGroup elementGroup)) return false;
			foreach (var instance in group.Instances ?? System.Array.Empty<InstanceMapping>())
				if (!string.IsNullOrWhiteSpace(instance.InstanceName) &&
				    !SoftwareCatalog.IsValidInstance(elementGroup, instance.InstanceName))
					return false;
		}
		return true;
	}

	/// <summary>
	/// A claim conflicts when the exact key exists, or when either side is the "*" instance within
	/// the same group and ordinally equal sub-category. For example, after (Pipe, "S", "*") is
	/// stored, (Pipe, "S", "A") is skipped, and the reverse also holds. Every stored key is scanned
	/// for each claim.
	/// </summary>
	private static bool HasConflictingKey(
		IReadOnlyDictionary<(ElementGroup Group, string SubCategory, string InstanceName), ResolvedMapping> mappings,
		(ElementGroup Group, string SubCategory, string InstanceName) candidate)
	{
		if (mappings.ContainsKey(candidate)) return true;
		foreach (var key in mappings.Keys)
		{
			if (key.Group != candidate.Group ||
			    !string.Equals(key.SubCategory, candidate.SubCategory, StringComparison.Ordinal)) continue;
			if (key.InstanceName == "*" ||
			    candidate.InstanceName == "*") return true;
		}
		return false;
	}

	/// <summary>
	/// FabricationDuct is the MEP Fabrication sketch contract handled by Duct
	/// generation.
	/// </summary>
	internal static ElementGroup ToRuntimeElementGroup(ElementGroup elementGroup)
		=> elementGroup == ElementGroup.FabricationDuct
			? ElementGroup.Duct
			: elementGroup;

	/// <summary>
	/// Reads the row's <c>PipeFlow</c> from config, translates the active
	/// physical tag bindings and their atomic-content triggers into
	/// runtime types, and pairs them with the supported content types
	/// for this group and instance.
	/// </summary>
	private static ResolvedMapping BuildResolvedMapping(
		ElementFamilySelector selector,
		string instanceName,
		ElementGroup configElementGroup,
		ElementGroup runtimeElementGroup)
	{
		// Only Pipe rows read their flow, and the flow then narrows which content types the
		// catalog offers.
		var flow = ReadPipeFlow(selector, runtimeElementGroup);
		var instanceOffered = new HashSet<ContentType>(
			SoftwareCatalog.GetSupportedContentTypes(configElementGroup, instanceName, flow));

		var physicalTagBindings = new Dictionary<PhysicalBindingId, PhysicalTagBinding>();
		var activeTaggable = new HashSet<ContentType>();
		var bindingCoverage = new Dictionary<ContentType, HashSet<PhysicalBindingId>>();
		foreach (var entry in selector.PhysicalTagBindings ?? System.Array.Empty<PhysicalTagBindingJson>())
		{
			if (!entry.IsActive) continue;
			var covered = new HashSet<ContentType>();
			// Unknown names and types this instance does not offer are dropped silently.
			foreach (var name in entry.CoveredContentTypes ?? System.Array.Empty<string>())
				if (System.Enum.TryParse(name, true, out ContentType ct) && instanceOffered.Contains(ct))
					covered.Add(ct);
			// A binding left with no covered type is not indexed at all and adds no coverage.
			if (covered.Count == 0) continue;

			var id = new PhysicalBindingId(entry.Id);
			var physical = new PhysicalTagBinding(
				id, ReadOnlySetHelper.Create(covered), entry.TagFamilyName,
				entry.TagFamilyTypeName, IsEnabled: true) {
				AllowIncompleteTag = entry.AllowIncompleteTag.GetValueOrDefault()
			};
			// A repeated binding Id replaces the earlier binding.
			physicalTagBindings[id] = physical;
			foreach (var ct in covered)
			{
				activeTaggable.Add(ct);
				if (!bindingCoverage.TryGetValue(ct, out var bindings))
					bindingCoverage[ct] = bindings = new HashSet<PhysicalBindingId>();
				bindings.Add(id);
			}
		}

		var atomicTrigger = new Dictionary<ContentType, DuctAtomicTriggerSettings>();
		if (selector.AtomicTriggerSettings is not null)
		{
			foreach (var entry in selector.AtomicTriggerSettings)
			{
				if (!System.Enum.TryParse(entry.ContentType, true, out ContentType ct))
					continue;
				if (!instanceOffered.Contains(ct)) continue;
				// A later entry for the same content type replaces an earlier one. DefaultSlope is
				// read as a percentage and stored as a fraction, so 2 becomes 0.02, and a missing
				// value stays null.
				atomicTrigger[ct] = new DuctAtomicTriggerSettings(
					entry.TriggerSettings?.MinimumDuctLengthMm,
					entry.TriggerSettings?.Frequency,
					entry.TriggerSettings?.DefaultLengthToSkipMm)
				{
					DefaultSlope = entry.TriggerSettings?.DefaultSlope / 100.0,
					MinimumPipeLengthMm = entry.TriggerSettings?.MinimumPipeLengthMm
				};
			}
		}
		var taggable = new HashSet<ContentType>(instanceOffered);
		taggable.IntersectWith(activeTaggable);
		// Content types covered by two or more active bindings are reported as overlaps rather
		// than resolved here.
		var overlaps = bindingCoverage
			.Where(entry => entry.Value.Count > 1)
			.Select(entry => new PhysicalTagBindingOverlap(entry.Key, ReadOnlySetHelper.Create(entry.Value)))
			.ToArray();

		// An unset UseStandardPlacement reads as false.
		return new ResolvedMapping(
			runtimeElementGroup,
			instanceName,
			ReadOnlySetHelper.Create(taggable),
			physicalTagBindings,
			atomicTrigger,
			overlaps,
			configElementGroup)
		{
			PipeFlow = flow,
			SelectorId = selector.Id,
			UseStandardPlacement = selector.UseStandardPlacement.GetValueOrDefault()
		};
	}

	/// <summary>
	/// Non-pipe rows read as Pressurized. A missing or malformed Pipe PipeFlow
	/// falls back to Pressurized.
	/// </summary>
	private static PipeFlow ReadPipeFlow(ElementFamilySelector selector, ElementGroup runtimeElementGroup)
		=> runtimeElementGroup == ElementGroup.Pipe
			? PipeFlowValue.Parse(selector.PipeFlow)
			: PipeFlow.Pressurized;
}

/// <summary>
/// Angle thresholds, in degrees, that classify pipe runs as flat, sloped,
/// steep offset or riser.
/// </summary>
public sealed record PipeAngleLimits
{
	public const double DefaultFlatDegrees = 0.2;
	public const double DefaultSlopedDegrees = 10.0;
	public const double DefaultRiserDegrees = 85.0;
	[System.Text.Json.Serialization.JsonPropertyName("flatDegrees")]
	public double FlatDegrees { get; init; } = DefaultFlatDegrees;
	[System.Text.Json.Serialization.JsonPropertyName("slopedDegrees")]
	public double SlopedDegrees { get; init; } = DefaultSlopedDegrees;
	[System.Text.Json.Serialization.JsonPropertyName("riserDegrees")]
	public double RiserDegrees { get; init; } = DefaultRiserDegrees;
	/// <summary>
	/// Limits with the default thresholds.
	/// </summary>
	public static PipeAngleLimits Default { get; } = new();
	/// <summary>
	/// Describes why the limits are invalid, or null when they rise strictly
	/// from flat to sloped to riser and the riser limit is at most 90°.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public string? Problem => FlatDegrees > 0 && FlatDegrees < SlopedDegrees && SlopedDegrees < RiserDegrees && RiserDegrees <= 90
		? null
		: $"Pipe angle limits must rise from flat to sloped to riser, between 0° and 90°. " +
		  $"Got flat {FlatDegrees}°, sloped {SlopedDegrees}°, riser {RiserDegrees}°.";
	/// <summary>
	/// Whether the run between the two points is sloped beyond the flat threshold.
	/// </summary>
	public bool IsSloped(Galvoto.Compute.Pipeline.RawPoint start, Galvoto.Compute.Pipeline.RawPoint end)
		=> Galvoto.Compute.Pipeline.CustomDataBuilder.IsSloped(start, end, FlatDegrees);
	/// <summary>
	/// Whether the run, measured through the view, reaches the riser threshold.
	/// </summary>
	public bool IsRiser(Galvoto.Compute.Pipeline.RawPoint start, Galvoto.Compute.Pipeline.RawPoint end, Galvoto.Compute.Pipeline.RawViewContext viewContext)
		=> Galvoto.Compute.Pipeline.CustomDataBuilder.MeasureThroughView(start, end, viewContext, Ratio(RiserDegrees)).Item1;
	/// <summary>
	/// Steep Offset is intentionally exclusive: its vertical channel exceeds
	/// the plan-forward channel at the sloped threshold while remaining short of
	/// the Riser threshold.
	/// </summary>
	public bool IsSteepOffset(Galvoto.Compute.Pipeline.RawPoint start, Galvoto.Compute.Pipeline.RawPoint end, Galvoto.Compute.Pipeline.RawViewContext viewContext)
	{
		// A falling run and a rising run of the same size classify alike.
		var height = System.Math.Abs(end.Z - start.Z);
		var forward = System.Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));
		// The vertical rise must exceed the plan length times tan(SlopedDegrees). With 10°, a 1000
		// mm plan run needs more than about 176 mm of height. Runs that also pass the riser test
		// are excluded.
		return height > forward * Ratio(SlopedDegrees) && !IsRiser(start, end, viewContext);
	}
	/// <summary>
	/// This converts degrees to radians and takes the tangent, so 0.2° gives about 0.0035 and 85°
	/// about 11.43.
	/// </summary>
	private static double Ratio(double degrees) => System.Math.Tan(degrees * System.Math.PI / 180.0);
}
