/*
 * Immutable records describing a view scene: point and segment primitives, an axis-aligned
 * rectangle, and the payload that bundles view metadata with crop loops, detected angles,
 * obstacles, drawing info and sites.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Serialization of this struct and both segment structs goes through dedicated converters instead
/// of default property mapping.
/// </summary>
[JsonConverter(typeof(EmzPointJsonConverter))]
public readonly record struct EmzPoint(double X, double Y);

[JsonConverter(typeof(EmzObstacleSegmentJsonConverter))]
public readonly record struct EmzObstacleSegment(
    double X0, double Y0, double X1, double Y1, double HalfThicknessMm);

[JsonConverter(typeof(EmzLeaderSegmentJsonConverter))]
public readonly record struct EmzLeaderSegment(
    double X0, double Y0, double X1, double Y1);

public sealed record EmzRect(double MinX, double MinY, double MaxX, double MaxY);

/// <summary>
/// CropLoops nests lists, so each loop is its own ordered point sequence.
/// </summary>
public sealed record EmzScenePayload(
    int SchemaVersion,
    string SessionId,
    string DocumentTitle,
    string ViewName,
    long ViewId,
    double ViewScale,
    bool SupportsFreeTagAngle,
    EmzRect Bounds,
    IReadOnlyList<IReadOnlyList<EmzPoint>> CropLoops,
    IReadOnlyList<double> DetectedAnglesDeg,
    EmzStaticObstacles StaticObstacles,
    EmzViewDrawingInfo ViewDrawing,
    IReadOnlyList<EmzSite> Sites);
