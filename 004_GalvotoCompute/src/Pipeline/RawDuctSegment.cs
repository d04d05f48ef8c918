/*
 * Holds one duct segment's raw size, elevation, system, insulation and lining values, along with
 * its connectors, end points, bounding box and plan lines, as a positional record.
 */
using System.Collections.Generic;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Width, Height and Diameter are nullable, so a segment may carry any mix of them or none. Callers
/// that omit the trailing arguments get SourceKind Standard and null fabrication flags and
/// diagnostic names.
/// </summary>
public record RawDuctSegment(
	ElementKey ElementId,
	string? InstanceName,
	string? FamilyName,
	string? TypeName,
	double? Width,
	double? Height,
	double? Diameter,
	double Length,
	double CenterElevation,
	double BottomElevation,
	double TopElevation,
	string? SystemAbbreviation,
	double? InsulationThickness,
	string? InsulationTypeName,
	double? LiningThickness,
	string? LiningTypeName,
	IReadOnlyList<RawConnector> Connectors,
	RawPoint StartPoint,
	RawPoint EndPoint,
	RawBoundingBox BoundingBox,
	IReadOnlyList<RawLineSegment> PlanLines,
	DuctSourceKind SourceKind = DuctSourceKind.Standard,
	bool? IsFabricationStraight = null,
	bool? IsFabricationTap = null,
	bool? IsFabricationBoughtOut = null,
	string? DiagnosticItemCustomId = null,
	string? DiagnosticAlias = null,
	string? Mark = null);
