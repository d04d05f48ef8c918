/*
 * Enumerations for dimensioning: text slots, corridor status, obstacle and target kinds, and skip
 * or unplaced reasons for ducts, pipes, penetrations and sections. The three [Flags] enums use
 * power-of-two members that combine with bitwise OR, with None as 0.
 */
using System;

namespace Galvoto.Compute.Dimensioning;

public enum DimensionChainTextSlot { Centred, PastFarFace, OppositeSide }

public enum DimensionCorridorStatus { Complete, DuctTooShort, NoPositiveGridSpan, OutsideViewCrop, GridPartial }

[Flags]
public enum DimensionElementTypes
{
    None = 0,
    Ducts = 1,
    Pipes = 2,
    Equipment = 4,
    Penetrations = 8
}

[Flags]
public enum DimensionMemberEnds
{
    None = 0,
    Start = 1,
    End = 2,
    /// <summary>
    /// Both is Start | End (1 | 2 = 3), so testing a single end needs a mask or HasFlag, not
    /// equality.
    /// </summary>
    Both = 3
}

public enum DimensionObstacleKind { Background, Model, Annotation, Tag, DimensionValue, DimensionStroke, Text, AnnotationBox, LineSegment, GridLine, Source, SegmentLine }

[Flags]
public enum DimensionOffsetSplitReason
{
    None = 0,
    Size = 1,
    Offset = 2
}

public enum DimensionRequestSkipReason
{
    DuctNotEligible,
    NoVisibleStraightGrid,
    NoParallelGrid,
    AlreadyDimensioned,
    ShorterThanMinimum
}

public enum DimensionTargetKind { Grid, WallFace, WallCenterline, ColumnFace, ColumnCenter }

public enum PenoDimensionSkipReason { NoParallelGrid, AlreadyDimensioned, CoveredByPenetration }

public enum PenoKind { Penetration, FireDamper }

public enum PenoMounting { Wall, Floor }

public enum PipeDimensionSkipReason
{
    NotEligible,
    ShorterThanMinimum,
    NoVisibleStraightGrid,
    NoParallelGrid,
    OnGrid,
    AlreadyDimensioned,
    SharesPlanLine
}

public enum PipeDimensionUnplacedReason { NoRoomOnPipe, Blocked, NoReachableSpan, NoRoomOnAnyGridLine }

public enum SectionConnectorShape { Other, Round, Rectangular, Oval }

public enum SectionDimensionSkipReason { Hidden, NoLevelBelow, AlreadyDimensioned, ShortDucts }

public enum SectionFittingPart { Other, Union, Transition, Branch }

public enum SectionReferenceTarget { UndersideFace, Centreline }
