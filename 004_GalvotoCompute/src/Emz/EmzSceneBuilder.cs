/*
 * Turns one placement input (model geometry, the standard engine's results, measured tag sizes and
 * texts, crop boundary, view drawing) into a paper-space EMZ scene payload, plus one binding per
 * site that maps the site id back to its host element and candidates. Build first derives tagged
 * and collision geometries and turns them into static obstacles and closed crop loops. It then
 * adds sites in a fixed order: standard-placed tags, successful standard secondary groups, the
 * candidates the standard engine left over, and EMZ's own candidates. Every site goes through one
 * local AddSite that rejects a repeated site id. Candidates whose host cannot be resolved or whose
 * tag size is missing are returned in separate lists beside the payload. Dominant duct angles,
 * scene bounds and adjusted drawing-blocker flags complete the payload.
 */
using System.ComponentModel;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Emz
{
    /// <summary>
    /// Builds the complete renderer-independent EMZ scene.
    /// </summary>
    public static class EmzSceneBuilder
    {
        /// <summary>Prefix of the site id for a geometric site solved by EMZ.</summary>
        public const string EmzSitePrefix = "host-";

        /// <summary>Prefix of the site id for a site the standard engine already placed.</summary>
        public const string StandardPlacedSitePrefix = "std-";

        /// <summary>
        /// Prefix of the site id for a standard secondary (fabrication multi-tag) group.
        /// </summary>
        public const string StandardGroupSitePrefix = "std-host-";

        /// <summary>
        /// Suffix the standard secondary group puts on the site id of an unplaced member
        /// block it could not place as one.
        /// </summary>
        public const string StandardUnplacedSuffix = "-unplaced";

        /// <summary>
        /// Assembles the scene in one pass; the order of the site passes below fixes the order of
        /// the payload's sites list, and every pass shares the same bindings dictionary and
        /// rejection lists.
        /// </summary>
        public static EmzSceneBuildResult Build(EmzSceneInput input)
        {
            // Rejects a null input before any of its members are read.
            Guard.ThrowIfNull(input, nameof(input));
            EmzDrawingFrame frame = input.Frame;

            // 3-D geometry for both blocking and visibility detection; collision geometry only for blocking.
            IReadOnlyList<ElementPlacementGeometry> taggedGeometries = PlacementEngine.BuildElementGeometries(input.Model);
            // Collision geometry comes from the separate collision element list together with the
            // view's non-blocking ids; it becomes an obstacle and a dominant-angle source but
            // never a site host.
            IReadOnlyList<ElementPlacementGeometry> collisionGeometries = PlacementEngine.BuildCollisionElementGeometries(
                input.CollisionElements,
                input.Model.ViewContext.NonBlockingElementIds,
                input.Model.ViewPlacementGeometry);

            // Host lookup keyed by element id; the indexer assignment means a later geometry with
            // the same id replaces an earlier one instead of throwing.
            Dictionary<ElementKey, ElementPlacementGeometry> hostGeometryById = new();
            foreach (ElementPlacementGeometry geometry in taggedGeometries)
            {
                hostGeometryById[geometry.ElementId] = geometry;
            }

            // Obstacles are built from the same geometry lists used below, so the hosts of sites
            // also appear as obstacles.
            EmzStaticObstacles obstacles = BuildStaticObstacles(input, taggedGeometries, collisionGeometries);
            // Each crop loop is closed by appending its first point and converted to paper, so a
            // four-point loop becomes five points that end where they start; an uncropped view
            // yields no loops at all.
            IReadOnlyList<EmzPoint>[] cropLoops = input.CropBoundary.IsUncropped
                ? Array.Empty<IReadOnlyList<EmzPoint>>()
                : input.CropBoundary.Loops
                    .Select(loop => (IReadOnlyList<EmzPoint>)loop.Append(loop[0]).Select(p => Paper(frame, p)).ToArray())
                    .ToArray();

            // Sites keep insertion order, while bindings give an ordinal lookup from site id to
            // binding.
            List<EmzSite> sites = new();
            Dictionary<string, EmzSiteBinding> bindings = new(StringComparer.Ordinal);
            // Single entry point for every site pass; a second site with an id already bound
            // throws rather than silently replacing the first binding.
            void AddSite(EmzSite site, EmzSiteBinding binding)
            {
                if (bindings.ContainsKey(site.SiteId))
                {
                    throw new InvalidOperationException("EMZ scene produced the site id '" + site.SiteId + "' twice.");
                }

                sites.Add(site);
                bindings.Add(site.SiteId, binding);
            }

            // Both lists collect across all passes and are returned unchanged in the result.
            List<PhysicalTagCandidate> unmeasured = new();
            List<PhysicalTagCandidate> unsupported = new();

            // --- Already-placed bindings: kept verbatim with their measured paper blocks. ---
            foreach (PlacedTag placed in input.StandardPlacement.PlacedTags.Where(p => !p.RequiresVisualOverride))
            {
                // A placed tag whose host geometry is absent, or whose element group has no wire
                // group, is reported as unsupported and gets no site.
                if (!TryResolveHost(placed.Candidate, hostGeometryById, out ElementPlacementGeometry host, out EmzElementGroup group))
                {
                    unsupported.Add(placed.Candidate);
                    continue;
                }

                (EmzSite site, EmzSiteBinding binding) = BuildPlacedSite(
                    input,
                    host,
                    group,
                    siteId: StandardPlacedSitePrefix + placed.Candidate.Id,
                    new[] { placed },
                    placed.Candidate.Id,
                    placed.HasLeader,
                    placed.LeaderTouchPoint,
                    placed.LeaderElbowPoint);
                // Site id is the standard-placed prefix plus the candidate id, so each kept tag
                // gets its own site.
                AddSite(site, binding);
            }

            // --- Standard secondary (fabrication multi-tag) groups: each placed result stays
            //     ONE synchronized block around the shared owner leader. ---
            foreach (SecondaryGroupPlacementResult group in input.StandardPlacement.SecondaryResults ?? Array.Empty<SecondaryGroupPlacementResult>())
            {
                // Failed groups are skipped here because their candidates re-enter below as EMZ
                // candidates; an empty success has nothing to place.
                if (!group.IsSuccess || group.PlacedMembers.Count == 0)
                {
                    continue;
                }

                // The first placed member stands in for the whole group when resolving the host,
                // so one unresolvable host rejects every placed member together.
                PhysicalTagCandidate hostProbe = group.PlacedMembers[0].Candidate;
                if (!TryResolveHost(hostProbe, hostGeometryById, out ElementPlacementGeometry secondaryHost, out EmzElementGroup secondaryGroup))
                {
                    unsupported.AddRange(group.PlacedMembers.Select(member => member.Candidate));
                    continue;
                }

                // Without a leader owner the probe member owns the leader, which matches the index
                // fallback in BuildPlacedSite.
                string ownerCandidateId = group.LeaderOwner?.OwnerCandidateId ?? hostProbe.Id;
                (EmzSite site, EmzSiteBinding binding) = BuildPlacedSite(
                    input,
                    secondaryHost,
                    secondaryGroup,
                    siteId: StandardGroupSitePrefix + group.Group.HostElementId.ToString(),
                    group.PlacedMembers,
                    ownerCandidateId,
                    hasLeader: group.LeaderRoute is not null,
                    leaderTouch: group.LeaderRoute?.EndPoint,
                    leaderElbow: group.LeaderRoute?.ElbowPoint);
                // Group sites are keyed by host element id, so two successful groups on the same
                // host would throw in AddSite.
                AddSite(site, binding);
            }

            // --- Every candidate the standard engine left for EMZ: failures, arrow-advisories
            //     and forced visual overrides. ---
            IEnumerable<PhysicalTagCandidate> emzCandidates = input.StandardPlacement.FailedCandidates.Select(c => c.Candidate)
                .Concat(input.StandardPlacement.PlacedTags.Where(p => p.RequiresVisualOverride).Select(p => p.Candidate))
                .Concat(input.StandardPlacement.SecondaryResults?
                    .Where(r => !r.IsSuccess)
                    .SelectMany(r => r.Group.Candidates.Select(c => c.Candidate))
                    ?? Enumerable.Empty<PhysicalTagCandidate>());

            // Leftovers are regrouped by host, so failed singles, visual-override tags and failed
            // group members on one host end up in the same site with the unplaced suffix.
            BuildUnplacedSites(
                input,
                emzCandidates,
                hostGeometryById,
                EmzSiteOrigin.StandardPresolved,
                hostId => StandardGroupSitePrefix + hostId + StandardUnplacedSuffix,
                AddSite,
                unmeasured,
                unsupported);

            // EMZ's own candidates use the plain EMZ prefix, so their ids cannot equal the
            // suffixed leftover ids of the same host.
            BuildUnplacedSites(
                input,
                input.EmzCandidates,
                hostGeometryById,
                EmzSiteOrigin.Emz,
                hostId => EmzSitePrefix + hostId,
                AddSite,
                unmeasured,
                unsupported);

            // Each centerline duct contributes one paper segment from center minus to center plus
            // its normalized primary axis scaled by the primary extent; for center (10, 0), axis
            // (2, 0) and extent 3 that is (7, 0) to (13, 0) before conversion to paper.
            IReadOnlyList<double> dominantVotes = EmzDominantAngleDetector.Detect(
                taggedGeometries.Concat(collisionGeometries)
                    .Where(g => EmzAttachRegionBuilder.IsCenterlineDuct(g.ElementGroup))
                    .Select(g =>
                    {
                        // Normalizing first makes the segment length depend only on PrimaryExtent,
                        // not on the stored length of the axis vector.
                        Vector2D direction = g.PrimaryAxis.Normalize() * g.PrimaryExtent;
                        return new EmzDuctSegment(
                            frame.ToPaper(g.Center - direction),
                            frame.ToPaper(g.Center + direction));
                    }));

            // Bounds are computed here, after every site exists, because they include each site's
            // attach region as well as obstacles and crop loops.
            EmzScenePayload payload = new(
                6,
                input.SessionId,
                input.DocumentTitle,
                input.ViewName,
                input.ViewId,
                frame.ViewScale,
                input.SupportsFreeTagAngle,
                ComputeBounds(obstacles, cropLoops, sites),
                cropLoops,
                dominantVotes,
                obstacles,
                ResolveDrawingBlockers(input, taggedGeometries, collisionGeometries),
                sites);
            // Callers use the bindings to map solved sites back to candidates, and the two lists
            // to report what was left out.
            return new EmzSceneBuildResult(payload, bindings, unmeasured, unsupported);
        }

        /// <summary>
        /// Maps a candidate's placement group to a routable EMZ wire group; null for a
        /// placement group that has no wire group.
        /// </summary>
        public static EmzElementGroup? ToWireGroup(ElementGroup group) => group switch
        {
            ElementGroup.Duct or ElementGroup.FabricationDuct => EmzElementGroup.Duct,
            ElementGroup.FabricationDuctFitting or ElementGroup.DuctFitting => EmzElementGroup.DuctFitting,
            ElementGroup.FabricationDuctAccessory or ElementGroup.DuctAccessory => EmzElementGroup.DuctAccessory,
            ElementGroup.AirTerminal => EmzElementGroup.AirTerminal,
            ElementGroup.MechanicalEquipment => EmzElementGroup.MechanicalEquipment,
            ElementGroup.FlexDuct => EmzElementGroup.FlexDuct,
            ElementGroup.GenericModel => EmzElementGroup.GenericModel,
            _ => null,
        };

        /// <summary>
        /// Succeeds only when the candidate's element has built geometry and its element group maps
        /// to a wire group.
        /// </summary>
        private static bool TryResolveHost(
            PhysicalTagCandidate candidate,
            IReadOnlyDictionary<ElementKey, ElementPlacementGeometry> hostGeometryById,
            out ElementPlacementGeometry host,
            out EmzElementGroup group)
        {
            // On a missing key TryGetValue leaves host at its default, so callers must not read
            // host after a false result.
            if (hostGeometryById.TryGetValue(candidate.ElementId, out host!)
                && ToWireGroup(candidate.ElementGroup) is { } resolved)
            {
                group = resolved;
                return true;
            }

            // Duct is only a value for the out parameter on failure; callers skip the candidate
            // and never use it.
            group = EmzElementGroup.Duct;
            return false;
        }

        /// <summary>
        /// Builds the site of candidates the standard engine already resolved: their paper block
        /// (shared TagSizes) and relative offsets are THEIR measured blocks, moved to the host's
        /// own read-through axes — never EMZ re-planning. For a standard secondary group the block
        /// is the rigid union of its members, kept synchronized instead of being re-solved member
        /// by member; <c>ownerCandidateId</c> is the member the group's single shared leader attaches to.
        /// </summary>
        private static (EmzSite site, EmzSiteBinding binding) BuildPlacedSite(
            EmzSceneInput input,
            ElementPlacementGeometry host,
            EmzElementGroup group,
            string siteId,
            IReadOnlyList<PlacedTag> placedMembers,
            string ownerCandidateId,
            bool hasLeader,
            Point2D? leaderTouch,
            Point2D? leaderElbow)
        {
            // Builds everything in the paper frame; the owner's box defines the block axes, and
            // every member is measured against them.
            EmzDrawingFrame frame = input.Frame;

            // An owner id not among the members gives IndexOf -1, which is clamped to 0 so the
            // first member owns the leader.
            int ownerIndex = Math.Max(0, IndexOf(placedMembers.Select(m => m.Candidate.Id).ToList(), ownerCandidateId));
            // The owner's exact box, in paper, supplies both the origin and the orientation of the
            // block frame.
            OBB blockBox = PaperBox(frame, placedMembers[ownerIndex].Footprint.ExactBox);
            // The owner's X axis angle from Atan2 is folded into a readable angle, so the block
            // never reads upside down even when the measured box axis points the other way.
            double readable = EmzDrawingFrame.ToReadableAngle(Math.Atan2(blockBox.AxisX.Y, blockBox.AxisX.X));
            // Unit X axis of the block at the readable angle; for an angle of 0 it is (1, 0).
            Vector2D blockAxisX = new(Math.Cos(readable), Math.Sin(readable));
            // Y axis is X turned a quarter turn counter-clockwise, so (1, 0) gives (0, 1) and the
            // frame stays right-handed.
            Vector2D blockAxisY = new(-blockAxisX.Y, blockAxisX.X);
            Point2D origin = blockBox.Center;

            // All member boxes are converted once and reused for both the union bounds and the
            // member offsets.
            OBB[] placedBoxes = placedMembers.Select(m => PaperBox(frame, m.Footprint.ExactBox)).ToArray();
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            // The union is taken over every corner of every member box in block coordinates, so
            // rotated members still fit inside the block's axis-aligned extents.
            foreach (OBB box in placedBoxes)
            {
                foreach (Point2D corner in box.GetCorners())
                {
                    Point2D local = ToBlockFrame(corner);
                    minX = Math.Min(minX, local.X);
                    minY = Math.Min(minY, local.Y);
                    maxX = Math.Max(maxX, local.X);
                    maxY = Math.Max(maxY, local.Y);
                }
            }

            // Midpoint of the union in block coordinates; for minX -3 and maxX 5 the X center is
            // 1.
            Point2D boundsCenter = new((minX + maxX) / 2.0, (minY + maxY) / 2.0);
            // Maps that midpoint back to paper so the block center is the union's center rather
            // than the owner's center.
            Point2D blockCenterPaper = origin + blockAxisX * boundsCenter.X + blockAxisY * boundsCenter.Y;
            // Each member offset is its box center relative to the union center, in block axes.
            EmzTagMember[] members = new EmzTagMember[placedMembers.Count];
            for (int i = 0; i < placedMembers.Count; i++)
            {
                Point2D local = ToBlockFrame(placedBoxes[i].Center);
                (double widthPaper, double heightPaper) = ReadingSize(placedBoxes[i], blockAxisX);
                // Width and height follow the block's reading direction, not the member box's own
                // axes.
                members[i] = BuildMember(
                    input,
                    placedMembers[i].Candidate,
                    new Point2D(local.X - boundsCenter.X, local.Y - boundsCenter.Y),
                    widthPaper,
                    heightPaper);
            }

            // Own the center and elbow (see EmzInitialTagPlacement): set only for the
            // standard-placed sites; EMZ-placed sites carry no initial placement.
            EmzPoint blockCenter = ToWire(blockCenterPaper);
            // The block keeps the owner's readable angle, so a standard placement is not rotated
            // by EMZ.
            double blockRotation = readable;
            // A leader counts as attached only when the standard engine also supplied its touch
            // point.
            bool leaderAttached = hasLeader && leaderTouch is not null;
            // Touch and elbow points are locked in paper coordinates only when the tag has a
            // leader; otherwise both stay null.
            EmzPoint? leaderEndOnTagLocked = hasLeader && leaderTouch is { } touch ? Paper(frame, touch) : null;
            EmzPoint? leaderElbowLocked = hasLeader && leaderElbow is { } elbow ? Paper(frame, elbow) : null;

            // Only standard-placed sites carry this initial placement; block sites pass null.
            EmzInitialTagPlacement initialPlacement = new(
                blockCenter, blockRotation, leaderAttached, leaderEndOnTagLocked, leaderElbowLocked);

            PhysicalTagCandidate[] candidates = placedMembers.Select(m => m.Candidate).ToArray();
            // Block size is the full union extent in block axes, not the owner's own size.
            EmzSite site = BuildSite(
                input,
                host,
                group,
                siteId,
                EmzSiteOrigin.StandardPresolved,
                candidates,
                members,
                ownerIndex,
                blockWidth: maxX - minX,
                blockHeight: maxY - minY,
                initialPlacement: initialPlacement);
            // The binding records the owner's candidate id, the same member the leader join
            // offsets are built from.
            return (site, new EmzSiteBinding(siteId, host.ElementId, EmzSiteOrigin.StandardPresolved, candidates, candidates[ownerIndex].Id));

            // Projects a paper point onto the block axes by dot products; with block X axis (0,
            // 1), Y axis (-1, 0) and p minus origin (2, 0) the result is (0, -2).
            Point2D ToBlockFrame(Point2D p)
            {
                Vector2D d = p - origin;
                return new Point2D(d.X * blockAxisX.X + d.Y * blockAxisX.Y, d.X * blockAxisY.X + d.Y * blockAxisY.Y);
            }
        }

        /// <summary>
        /// Treats a member box as aligned with the block when its X axis is within 45 degrees of
        /// the block X axis; then width and height are twice the extents in order, otherwise
        /// swapped. A box turned 90 degrees gives a cosine of 0 and swaps, while exactly 45 degrees
        /// does not swap.
        /// </summary>
        private static (double widthPaper, double heightPaper) ReadingSize(OBB box, Vector2D blockAxisX)
        {
            return Math.Abs(box.AxisX.X * blockAxisX.X + box.AxisX.Y * blockAxisX.Y) >= Math.Sqrt(0.5)
                ? (2 * box.ExtentX, 2 * box.ExtentY)
                : (2 * box.ExtentY, 2 * box.ExtentX);
        }

        /// <summary>
        /// Builds one EMZ-owned site per host from the candidates EMZ must place itself. Both
        /// origins resolve the same way — <see cref="EmzSiteOrigin.StandardPresolved"/> carries
        /// only the failures and arrows the standard engine left over (ids prefixed
        /// <see cref="StandardGroupSitePrefix"/>, suffixed <see cref="StandardUnplacedSuffix"/>).
        /// </summary>
        private static void BuildUnplacedSites(
            EmzSceneInput input,
            IEnumerable<PhysicalTagCandidate> candidates,
            IReadOnlyDictionary<ElementKey, ElementPlacementGeometry> hostGeometryById,
            EmzSiteOrigin origin,
            Func<ElementKey, string> siteIdForHost,
            Action<EmzSite, EmzSiteBinding> addSite,
            List<PhysicalTagCandidate> unmeasured,
            List<PhysicalTagCandidate> unsupported)
        {
            // GroupBy keeps hosts in the order they first appear, so site order follows candidate
            // order.
            foreach (IGrouping<ElementKey, PhysicalTagCandidate> byHost in candidates.GroupBy(c => c.ElementId))
            {
                // Host and group are resolved from the first candidate only; every candidate in
                // the group shares its element id, and a failure rejects the whole host.
                if (!TryResolveHost(byHost.First(), hostGeometryById, out ElementPlacementGeometry host, out EmzElementGroup group))
                {
                    unsupported.AddRange(byHost);
                    continue;
                }

                List<PlacementCandidate> measured = new();
                foreach (PhysicalTagCandidate candidate in byHost)
                {
                    // A tag needs a profile with positive width and height; the negated
                    // greater-than test also rejects NaN sizes.
                    if (!input.TagSizes.TryGetProfile(candidate.Id, out MeasuredTagProfile profile)
                        || !(profile.Size.WidthMm > 0.0) || !(profile.Size.HeightMm > 0.0))
                    {
                        unmeasured.Add(candidate);
                        continue;
                    }

                    // Conventions are resolved per host and content type, and the measured
                    // leader-attach offset is carried alongside the anchor offset.
                    measured.Add(new PlacementCandidate(
                        candidate,
                        host,
                        input.EmzConventions.Resolve(host, candidate.PlacementContentType),
                        profile.Size,
                        profile.RotationCorrectionRadians,
                        profile.TagCenterToAnchorOffset)
                        { MeasurementTagCenterToLeaderAttachOffset = profile.TagCenterToLeaderAttachOffset });
                }

                // A host whose candidates were all unmeasured gets no site; its candidates are
                // already reported.
                if (measured.Count == 0)
                {
                    continue;
                }

                (EmzSite site, EmzSiteBinding binding) = BuildBlockSite(input, host, group, siteIdForHost(host.ElementId), origin, measured);
                // Adding goes through the caller's AddSite, so duplicate ids are caught in the
                // same place as in the other passes.
                addSite(site, binding);
            }
        }

        /// <summary>
        /// Relative layout of a host's block — EMZ's own, for the tags EMZ places itself: one tag
        /// keeps its measured block, several share ONE secondary-group-style rigid layout.
        /// </summary>
        private static (EmzSite site, EmzSiteBinding binding) BuildBlockSite(
            EmzSceneInput input,
            ElementPlacementGeometry host,
            EmzElementGroup group,
            string siteId,
            EmzSiteOrigin origin,
            IReadOnlyList<PlacementCandidate> measured)
        {
            // Produces a block centered at its own origin, with member offsets in paper and no
            // initial placement.
            EmzDrawingFrame frame = input.Frame;

            double blockWidth;
            double blockHeight;
            EmzTagMember[] members;
            // One tag keeps its measured size converted to paper and sits at the block center.
            if (measured.Count == 1)
            {
                PlacementCandidate only = measured[0];
                blockWidth = frame.ToPaperLength(only.TagSize.WidthMm);
                blockHeight = frame.ToPaperLength(only.TagSize.HeightMm);
                members = new[] { BuildMember(input, only.Candidate, new Point2D(0.0, 0.0), blockWidth, blockHeight) };
            }
            else
            {
                // Several tags are laid out by the secondary rigid layout builder, all horizontal
                // with zero angles, readability flips skipped, and unit X and Y axes, so the
                // layout is in the block's own unrotated frame.
                SecondaryCandidateGroup secondaryGroup = new(host.ElementId, measured);
                SecondaryMemberOrientation[] orientations = measured.Select(c => new SecondaryMemberOrientation(
                    c.CandidateId,
                    TagOrientation.Horizontal,
                    0.0,
                    0.0,
                    skipViewReadabilityFlip: true,
                    TagReadableAngleMode.UndirectedLineReadableAxis)
                { LocalTagSize = c.TagSize }).ToArray();

                SecondaryRigidLayout layout = SecondaryRigidLayoutBuilder.Build(
                    secondaryGroup,
                    orientations,
                    input.IntraTagPaddingMm,
                    new Vector2D(1.0, 0.0),
                    new Vector2D(0.0, 1.0),
                    input.SecondaryGroupLayout);

                // Layout bounds are in millimetres; doubling the extents gives the full width and
                // height before conversion to paper.
                OBB groupBox = layout.RelativeGroupBounds.ExactBox;
                blockWidth = frame.ToPaperLength(2 * groupBox.ExtentX);
                blockHeight = frame.ToPaperLength(2 * groupBox.ExtentY);
                // Offsets are taken from the group box center, so the block is centered even when
                // the layout is not centered on zero.
                Point2D boundsCenter = groupBox.Center;
                // Members follow the layout's order, which can differ from the order of measured.
                members = layout.Members.Select(m =>
                {
                    Point2D center = m.RelativeFootprint.ExactBox.Center;
                    return BuildMember(
                        input,
                        m.Candidate.Candidate,
                        new Point2D(frame.ToPaperLength(center.X - boundsCenter.X), frame.ToPaperLength(center.Y - boundsCenter.Y)),
                        frame.ToPaperLength(m.Candidate.TagSize.WidthMm),
                        frame.ToPaperLength(m.Candidate.TagSize.HeightMm));
                }).ToArray();
            }

            // Owner choice uses the same nearest-to-center rule as standard groups, so a single
            // tag at offset zero is always the owner.
            int ownerIndex = SelectLeaderOwner(members);
            // Candidates are matched back to members by id so candidates[i] lines up with
            // members[i]; a member id absent from measured would make First throw.
            PhysicalTagCandidate[] candidates = members.Select(m => measured.First(c => c.CandidateId == m.CandidateId).Candidate).ToArray();
            return (
                BuildSite(input, host, group, siteId, origin, candidates, members, ownerIndex, blockWidth, blockHeight, initialPlacement: null),
                new EmzSiteBinding(
                    siteId,
                    host.ElementId,
                    origin,
                    candidates,
                    // A multi-tag self-placed site's shared leader leaves through the owner —
                    // exactly like a standard group, and via the same rule (SelectLeaderOwner).
                    candidates[ownerIndex].Id));
        }

        /// <summary>Picks the member nearest the block center as leader owner; the first wins ties.</summary>
        internal static int SelectLeaderOwner(IReadOnlyList<EmzTagMember> members)
        {
            // Index 0 is the default owner, so an empty list also yields 0.
            int ownerIndex = 0;
            double nearestDistance = double.PositiveInfinity;
            for (int i = 0; i < members.Count; i++)
            {
                EmzPoint offset = members[i].RelativeCenterOffset;
                // Squared distance is enough for comparing and avoids a square root.
                double distance = offset.X * offset.X + offset.Y * offset.Y;
                // A member must be closer by more than 1e-12 to take over, so offsets (1, 0) and
                // (-1, 0), both at distance 1, keep index 0.
                if (distance < nearestDistance - 1e-12)
                {
                    ownerIndex = i;
                    nearestDistance = distance;
                }
            }

            return ownerIndex;
        }

        private static EmzSite BuildSite(
            EmzSceneInput input,
            ElementPlacementGeometry host,
            EmzElementGroup group,
            string siteId,
            EmzSiteOrigin origin,
            IReadOnlyList<PhysicalTagCandidate> candidates,
            IReadOnlyList<EmzTagMember> members,
            int ownerIndex,
            double blockWidth,
            double blockHeight,
            EmzInitialTagPlacement? initialPlacement)
        {
            // The owner's native leader box and arrow-leg minimum come from the tag sizes keyed by
            // its candidate id.
            PhysicalTagCandidate owner = candidates[ownerIndex];
            Rect2D nativeBox = input.TagSizes.NativeLeaderBoxes[owner.Id];
            string? sourceHostId = null;
            string? sourceLinkName = null;
            // Only linked hosts get a source host id and link name; for a host in the main model
            // both stay null.
            if (host.ElementId.IsLinked)
            {
                // A missing link-name map or an absent entry leaves the link name null, and the
                // display id is formatted with that null.
                string? linkName = input.LinkNames is not null && input.LinkNames.TryGetValue(host.ElementId.LinkInstanceId, out string? n) ? n : null;
                sourceLinkName = linkName;
                sourceHostId = host.ElementId.FormatForDisplay(linkName);
            }

            // The primary region becomes the site's attach region; fallbacks are sent only when
            // there is at least one.
            EmzDualAttachRegions regions = EmzAttachRegionBuilder.BuildDual(host, input.Frame);
            // Arrow-leg minimums that are absent, zero or negative are sent as null rather than as
            // a zero length.
            double? minimumArrowLegsPaper = input.TagSizes.MinimumArrowLegsMm.TryGetValue(owner.Id, out double legsMm) && legsMm > 0.0
                ? input.Frame.ToPaperLength(legsMm)
                : null;

            // A site's distinct emission-reason identities, for the auto-apply report.
            string[] emissionReasons = candidates
                .SelectMany(c => c.EmissionReasons)
                .Where(reason => !string.IsNullOrWhiteSpace(reason))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            // A blank link name is sent as null, any other is trimmed.
            return new EmzSite(
                siteId,
                host.ElementId.ToStorageString(),
                group,
                ResolveCategoryLabel(input, host.ElementId, group),
                owner.HostFamilyName,
                owner.HostTypeName,
                origin,
                regions.Primary,
                blockWidth,
                blockHeight,
                members,
                ownerIndex,
                BuildLeaderJoinOffsets(members[ownerIndex], nativeBox, input.Frame),
                emissionReasons,
                initialPlacement,
                sourceHostId,
                regions.Fallbacks.Count > 0 ? regions.Fallbacks : null,
                minimumArrowLegsPaper,
                sourceLinkName is null || string.IsNullOrWhiteSpace(sourceLinkName) ? null : sourceLinkName.Trim());
        }

        /// <summary>The four cardinal native-box joins as offsets from the owner's tag-block center.</summary>
        private static EmzLeaderJoinOffsets BuildLeaderJoinOffsets(EmzTagMember owner, Rect2D nativeBox, EmzDrawingFrame frame)
        {
            // Each native-box coordinate is scaled to paper and added to the owner's offset from
            // the block center, so joins move with the owner inside the block.
            EmzPoint Offset(double x, double y) =>
                new(owner.RelativeCenterOffset.X + frame.ToPaperLength(x),
                    owner.RelativeCenterOffset.Y + frame.ToPaperLength(y));

            // Order is middle of the min-X edge, middle of the max-X edge, middle of the max-Y
            // edge, then middle of the min-Y edge.
            return new EmzLeaderJoinOffsets(
                Offset(nativeBox.MinX, nativeBox.Center.Y),
                Offset(nativeBox.MaxX, nativeBox.Center.Y),
                Offset(nativeBox.Center.X, nativeBox.MaxY),
                Offset(nativeBox.Center.X, nativeBox.MinY));
        }

        private static EmzTagMember BuildMember(
            EmzSceneInput input,
            PhysicalTagCandidate candidate,
            Point2D relativeCenterPaper,
            double widthPaper,
            double heightPaper)
        {
            // Line breaks are normalized before splitting: CRLF and then lone CR become LF, so
            // "A\r\nB\rC" gives A, B and C; missing or empty text gives no lines.
            string[] lines = input.TagSizes.TryGetText(candidate.Id, out string? text) && !string.IsNullOrEmpty(text)
                ? text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                : Array.Empty<string>();
            // Offsets and sizes are already in paper here; this only copies them into the wire
            // member.
            return new EmzTagMember(candidate.Id, candidate.TagBinding.TagFamilyName, candidate.TagBinding.TagFamilyTypeName, lines, ToWire(relativeCenterPaper), widthPaper, heightPaper);
        }

        /// <summary>Host Category display names supplied by the orchestrator; English fallback.</summary>
        private static string ResolveCategoryLabel(EmzSceneInput input, ElementKey hostId, EmzElementGroup group)
        {
            // A non-blank label from the input wins; blank or missing labels fall back to the
            // group name below.
            if (input.HostCategoryLabels is not null
                && input.HostCategoryLabels.TryGetValue(hostId, out string? label)
                && !string.IsNullOrWhiteSpace(label))
            {
                return label;
            }

            // Any group outside this list uses its enum name.
            return group switch
            {
                EmzElementGroup.Duct => "Duct",
                EmzElementGroup.DuctFitting => "Duct Fitting",
                EmzElementGroup.DuctAccessory => "Duct Accessory",
                EmzElementGroup.AirTerminal => "Air Terminal",
                EmzElementGroup.MechanicalEquipment => "Mechanical Equipment",
                EmzElementGroup.FlexDuct => "Flex Duct",
                EmzElementGroup.GenericModel => "Generic Model",
                _ => group.ToString(),
            };
        }

        private static EmzStaticObstacles BuildStaticObstacles(
            EmzSceneInput input,
            IReadOnlyList<ElementPlacementGeometry> taggedGeometries,
            IReadOnlyList<ElementPlacementGeometry> collisionGeometries)
        {
            // Builds model polygons, per-trade line segments and pre-existing tag obstacles, all
            // in paper coordinates.
            EmzDrawingFrame frame = input.Frame;
            List<EmzObstaclePolygon> polygons = new();
            Dictionary<EmzTrade, List<EmzObstacleSegment>> segmentsByTrade = new();
            // Creates each trade's list on first use, so only trades that actually have segments
            // appear in the result.
            List<EmzObstacleSegment> SegmentsFor(EmzTrade trade)
            {
                if (!segmentsByTrade.TryGetValue(trade, out List<EmzObstacleSegment>? list))
                {
                    segmentsByTrade[trade] = list = new List<EmzObstacleSegment>();
                }

                return list;
            }

            // Shared by both geometry lists; the flag only marks whether the element is a tagged
            // host.
            void Add(ElementPlacementGeometry geometry, bool isSelectedHost)
            {
                // Non-blocking elements contribute neither polygons nor segments.
                if (geometry.IsNonBlocking)
                {
                    return;
                }

                // The category label is the wire group name, or Other when the group has no wire
                // group.
                EmzElementGroup? wireGroup = ToWireGroup(geometry.ElementGroup);
                string category = wireGroup?.ToString() ?? "Other";
                // Plan-view trade: stamped from the host's real categories, with the
                // placement grouping as the fallback. A generic model or an unmapped
                // group falls back to Other.
                EmzTrade trade = input.TradeByElement is not null && input.TradeByElement.TryGetValue(geometry.ElementId, out EmzTrade resolved)
                    ? resolved
                    : wireGroup is null || wireGroup.Value == EmzElementGroup.GenericModel
                        ? EmzTrade.Other
                        : EmzTrade.Structure;

                // 1) Footprint polygons; 2) footprint boxes; 3) oriented box; 4) AABB.
                foreach (IReadOnlyList<Point2D> ring in OutlineRings(geometry))
                {
                    // Rings with fewer than three points cannot enclose an area and are dropped.
                    if (ring.Count >= 3)
                    {
                        polygons.Add(new EmzObstaclePolygon(
                            geometry.ElementId.ToStorageString(),
                            category,
                            trade,
                            isSelectedHost,
                            ring.Select(p => Paper(frame, p)).ToArray()));
                    }
                }

                // Visibility analysis owns the silhouette/internal classification. Visible
                // internal lines (for example a repeated snow flake pattern) may intersect a
                // tag, but they do not cast an opaque shadow and are not blocking segments.
                IReadOnlyList<ElementCollisionLine>? geometryLines = geometry.VisibleLines;
                // Segments come only from visible lines, so an element with none adds polygons but
                // no segments.
                if (geometryLines is not null && geometryLines.Count > 0)
                {
                    List<EmzObstacleSegment> segments = SegmentsFor(trade);
                    foreach (ElementCollisionLine line in geometryLines)
                    {
                        // Each line's thickness becomes a paper half-thickness in Segment.
                        segments.Add(Segment(frame, line.Geometry.Start, line.Geometry.End, line.Geometry.ThicknessMm));
                    }
                }
            }

            // Tagged hosts are added before collision geometry, which fixes the order of the
            // polygons.
            foreach (ElementPlacementGeometry geometry in taggedGeometries)
            {
                // Tagged hosts are obstacles too, flagged as selected hosts.
                Add(geometry, isSelectedHost: true);
            }

            foreach (ElementPlacementGeometry geometry in collisionGeometries)
            {
                Add(geometry, isSelectedHost: false);
            }

            EmzPoint ToPaper(Point2D p) => Paper(frame, p);
            // Pre-existing tags keep their footprint corners and every leader segment, each
            // converted to paper.
            EmzPreExistingTagObstacle[] tags = input.PreExistingTags.Select(tag => new EmzPreExistingTagObstacle(
                tag.TagElementId.ToStorageString(),
                tag.Footprint.Corners.Select(ToPaper).ToArray(),
                tag.LeaderSegments.Select(s =>
                {
                    Point2D a = frame.ToPaper(s.Start), b = frame.ToPaper(s.End);
                    return new EmzLeaderSegment(a.X, a.Y, b.X, b.Y);
                }).ToArray())).ToArray();

            // Sorting by trade makes the group order independent of the order in which elements
            // were added.
            EmzSegmentGroup[] groups = segmentsByTrade
                .OrderBy(kv => kv.Key)
                .Select(kv => new EmzSegmentGroup(kv.Key, kv.Value))
                .ToArray();
            return new EmzStaticObstacles(polygons, groups, tags);
        }

        /// <summary>
        /// Resolves the drawing blockers the renderer consumes. Every element row of the view
        /// drawing whose element EMZ already reasons about (a tagged or collision geometry, a
        /// non-blocking element or a pre-existing tag) drops its tag-blocking bit; all other rows
        /// keep theirs.
        /// </summary>
        internal static EmzViewDrawingInfo? ResolveDrawingBlockers(
            EmzSceneInput input,
            IReadOnlyList<ElementPlacementGeometry> taggedGeometries,
            IReadOnlyList<ElementPlacementGeometry> collisionGeometries)
        {
            // Without a view drawing there is nothing to adjust, and null passes through.
            EmzViewDrawingInfo? drawing = input.ViewDrawing;
            if (drawing is null)
            {
                return null;
            }

            // Ids EMZ reasons about. A drawing row only loses its tag-blocking bit when its
            // element is in this set.
            HashSet<ElementKey> knownElements = new();
            // Tagged and collision elements are collected first, then non-blocking ids and
            // pre-existing tag ids, all into one set.
            foreach (ElementPlacementGeometry geometry in taggedGeometries.Concat(collisionGeometries))
            {
                knownElements.Add(geometry.ElementId);
            }

            foreach (ElementKey id in input.Model.ViewContext.NonBlockingElementIds ?? Array.Empty<ElementKey>())
            {
                knownElements.Add(id);
            }

            foreach (PreExistingTagObstacle tag in input.PreExistingTags)
            {
                knownElements.Add(tag.TagElementId);
            }

            // Rows are a flat array with a fixed stride; within a row, slot 0 is the element id,
            // slot 1 the link id and slot 6 the flags, where bit value 2 is the tag-blocking bit.
            int width = drawing.ElementRowWidth;
            // ToArray copies the rows, so the input drawing keeps its original flags.
            long[] rows = drawing.ElementRows.ToArray();
            // Stops before any partial row at the end; with width 8 and 20 values only rows
            // starting at 0 and 8 are read.
            for (int start = 0; start + width <= rows.Length; start += width)
            {
                long flags = rows[start + 6];
                // Rows without the blocking bit need no change.
                if ((flags & 2L) == 0)
                {
                    continue;
                }

                long linkId = rows[start + 1];
                // A link id of zero or below is read as 0 when forming the key.
                ElementKey rowKey = new(rows[start], linkId > 0 ? linkId : 0);
                if (knownElements.Contains(rowKey))
                {
                    // Clears only the blocking bit and leaves the other flag bits as they were.
                    rows[start + 6] = flags & ~2L;
                }
            }

            // Returns a copy of the record with the adjusted rows.
            return drawing with { ElementRows = rows };
        }

        private static IEnumerable<IReadOnlyList<Point2D>> OutlineRings(ElementPlacementGeometry geometry)
        {
            // The first available source wins: footprint polygons, then footprint boxes, then the
            // oriented box, then the axis-aligned bounding box.
            if (geometry.FootprintPolygons is { Count: > 0 } polygons)
            {
                return polygons.Select(p => (IReadOnlyList<Point2D>)p);
            }
            if (geometry.FootprintOBBs is { Count: > 0 } obbs)
            {
                return obbs.Select(b => (IReadOnlyList<Point2D>)b.GetCorners());
            }
            if (geometry.OrientedBox is OBB box)
            {
                return new[] { (IReadOnlyList<Point2D>)box.GetCorners() };
            }

            // The last fallback yields four corners running min-min, max-min, max-max, min-max.
            Rect2D r = geometry.BoundingBox;
            Point2D[] aabb = { new(r.MinX, r.MinY), new(r.MaxX, r.MinY), new(r.MaxX, r.MaxY), new(r.MinX, r.MaxY) };
            return new[] { (IReadOnlyList<Point2D>)aabb };
        }

        private static EmzObstacleSegment Segment(EmzDrawingFrame frame, Point2D start, Point2D end, double thicknessMm)
        {
            Point2D paperStart = frame.ToPaper(start);
            Point2D paperEnd = frame.ToPaper(end);
            // Negative thickness is clamped to zero, and the converted thickness is halved, so a 2
            // mm line stores half its paper width.
            return new EmzObstacleSegment(paperStart.X, paperStart.Y, paperEnd.X, paperEnd.Y, frame.ToPaperLength(Math.Max(0, thicknessMm)) / 2.0);
        }

        private static EmzRect ComputeBounds(
            EmzStaticObstacles obstacles,
            IReadOnlyList<IReadOnlyList<EmzPoint>> cropLoops,
            IReadOnlyList<EmzSite> sites)
        {
            // Starts at infinities so the first point added sets all four values.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;

            void Add(double x, double y)
            {
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }

            foreach (EmzObstaclePolygon polygon in obstacles.ModelPolygons)
            {
                foreach (EmzPoint p in polygon.Points)
                {
                    Add(p.X, p.Y);
                }
            }

            foreach (EmzObstacleSegment segment in obstacles.ModelSegments.SelectMany(g => g.Segments))
            {
                // Segments are widened by their half thickness on every side, so a thick line's
                // edge stays inside the bounds.
                Add(Math.Min(segment.X0, segment.X1) - segment.HalfThicknessMm,
                    Math.Min(segment.Y0, segment.Y1) - segment.HalfThicknessMm);
                Add(Math.Max(segment.X0, segment.X1) + segment.HalfThicknessMm,
                    Math.Max(segment.Y0, segment.Y1) + segment.HalfThicknessMm);
            }

            foreach (EmzPreExistingTagObstacle tag in obstacles.PreExistingTags)
            {
                foreach (EmzPoint p in tag.Corners)
                {
                    Add(p.X, p.Y);
                }

                foreach (EmzLeaderSegment s in tag.LeaderSegments)
                {
                    Add(s.X0, s.Y0);
                    Add(s.X1, s.Y1);
                }
            }

            foreach (IReadOnlyList<EmzPoint> loop in cropLoops)
            {
                foreach (EmzPoint p in loop)
                {
                    Add(p.X, p.Y);
                }
            }

            // Only each site's primary attach region counts; tag blocks and fallback regions are
            // not added.
            foreach (EmzSite site in sites)
            {
                EmzAttachRegion region = site.AttachRegion;
                switch (region)
                {
                    case EmzSegmentAttachRegion segment:
                        Add(segment.Start.X, segment.Start.Y);
                        Add(segment.End.X, segment.End.Y);
                        break;
                    case EmzPolygonAttachRegion polygon:
                        foreach (EmzPoint p in polygon.Points)
                        {
                            Add(p.X, p.Y);
                        }
                        break;
                    case EmzPointAttachRegion point:
                        Add(point.Point.X, point.Point.Y);
                        break;
                }
            }

            // If nothing was added the bounds stay infinite, and an all-zero rectangle is returned
            // instead.
            return double.IsInfinity(minX)
                ? new EmzRect(0.0, 0.0, 0.0, 0.0)
                : new EmzRect(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Converts a placement box into the paper frame through the attach-region builder's
        /// conversion.
        /// </summary>
        private static OBB PaperBox(EmzDrawingFrame frame, OBB placementBox)
            => EmzAttachRegionBuilder.ToPaper(placementBox, frame);

        /// <summary>
        /// Paper conversion followed by the wire point type.
        /// </summary>
        private static EmzPoint Paper(EmzDrawingFrame frame, Point2D placementPoint)
            => ToWire(frame.ToPaper(placementPoint));

        /// <summary>
        /// Copies the coordinates into the wire point type without any scaling.
        /// </summary>
        private static EmzPoint ToWire(Point2D point) => new(point.X, point.Y);

        /// <summary>
        /// Ordinal linear search returning the first match, or -1 when the id is absent.
        /// </summary>
        private static int IndexOf(IReadOnlyList<string> ids, string id)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                if (string.Equals(ids[i], id, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
