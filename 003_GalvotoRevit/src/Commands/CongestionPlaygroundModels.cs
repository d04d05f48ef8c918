/*
 * Property bags describing a congestion playground scene and the catalog that lists exported
 * scenes. A scene carries document and view metadata, the map bounds and polygon, a set of tuning
 * defaults, tag demands and obstacles. The types contain no logic beyond defaults: every property
 * is settable and every collection or nested object starts non-null, so a newly created scene is
 * complete but empty.
 */
using System;
using System.Collections.Generic;

namespace Galvoto.Revit.Commands
{
    internal sealed class CongestionPlaygroundScene
    {
        /// <summary>
        /// Starts at 1 for every newly created scene.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// Stamped with the current UTC time in the round-trip "O" format when the object is
        /// constructed, unless it is set afterwards.
        /// </summary>
        public string CreatedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
        public string DocumentTitle { get; set; } = string.Empty;
        public long ViewId { get; set; }
        public string ViewName { get; set; } = string.Empty;
        public int ViewScale { get; set; }

        /// <summary>Where the map area came from.</summary>
        public string MapBoundarySource { get; set; } = string.Empty;

        /// <summary>
        /// Bounds, polygon, defaults and lists start as empty instances, so code reading a fresh
        /// scene never meets a null.
        /// </summary>
        public CongestionPlaygroundRect MapBounds { get; set; } = new CongestionPlaygroundRect();
        public List<CongestionPlaygroundPoint> MapPolygon { get; set; } = new List<CongestionPlaygroundPoint>();
        public CongestionPlaygroundDefaults Defaults { get; set; } = new CongestionPlaygroundDefaults();
        public List<CongestionPlaygroundDemand> Demands { get; set; } = new List<CongestionPlaygroundDemand>();
        public List<CongestionPlaygroundObstacle> Obstacles { get; set; } = new List<CongestionPlaygroundObstacle>();
        /// <summary>
        /// Starts at zero; nothing in these types sets it.
        /// </summary>
        public int SkippedTagCount { get; set; }
    }

    /// <summary>One exported scene as listed in the playground catalog.</summary>
    internal sealed class CongestionPlaygroundCatalogEntry
    {
        public long ViewId { get; set; }
        public int ViewScale { get; set; }

        /// <summary>Relative name of the scene file.</summary>
        public string File { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the scene's timestamp, this defaults to an empty string, so a catalog entry has
        /// no time until one is assigned.
        /// </summary>
        public string CreatedAtUtc { get; set; } = string.Empty;
        public string DocumentTitle { get; set; } = string.Empty;
        public string ViewName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every field defaults to zero, and nothing in these types fills or checks them.
    /// </summary>
    internal sealed class CongestionPlaygroundDefaults
    {
        public double DemandRadiusPaperMm { get; set; }
        public int CongestedMinimum { get; set; }
        public double CellSizePaperMm { get; set; }
        public double DensityRadiusPaperMm { get; set; }
        public double OpenDensityMaximum { get; set; }
        public double MinimumVisualStrokePaperMm { get; set; }
        public int MinimumOpenRegionCells { get; set; }
    }

    internal sealed class CongestionPlaygroundPoint
    {
        /// <summary>
        /// The parameterless constructor leaves X and Y at zero.
        /// </summary>
        public CongestionPlaygroundPoint()
        {
        }

        public CongestionPlaygroundPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// No check keeps MinX ≤ MaxX or MinY ≤ MaxY, and a new rectangle is all zeros.
    /// </summary>
    internal sealed class CongestionPlaygroundRect
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }

    /// <summary>
    /// Pairs a tag id with a host id and a position; nothing here checks that the position lies
    /// inside the map bounds.
    /// </summary>
    internal sealed class CongestionPlaygroundDemand
    {
        public long TagId { get; set; }
        public long HostId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}
