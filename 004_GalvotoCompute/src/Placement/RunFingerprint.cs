using System.Security.Cryptography;
using System.Text;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Placement;

/// <summary>
/// An ORDER-INDEPENDENT canonical digest of a placement run's INPUT MEASUREMENTS (sorted authoring
/// profiles) and its RESULT (actual placed anchors + rotations + leader routes). The determinism
/// harness uses two digests: Wall-clock convergence MAY legitimately obtain a different MEASURED profile
/// (sometimes different pixel shape at slightly different renders), and WHEN that happens the test MUST
/// NOT conflate
/// "different environment" (tolerable convergence drift — content differs, Measurement digests DIFFER
/// ⇒ branch (b) purpose-fail) with "same input yet different placement result" (a real determinism
/// bug — measurement digests EQUAL but Placement digests DIFFER ⇒ branch (a) hard-fail).
/// </summary>
/// <remarks>
/// Placement result does not depend on insertion order, so all lines are sorted ordinally before
/// hashing — the same set of placements/measurements hashes identically regardless of order.
/// </remarks>
public sealed record RunFingerprint(string Hash, IReadOnlyList<string> Lines)
{
    /// <summary>Result digest: every placed tag (anchor position canonicalized to 2-decimal precision) +
    /// its rotation + (when present) its leader touch/elbow endpoints, failed candidates, and each
    /// successful secondary group's host/exit side and leader polyline, plus secondary member placements.</summary>
    public static RunFingerprint OfPlacements(
        IReadOnlyList<PlacedTag> placedTags,
        IReadOnlyList<PlacementCandidate> failedCandidates,
        IReadOnlyList<SecondaryGroupPlacementResult> secondaryResults)
    {
        // Records from all three inputs go into one list and are sorted together in FromLines. The
        // kind prefixes keep placed, failed and secondary records apart, so their input order
        // never affects the hash.
        var lines = new List<string>();
        lines.AddRange(placedTags.Select(tag => Describe("P", tag)));
        lines.AddRange(failedCandidates.Select(candidate => "F\t" + candidate.CandidateId));
        foreach (var group in secondaryResults)
        {
            // A failed group records only its host id. Two failures for the same host give two
            // identical lines, and both are kept and hashed.
            if (!group.IsSuccess) { lines.Add("SF\t" + group.Group.HostElementId); continue; }
            var leaderRoute = group.LeaderRoute;
            // A successful group without a leader route writes "-" in place of the exit side and
            // polyline.
            lines.Add($"SG\t{group.Group.HostElementId}\t{(leaderRoute is null ? "-" : $"{leaderRoute.ExitSide}\t{string.Join(" ", leaderRoute.PolylinePoints.Select(point => Format(point)))}")}");
            lines.AddRange(group.PlacedMembers.Select(member => Describe("SM", member)));
        }
        return FromLines(lines);
    }

    /// <summary>Measurement digest: the sorted <see cref="TagSizeMap"/> profiles. Unaffected by
    /// placement insertion order or wall-clock timing — only differs when the measured PIXELS differ.</summary>
    public static RunFingerprint OfMeasurements(TagSizeMap tagSizes)
        => FromLines(tagSizes.Profiles.Select(pair => $"M\t{pair.Key}\t{pair.Value}").ToList());

    internal static RunFingerprint FromLines(List<string> lines)
    {
        // Ordinal sort is culture-independent. It sorts the caller's list in place, and that same
        // sorted list becomes Lines.
        lines.Sort(StringComparer.Ordinal);
        using var sha = SHA256.Create();
        var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        // Only the first 8 of the 32 SHA-256 bytes are kept, which gives a 16-character lowercase
        // hex string.
        var hex = string.Concat(digest.Take(8).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
        return new RunFingerprint(hex, lines);
    }

    /// <summary>Textual description of a placed tag: anchor position (2-decimal precision)
    /// + rotation + leader endpoints when present.</summary>
    private static string Describe(string kind, PlacedTag tag)
        => $"{kind}\t{tag.CandidateId}\t{Format(tag.AnchorPosition)}\t{Format(tag.RotationRadians)}\t" +
           (tag.HasLeader
               ? $"leader {Format(tag.LeaderTouchPoint)} {Format(tag.LeaderElbowPoint)}"
               : "no-leader");

    /// <summary>
    /// A missing point prints as "-", so a tag with a leader but no elbow still gives a stable
    /// line.
    /// </summary>
    private static string Format(Point2D? point) => point is not { } p ? "-" : Format(p.X) + "," + Format(p.Y);

    /// <summary>
    /// Adding 0.0 turns a negative zero into positive zero. Without it, a value like -0.004 rounds
    /// to -0 and prints "-0.00" instead of "0.00". Values on either side of a rounding boundary
    /// still print differently.
    /// </summary>
    private static string Format(double value) => (System.Math.Round(value, 2) + 0.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
}
