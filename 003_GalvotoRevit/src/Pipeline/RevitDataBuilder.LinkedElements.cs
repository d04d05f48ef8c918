/*
 * Reads the user's selected elements from each linked model, turns them into tagging records or
 * collision obstacles in the link's own coordinates, then copies every record into host
 * coordinates keyed by its link instance. ReadLinkedElements handles one link at a time in
 * ascending instance id. It resolves the link's document and views, checks every selected element,
 * collects insulation and lining inside a padded query box, and extracts tags or obstacles per
 * element. It then adds plan lines and duct topology bridges, and appends the converted results to
 * the shared tagging, bridge and collision accumulators. The ToLinked helpers do that conversion
 * by copying each record with `with` and rewriting its id and geometry through the link's total
 * transform.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline
{
	public sealed partial class RevitDataBuilder : IRevitDataBuilder
	{
		/// <summary>
		/// Appends to the caller's tagging, bridges and collisions lists and returns the host-space
		/// bounding box of every selected linked element plus the largest insulation diameter seen.
		/// Results from links handled before a throw stay in those shared lists.
		/// </summary>
		private (IReadOnlyList<BoundingBoxXYZ>, double) ReadLinkedElements(
			Document host,
			Autodesk.Revit.DB.View hostView,
			ElementSelection selection,
			IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> mapping,
			TaggingDataAccumulator tagging,
			TopologyBridgeAccumulator bridges,
			List<RawCollisionElement> collisions)
		{
			var boundingBoxes = new List<BoundingBoxXYZ>();
			// Stays zero when no link yields insulation with a positive diameter.
			double markSize = 0d;
			// Ordering by instance id makes the output order independent of the dictionary's
			// enumeration order.
			foreach ((long linkInstanceId, IReadOnlyList<ElementKey> linkedKeys) in selection.LinkedByInstance.OrderBy(static pair => pair.Key))
			{
				ElementId linkInstanceElementId = linkInstanceId.CreateElementId();
				// When no view is recorded for this instance, the out value is default and
				// ResolveLinkedPlan is told so through hasLinkedView.
				bool hasLinkedView = selection.LinkedViewIdsByInstance.TryGetValue(linkInstanceId, out ElementId linkedViewIdForThisInstance);

				(Document linkedDocument, Autodesk.Revit.DB.View planView, Autodesk.Revit.DB.View readView, Func<FilteredElementCollector> linkedCollectorFactory) = ResolveLinkedPlan(
					host,
					hostView,
					linkInstanceElementId,
					hasLinkedView,
					linkedViewIdForThisInstance);

				var linkInstance = (RevitLinkInstance)host.GetElement(linkInstanceElementId);
				// The total transform maps the link's coordinates into the host's. Every ToLinked
				// conversion below uses it.
				Transform toHost = linkInstance.GetTotalTransform();
				// Caches are created fresh for each link because element ids are only unique
				// within one document, so the same id can name a different element in another
				// link.
				var readCaches = new RevitExtractionReadCaches();
				var familyTypeNameCache = new SuccessfulReadCache<long, (string FamilyName, string TypeName)>();
				var linkedTagElements = new List<(ElementKey Key, Element Element, ElementGroup Group)>();
				// Remains null only when this link has no selected keys, which leaves the bolt
				// filter below null too.
				BoundingBoxXYZ? linkedQueryBounds = null;
				foreach (ElementKey key in linkedKeys)
				{
					ElementId linkedElementId = key.ElementId.CreateElementId();
					Element linkedElement = linkedDocument.GetElement(linkedElementId);
					// Every element is checked before any extraction for this link starts, so one
					// stale element stops the whole run instead of yielding a partial batch.
					if (linkedElement is null
						// A duct must still lie on a straight location line.
						|| (linkedElement is Duct linkedDuct
							&& (linkedDuct.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line))
						|| GetElementBoundingBox(linkedElement, planView) is not { } localBoundingBox
						|| ElementGroupResolver.GetGroup(linkedElement) is not { } group)
					{
						// The link can change between selection and this read. Continuing with
						// a partial batch would silently work over an unknown subset of the
						// user's selection.
						throw new InvalidOperationException(
							"A linked element changed before Auto Tag could read it.");
					}


					linkedTagElements.Add((key, linkedElement, group));
					// The box's own transform is combined with toHost so host bounds reflect both
					// the element's placement in the link and the link's placement in the host.
					boundingBoxes.Add(TransformBounds(localBoundingBox.Min, localBoundingBox.Max, toHost.Multiply(localBoundingBox.Transform)));
					// The query bounds stay in the link's own coordinates.
					linkedQueryBounds = ExpandBounds(
						linkedQueryBounds,
						TransformBounds(localBoundingBox.Min, localBoundingBox.Max, localBoundingBox.Transform));
				}

				// One outline query around all selected elements of this link, grown by two feet.
				BoundingBoxIntersectsFilter? boltBoundsFilter = linkedQueryBounds is null
					? null
					: new BoundingBoxIntersectsFilter(new Outline(
						linkedQueryBounds.Min - new XYZ(2d, 2d, 2d),
						linkedQueryBounds.Max + new XYZ(2d, 2d, 2d)));
				(var linkedInsulation, var linkedLining) = CollectLinkedInsulationAndLiningIfNeeded(linkedDocument, readView, linkedTagElements.Select(static item => item.Element), linkedCollectorFactory, boltBoundsFilter, true);
				// Keeps the running maximum across all links. For example, diameters 0.5 and 0.75
				// leave markSize at 0.75.
				foreach ((double linkedDiameterFt, string? linkedMark) in linkedInsulation.Values)
					if (linkedDiameterFt > markSize) markSize = linkedDiameterFt;

                // The fabrication name context is built only when at least one selected linked
                // element is a fabrication part. Otherwise null is passed to the name resolvers.
                bool hasLinkedFabricationElement = linkedTagElements.Any(static item => item.Element is FabricationPart);
				FabricationIdentityNameContext? linkedFabricationNameContext = hasLinkedFabricationElement
					? FabricationIdentityNameContext.ForScope(linkedDocument, linkedTagElements.Select(static item => item.Element))
					: null;
				// A separate accumulator keeps this link's records in link coordinates until they
				// are converted and appended at the end. It also lets the count check below see
				// only this link's additions.
				var linkedTaggingData = new TaggingDataAccumulator();
				var linkedElementsForPipeTags = new List<(Element Element, ElementGroup Group, string InstanceName)>();
				foreach ((ElementKey key, Element element, ElementGroup inventoryGroup) in linkedTagElements)
				{
					(string linkedFamilyName, string linkedTypeName) = NameResolver.GetFamilyAndTypeName(element, linkedDocument, linkedFabricationNameContext, familyTypeNameCache);
					// The group used for tagging may differ from the inventory group, which is
					// still what the collision paths receive.
					ElementGroup effectiveLinkedGroup = ResolveSelectedTaggingGroup(inventoryGroup, element, linkedFamilyName, linkedTypeName, mapping);
					string linkedResolvedInstanceName = NameResolver.ResolveResolvedInstanceName(effectiveLinkedGroup, linkedFamilyName, linkedTypeName, element, mapping);
					string? linkedMappedInstanceName = NameResolver.ResolveMappedInstanceName(effectiveLinkedGroup, linkedFamilyName, linkedTypeName, mapping);
					if (!string.IsNullOrWhiteSpace(linkedMappedInstanceName))
					{
						// Comparing the total count before and after extraction tells whether this
						// element produced a tag. For example, 4 before and 5 after means it did.
						int previousLinkedTagCount = linkedTaggingData.TotalCount;
						ExtractForTagging(linkedTaggingData, element, effectiveLinkedGroup, linkedMappedInstanceName, linkedFamilyName, linkedTypeName, linkedDocument, readView, hostView.Scale, linkedInsulation, linkedLining, readCaches, false);
						bool linkedTagExtracted = linkedTaggingData.TotalCount > previousLinkedTagCount;
						// Only elements that produced a tag get drawn plan lines attached later.
						if (linkedTagExtracted) linkedElementsForPipeTags.Add((element, effectiveLinkedGroup, linkedMappedInstanceName));
						
						// A non-straight fabrication part that yielded no tag still counts
						// as an obstacle.
						if (element is FabricationPart fabricatedLinkedPipeCollisionElement
							&& !linkedTagExtracted
							&& !fabricatedLinkedPipeCollisionElement.IsAStraight())
						{
							// Collision records are also built in link coordinates and moved to
							// the host with the element's key and link transform.
							RawCollisionElement? linkedCollision = ExtractForCollision(element, inventoryGroup, linkedMappedInstanceName, readView, linkedInsulation, readCaches, hostView.Scale);
							if (linkedCollision is not null)
								collisions.Add(ToLinkedCollisionElement(linkedCollision, key, toHost));
						}
						// A mapped element never reaches the ambient or obstacle paths below, even
						// when it produced no tag.
						continue;
					}

					// Without a mapped name, mechanical equipment and generic models are
					// still tagged under their resolved instance name.
					bool isAmbientNamedLinkedGroup = inventoryGroup is
						ElementGroup.MechanicalEquipment or ElementGroup.GenericModel;
					// These elements are tagged but not added to the plan-line list, so
					// AttachDrawnPlanLines skips them.
					if (isAmbientNamedLinkedGroup)
					{
						ExtractForTagging(linkedTaggingData, element, effectiveLinkedGroup, linkedResolvedInstanceName, linkedFamilyName, linkedTypeName, linkedDocument, readView, hostView.Scale, linkedInsulation, linkedLining, readCaches, true);
						continue;
					}

					// Everything else only counts as an obstacle.
					RawCollisionElement? linkedCollisionElement = ExtractForCollision(element, inventoryGroup, linkedResolvedInstanceName, readView, linkedInsulation, readCaches, hostView.Scale);
					if (linkedCollisionElement is not null)
					{
						collisions.Add(ToLinkedCollisionElement(linkedCollisionElement, key, toHost));
					}
				}

				// Plan lines are attached only when the resolved plan view is a ViewPlan and at
				// least one mapped element was tagged.
				if (planView is ViewPlan linkedAnchorPlanView && linkedElementsForPipeTags.Count > 0)
                    AttachDrawnPlanLines(
                        linkedDocument,
                        linkedAnchorPlanView,
                        linkedElementsForPipeTags,
                        hostView.Scale,
                        linkedTaggingData,
                        false);

				// Bridges are computed from this link's tagging data while it is still in link
				// coordinates. They are converted with the same transform afterwards.
				var linkedTopologyBridges = new TopologyBridgeAccumulator();
                // An empty element array is passed here, so no extra elements beyond this link's
                // tagging data are supplied.
                PopulateConnectedDuctTopologyBridges(
                    linkedTaggingData,
                    linkedTopologyBridges,
                    Array.Empty<Element>(),
                    mapping,
                    linkedDocument,
                    readView,
                    hostView.Scale,
                    linkedFabricationNameContext,
                    familyTypeNameCache,
					readCaches);
				// Linked results are moved into host coordinates and keyed by their link instance.
				tagging.DuctSegments.AddRange(linkedTaggingData.DuctSegments.Select(item => ToLinkedDuctSegment(item, linkInstanceId, toHost)));
				tagging.AirTerminals.AddRange(linkedTaggingData.AirTerminals.Select(item => ToLinkedAirTerminal(item, linkInstanceId, toHost)));
				tagging.MechanicalEquipment.AddRange(linkedTaggingData.MechanicalEquipment.Select(item => ToLinkedMechanicalEquipment(item, linkInstanceId, toHost)));
				tagging.GenericModels.AddRange(linkedTaggingData.GenericModels.Select(item => ToLinkedGenericModel(item, linkInstanceId, toHost)));
				tagging.DuctFittings.AddRange(linkedTaggingData.DuctFittings.Select(item => ToLinkedDuctFitting(item, linkInstanceId, toHost)));
				tagging.DuctAccessories.AddRange(linkedTaggingData.DuctAccessories.Select(item => ToLinkedDuctAccessory(item, linkInstanceId, toHost)));
				tagging.PipeSegments.AddRange(linkedTaggingData.PipeSegments.Select(item => ToLinkedPipeSegment(item, linkInstanceId, toHost)));
				tagging.PipeFittings.AddRange(linkedTaggingData.PipeFittings.Select(item => ToLinkedPipeFitting(item, linkInstanceId, toHost)));
				tagging.PipeAccessories.AddRange(linkedTaggingData.PipeAccessories.Select(item => ToLinkedPipeAccessory(item, linkInstanceId, toHost)));
				tagging.FlexDucts.AddRange(linkedTaggingData.FlexDucts.Select(item => ToLinkedFlexDuct(item, linkInstanceId, toHost)));
				// Only duct fitting and duct accessory bridges are copied to the shared bridges
				// accumulator.
				bridges.DuctFittings.AddRange(linkedTopologyBridges.DuctFittings.Select(item => ToLinkedDuctFitting(item, linkInstanceId, toHost)));
				bridges.DuctAccessories.AddRange(linkedTopologyBridges.DuctAccessories.Select(item => ToLinkedDuctAccessory(item, linkInstanceId, toHost)));
			}

			// An empty selection returns an empty list and a zero mark size.
			return (boundingBoxes, markSize);
		}

		/// <summary>
		/// Rekeys a linked duct segment with ElementKey.Linked so the same element id in two links,
		/// or in the host, stays distinct. It also moves its points, elevations, bounds, plan lines
		/// and connectors into host coordinates.
		/// </summary>
		private static RawDuctSegment ToLinkedDuctSegment(
			RawDuctSegment raw,
			long linkInstanceId,
			Transform toHost)
		{
			RawPoint Point(RawPoint p) => ToLinkedHostPoint(toHost, p);
			// An elevation is moved by transforming the point (0, 0, z) and keeping its Z. For
			// example, a link raised 10 ft turns bottom 2 and top 4 into 12 and 14.
			double Elevation(double z) => Point(new RawPoint(0, 0, z)).Z;
			double firstElevation = Elevation(raw.BottomElevation);
			// Min and max reassign bottom and top because a transform that flips Z would otherwise
			// swap them. For example, 2 and 4 becoming -2 and -4 gives bottom -4 and top -2.
			double secondElevation = Elevation(raw.TopElevation);
			return raw with
			{
				ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
				StartPoint = Point(raw.StartPoint),
				EndPoint = Point(raw.EndPoint),
				// Elevations move into host coordinates together with the points.
				CenterElevation = Elevation(raw.CenterElevation),
				BottomElevation = Math.Min(firstElevation, secondElevation),
				TopElevation = Math.Max(firstElevation, secondElevation),
				BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
				PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
                Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost)
			};
		}
		/// <summary>
		/// Rekeys a flex duct and moves its endpoints, every centerline point, bounds, plan lines
		/// and connectors into host coordinates.
		/// </summary>
		private static RawFlexDuct ToLinkedFlexDuct(RawFlexDuct raw, long linkInstanceId, Transform toHost) => raw with
		{
			ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
			StartPoint = ToLinkedHostPoint(toHost, raw.StartPoint),
			EndPoint = ToLinkedHostPoint(toHost, raw.EndPoint),
			BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
			// Flex centerline points are moved into host coordinates like the endpoints.
			PathPoints = raw.PathPoints.Select(p => ToLinkedHostPoint(toHost, p)).ToArray(),
			PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
			Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost)
		};
		/// <summary>
		/// Rekeys a duct fitting and moves its origin, bounds, plan outline, plan lines and
		/// connectors into host coordinates.
		/// </summary>
		private static RawDuctFitting ToLinkedDuctFitting(RawDuctFitting raw, long linkInstanceId, Transform toHost) => raw with
		{
			ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
			Origin = ToLinkedHostPoint(toHost, raw.Origin),
			BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
			PlanOutline = ToLinkedPolygon(raw.PlanOutline, toHost),
			PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
			Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost)
		};
		/// <summary>
		/// Rekeys a duct accessory and moves its geometry into host coordinates. Unlike a fitting,
		/// it also carries path points, which are converted as a polyline.
		/// </summary>
		private static RawDuctAccessory ToLinkedDuctAccessory(RawDuctAccessory raw, long linkInstanceId, Transform toHost) => raw with
		{
			ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
			Origin = ToLinkedHostPoint(toHost, raw.Origin),
			BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
			PathPoints = ToLinkedPolyline(raw.PathPoints, toHost),
			PlanOutline = ToLinkedPolygon(raw.PlanOutline, toHost),
			PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
			Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost)
		};
		/// <summary>
		/// Rekeys an air terminal and moves its geometry into host coordinates, including its
		/// classification outline and symbolic graphics.
		/// </summary>
		private static RawAirTerminal ToLinkedAirTerminal(RawAirTerminal raw, long linkInstanceId, Transform toHost)
		{
			RawAirTerminal local = raw with
			{
				ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
				Origin = ToLinkedHostPoint(toHost, raw.Origin),
				BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
				PlanOutline = ToLinkedPolygon(raw.PlanOutline, toHost),
				PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
				Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost),
				ClassificationOutline = ToLinkedPolygon(raw.ClassificationOutline, toHost),
				SymbolicGraphics = ToLinkedSymbolicGraphics(raw.SymbolicGraphics, toHost)
			};
			// The orientation axis is converted as a direction rather than a point; a missing axis
			// stays null.
			local.OrientationAxis = raw.OrientationAxis is null ? null : ToLinkedHostDirection(toHost, raw.OrientationAxis);
			return local;
		}
		/// <summary>
		/// Converts mechanical equipment the same way as an air terminal, but with no
		/// classification outline.
		/// </summary>
		private static RawMechanicalEquipment ToLinkedMechanicalEquipment(RawMechanicalEquipment raw, long linkInstanceId, Transform toHost)
		{
			RawMechanicalEquipment local = raw with
			{
				ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
				Origin = ToLinkedHostPoint(toHost, raw.Origin),
				BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
				PlanOutline = ToLinkedPolygon(raw.PlanOutline, toHost),
				PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
				Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost),
				SymbolicGraphics = ToLinkedSymbolicGraphics(raw.SymbolicGraphics, toHost)
			};
			// The orientation axis is converted as a direction; null stays null.
			local.OrientationAxis = raw.OrientationAxis is null ? null : ToLinkedHostDirection(toHost, raw.OrientationAxis);
			return local;
		}

		/// <summary>
		/// Converts a generic model with the same fields as mechanical equipment.
		/// </summary>
		private static RawGenericModel ToLinkedGenericModel(RawGenericModel raw, long linkInstanceId, Transform toHost)
		{
			RawGenericModel local = raw with
			{
				ElementId = ElementKey.Linked(linkInstanceId, raw.ElementId.ElementId),
				Origin = ToLinkedHostPoint(toHost, raw.Origin),
				BoundingBox = ToLinkedHostBounds(raw.BoundingBox, toHost),
				PlanOutline = ToLinkedPolygon(raw.PlanOutline, toHost),
				PlanLines = ToLinkedHostLines(raw.PlanLines, toHost),
				Connectors = ToLinkedConnectors(raw.Connectors, linkInstanceId, toHost),
				SymbolicGraphics = ToLinkedSymbolicGraphics(raw.SymbolicGraphics, toHost)
			};
			// The orientation axis is converted as a direction; null stays null.
			local.OrientationAxis = raw.OrientationAxis is null ? null : ToLinkedHostDirection(toHost, raw.OrientationAxis);
			return local;
		}
	}
}
