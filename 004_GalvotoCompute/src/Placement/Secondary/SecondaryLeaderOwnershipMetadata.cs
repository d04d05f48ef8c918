namespace Galvoto.Compute.Placement.Secondary;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galvoto.Compute.Elements;

/// <summary>
/// Pure versioned owner metadata contract for one serialized native group-leader segment. The fixed private line style, segment roles, and publication rollback are implementation concerns.
/// No image, artifact, debug output, switch, coordinates, unknown fields, or UI wording are revealed to user/help/agent.
/// No leader snapshot adapter, native leader parser/normalizer, frame, native reads/writes, or visibility behavior belongs here.
/// </summary>
public sealed class SecondaryLeaderOwnershipMetadata
{
    /// <summary>
    /// The constructor accepts only this version. Metadata with any other version throws rather
    /// than being read.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// As a public const, this value is compiled into referencing assemblies. Changing it takes
    /// effect there only after they are rebuilt.
    /// </summary>
    public const string LineStyleName = "GalvoTo-SecondaryLeader";

    public SecondaryLeaderOwnershipMetadata(
        int schemaVersion,
        long viewId,
        ElementKey hostElementId,
        string ownerCandidateId,
        IReadOnlyList<string> groupCandidateIds,
        int segmentIndex,
        int segmentCount)
    {
        Guard.ThrowIfNull(ownerCandidateId, nameof(ownerCandidateId));
        Guard.ThrowIfNull(groupCandidateIds, nameof(groupCandidateIds));

        if (schemaVersion != CurrentSchemaVersion)
        {
            throw new ArgumentOutOfRangeException(
                nameof(schemaVersion),
                schemaVersion,
                $"Unsupported schema version. supported={CurrentSchemaVersion}.");
        }

        // Example: a count of 3 allows indexes 0, 1 and 2.
        if (segmentCount < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(segmentCount),
                segmentCount,
                "Segment count must be >= 1.");
        }

        if (segmentIndex < 0 || segmentIndex >= segmentCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(segmentIndex),
                segmentIndex,
                $"Segment index must be in [0, {segmentCount}).");
        }

        // Empty lists are rejected before the membership check, so they get their own message.
        if (groupCandidateIds.Count == 0)
        {
            throw new ArgumentException("Group candidate IDs must not be empty.", nameof(groupCandidateIds));
        }

        // Ordinal match. Duplicate IDs in the list are not rejected.
        if (!groupCandidateIds.Contains(ownerCandidateId, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Owner candidate must belong to the group candidate ID list. " +
                $"ownerCandidateId={ownerCandidateId}.",
                nameof(ownerCandidateId));
        }

        SchemaVersion = schemaVersion;
        ViewId = viewId;
        HostElementId = hostElementId;
        OwnerCandidateId = ownerCandidateId;
        // Copies the list, so later changes by the caller do not show through.
        GroupCandidateIds = new ReadOnlyCollection<string>(groupCandidateIds.ToArray());
        SegmentIndex = segmentIndex;
        SegmentCount = segmentCount;
    }

    public int SchemaVersion { get; }

    public long ViewId { get; }

    public ElementKey HostElementId { get; }

    public string OwnerCandidateId { get; }

    public IReadOnlyList<string> GroupCandidateIds { get; }

    public int SegmentIndex { get; }

    public int SegmentCount { get; }
}
