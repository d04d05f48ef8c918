/*
 * View kinds, cross-section shapes and directions of vertical continuation for elements.
 */
namespace Galvoto.Compute.Elements;

public enum PipelineViewKind { Unknown, FloorPlan, CeilingPlan, Section, Elevation, ThreeD }

public enum ShapeClassification { Rectangular, Round, Oval, Other }

public enum VerticalContinuationDirection { GoingUp, GoingDown }
