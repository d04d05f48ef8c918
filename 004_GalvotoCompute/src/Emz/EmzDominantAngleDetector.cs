/*
 * Finds the main sloped duct directions by folding each segment onto [0, 180) degrees and
 * weighting it by its length. Sorted angles are split into clusters wherever neighbours differ by
 * more than 1.5°. A cluster's length-weighted mean is kept only if it lies more than 2° from 0, 90
 * and 180 and holds at least 10% of the total length.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Emz;

/// <summary>Clusters visible duct slopes by length, rejecting near-cardinal directions.</summary>
public static class EmzDominantAngleDetector {
  public const double CardinalExclusionDeg=2,MinimumLengthShare=.1,ClusterGapDeg=1.5;
  private const double MinimumSegmentLength=1e-9,AngleEpsilonDeg=1e-9;
  public static IReadOnlyList<double> Detect(IEnumerable<EmzDuctSegment> segments){
    Guard.ThrowIfNull(segments);
    var weighted=new List<(double Angle,double Length)>(); double total=0;
    foreach(var segment in segments) {
      var length=segment.Length;
      // Zero-length segments are skipped, so each cluster sum stays positive and the centroid
      // division is defined.
      if(length<=MinimumSegmentLength) continue;
      var delta=segment.End-segment.Start;
      // Fold opposite directions onto one angle in [0, 180).
      var angle=System.Math.Atan2(delta.Y,delta.X)*180.0/System.Math.PI%180;
      // For example, a direction of (-1,-1) gives -135°, which folds to 45°.
      if(angle<0)angle+=180; if(angle>=180)angle-=180;
      weighted.Add((angle,length)); total+=length;
    }
    if(weighted.Count==0) return Array.Empty<double>();
    weighted.Sort((a,b)=>a.Angle.CompareTo(b.Angle));
    var angles=new List<double>();
    // Running to `i == Count` flushes the last cluster. For angles 30, 31 and 33, the 1° step
    // stays in one cluster and the 2° step starts a new one.
    for(int start=0,i=1;i<=weighted.Count;i++) {
      if(i==weighted.Count||weighted[i].Angle-weighted[i-1].Angle>ClusterGapDeg) {
        double sum=0,products=0;
        for(int j=start;j<i;j++) { sum+=weighted[j].Length; products+=weighted[j].Angle*weighted[j].Length; }
        var centroid=products/sum;
        if(!IsNearCardinal(centroid)&&sum>=MinimumLengthShare*total) angles.Add(System.Math.Round(centroid,2));
        start=i;
      }
    }
    return angles.OrderBy(angle=>angle).ToArray();
  }
  /// <summary>
  /// The epsilon lets angles at exactly 2°, 88°, 92° or 178° count as cardinal despite rounding.
  /// </summary>
  private static bool IsNearCardinal(double angleDeg)=>angleDeg<=CardinalExclusionDeg+AngleEpsilonDeg||
    System.Math.Abs(angleDeg-90)<=CardinalExclusionDeg+AngleEpsilonDeg||angleDeg>=180-CardinalExclusionDeg-AngleEpsilonDeg;
}
