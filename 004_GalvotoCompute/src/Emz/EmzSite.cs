/*
 * Immutable records, serialized with System.Text.Json, that describe a site: its host element,
 * block width and height, tag members, leader details and attach region. The region is written as
 * one of three shapes, each marked by a kind value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Each optional trailing property is left out of the JSON when it is null and reads back as null;
/// all other properties are always written.
/// </summary>
public sealed record EmzSite(
	string SiteId,
	string HostElementId,
	EmzElementGroup ElementGroup,
	string HostCategoryLabel,
	string HostFamilyName,
	string HostTypeName,
	EmzSiteOrigin Origin,
	EmzAttachRegion AttachRegion,
	double BlockWidthMm,
	double BlockHeightMm,
	IReadOnlyList<EmzTagMember> Members,
	int LeaderOwnerIndex,
	EmzLeaderJoinOffsets LeaderJoinOffsets,
	IReadOnlyList<string> EmissionReasons,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	EmzInitialTagPlacement? InitialPlacement = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	string? HostDisplayId = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	IReadOnlyList<EmzAttachRegion>? FallbackAttachRegions = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	double? MinHostLegMm = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	string? HostLinkName = null);

/// <summary>
/// The "kind" property picks the derived record when writing and when reading, using the three
/// names registered here.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(EmzSegmentAttachRegion), "segment")]
[JsonDerivedType(typeof(EmzPolygonAttachRegion), "polygon")]
[JsonDerivedType(typeof(EmzPointAttachRegion), "point")]
public abstract record EmzAttachRegion
{
	/// <summary>
	/// Only derived types in this assembly can call this constructor, so code outside it cannot add
	/// a new region kind.
	/// </summary>
	private protected EmzAttachRegion()
	{
	}
}

public sealed record EmzSegmentAttachRegion(
	EmzPoint Start,
	EmzPoint End,
	EmzPoint DefaultPoint) : EmzAttachRegion;

public sealed record EmzPolygonAttachRegion(
	IReadOnlyList<EmzPoint> Points,
	EmzPoint DefaultPoint) : EmzAttachRegion;

public sealed record EmzPointAttachRegion(
	EmzPoint Point) : EmzAttachRegion;
