using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Maps exported placement coordinates into millimeters on the visible drawing sheet.
/// Scale converts millimeters on that sheet to millimeters in the exported model.
/// </summary>
public sealed class EmzDrawingFrame {
  /// <summary>
  /// Construction goes through From so the axes and scale are always validated.
  /// </summary>
  private EmzDrawingFrame(Vector2D screenRightAxis, Vector2D screenUpAxis, double viewScale) {
    ScreenRightAxis = screenRightAxis; ScreenUpAxis = screenUpAxis; ViewScale = viewScale;
  }

  private const double AxisTolerance = 1e-6;

  /// <summary>Unit vector seen at the right side of the exported drawing.</summary>
  public Vector2D ScreenRightAxis { get; }

  /// <summary>Unit vector seen at the top of the exported drawing.</summary>
  public Vector2D ScreenUpAxis { get; }

  /// <summary>Model millimeters per drawing-sheet millimeter.</summary>
  public double ViewScale { get; }

  /// <summary>Validates the exported visual basis and captures the consumer-provided view ratio.</summary>
  public static EmzDrawingFrame From(OverflowVisualFrame visualFrame, double viewScale) {
    // The negated comparison also rejects NaN, not just zero and negative values.
    if (!(viewScale > 0) || double.IsInfinity(viewScale)) {
      throw new ArgumentOutOfRangeException(nameof(viewScale), viewScale,
        "View scale must be a positive finite number.");
    }
    var right = visualFrame.ScreenRightAxis;
    var up = visualFrame.ScreenUpAxis;
    // The axes must be unit length and perpendicular. ToModel uses the transpose of ToPaper's
    // matrix, and that is its inverse only for orthonormal axes.
    if (Math.Abs(right.Length - 1) > AxisTolerance || Math.Abs(up.Length - 1) > AxisTolerance ||
        Math.Abs(right.X * up.X + right.Y * up.Y) > AxisTolerance) {
      throw new ArgumentException($"EMZ needs orthonormal screen axes; got right=({right.X}, {right.Y}), up=({up.X}, {up.Y}).", nameof(visualFrame));
    }
    return new EmzDrawingFrame(right, up, viewScale);
  }

  /// <summary>Rotation/scale only; paper axes follow the exported drawing's visual orientation.</summary>
  public Point2D ToPaper(Point2D placementPointMm) => new(
    (placementPointMm.X * ScreenRightAxis.X + placementPointMm.Y * ScreenRightAxis.Y) / ViewScale,
    (placementPointMm.X * ScreenUpAxis.X + placementPointMm.Y * ScreenUpAxis.Y) / ViewScale);

  /// <summary>Inverse of <see cref="ToPaper(Point2D)"/>.</summary>
  public Point2D ToModel(Point2D paperPointMm) => new(
    (paperPointMm.X * ScreenRightAxis.X + paperPointMm.Y * ScreenUpAxis.X) * ViewScale,
    (paperPointMm.X * ScreenRightAxis.Y + paperPointMm.Y * ScreenUpAxis.Y) * ViewScale);

  /// <summary>
  /// The map is linear with no translation, so vectors use the point formulas unchanged.
  /// </summary>
  public Vector2D ToPaper(Vector2D placementVectorMm) { var p = ToPaper(new Point2D(placementVectorMm.X, placementVectorMm.Y)); return new(p.X, p.Y); }
  public Vector2D ToModel(Vector2D paperVectorMm) { var p = ToModel(new Point2D(paperVectorMm.X, paperVectorMm.Y)); return new(p.X, p.Y); }
  /// <summary>
  /// Lengths only scale, which holds because the axes are orthonormal.
  /// </summary>
  public double ToPaperLength(double placementLengthMm) => placementLengthMm / ViewScale;
  public double ToModelLength(double paperLengthMm) => paperLengthMm * ViewScale;

  /// <summary>Angle displayed on the drawing sheet; the source is the exported model angle.</summary>
  public double ToPaperAngle(double placementAngleRadians) {
    // ViewScale is uniform, so it cancels out of the angle.
    var cos = Math.Cos(placementAngleRadians);
    var sin = Math.Sin(placementAngleRadians);
    var x = cos * ScreenRightAxis.X + sin * ScreenRightAxis.Y;
    var y = cos * ScreenUpAxis.X + sin * ScreenUpAxis.Y;
    return Math.Atan2(y, x);
  }

  /// <summary>Inverse of <see cref="ToPaperAngle"/> for resolving a model baseline from a visible slope.</summary>
  public double ToModelAngle(double paperAngleRadians) {
    var cos = Math.Cos(paperAngleRadians);
    var sin = Math.Sin(paperAngleRadians);
    // Example: with right = (0, 1) and up = (-1, 0), a paper angle of 0 yields a model angle of
    // π/2.
    var x = cos * ScreenRightAxis.X + sin * ScreenUpAxis.X;
    var y = cos * ScreenRightAxis.Y + sin * ScreenUpAxis.Y;
    return Math.Atan2(y, x);
  }

  /// <summary>
  /// Folds a paper angle into the range (-π/2, π/2] so that text never reads upside down.
  /// </summary>
  public static double ToReadableAngle(double paperAngleRadians) {
    // IEEERemainder gives a value in [-π/2, π/2]. For example, 3π/4 becomes -π/4.
    var readable = Math.IEEERemainder(paperAngleRadians, Math.PI);
    // -π/2 is moved to +π/2 so that vertical text always reports π/2, the value Validate accepts.
    if (readable <= -Math.PI / 2) readable += Math.PI;
    else if (readable > Math.PI / 2) readable -= Math.PI;
    return readable;
  }
}
