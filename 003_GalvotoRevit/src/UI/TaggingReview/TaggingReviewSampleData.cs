/*
 * Builds one fixed TaggingReviewModel from hard-coded values and takes no document or view as
 * input. It creates a summary and six breakdown rows, then appends four review entries to a single
 * list. These go to the model constructor with a 43.7-second duration. The fourth entry is copied
 * from the third, so the order of the adds matters.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Review;

namespace Galvoto.Revit.UI.TaggingReview;

internal static class TaggingReviewSampleData
{
	public static TaggingReviewModel Create()
	{
		// Each summary value equals the sum of the matching breakdown column below. For example,
		// 8+16+4+13+8+9 = 58 and 0+2+0+2+0+0 = 4, so editing a row without updating the summary
		// makes them disagree.
		TaggingReviewSummary summary = new TaggingReviewSummary(58, 52, 114, 4);
		List<TaggingReviewBreakdownRow> breakdownRows = new List<TaggingReviewBreakdownRow>
		{
			new TaggingReviewBreakdownRow(ElementGroup.Duct, 8, 8, 8, 0),
			new TaggingReviewBreakdownRow(ElementGroup.FabricationDuct, 16, 12, 64, 2),
			new TaggingReviewBreakdownRow(ElementGroup.AirTerminal, 4, 2, 2, 0),
			new TaggingReviewBreakdownRow(ElementGroup.Pipe, 13, 13, 16, 2),
			new TaggingReviewBreakdownRow(ElementGroup.PipeFitting, 8, 8, 16, 0),
			new TaggingReviewBreakdownRow(ElementGroup.MechanicalEquipment, 9, 9, 8, 0)
		};
		List<TaggingReviewEntry> reviewEntries = new List<TaggingReviewEntry>();
		// sizeEntries, systemEntries, lengthEntries and copiedEntries all refer to this same list.
		// Each Add appends to reviewEntries in turn: size at index 0, system at 1, length at 2 and
		// the copy at 3.
		List<TaggingReviewEntry> sizeEntries = reviewEntries;
		// The entry id is the candidate id plus a colon suffix, and both begin with the number
		// passed to ElementKey.Host. Keep the three in step when editing.
		string reviewEntryId = "2323772_size:no-space";
		TaggingReviewEntryType entryType = TaggingReviewEntryType.ParameterPlacement;
		TaggingReviewStatus status = TaggingReviewStatus.Skipped;
		string candidateId = "2323772_size";
		PhysicalBindingId physicalId = new PhysicalBindingId("duct-size");
		ElementGroup elementGroup = ElementGroup.FabricationDuct;
		ElementKey hostElementId = ElementKey.Host(2323772L);
		IReadOnlySet<ContentType> sizeRequested = ReadOnlySetHelper.Create(new HashSet<ContentType> { ContentType.Size });
		IReadOnlySet<ContentType> sizeAllowed = ReadOnlySetHelper.Create(new HashSet<ContentType> { ContentType.Size });
		// The message argument and FindingKind come from the same TaggingReviewReasons member, so
		// the entry's text and kind describe one finding.
		sizeEntries.Add(new TaggingReviewEntry(reviewEntryId, entryType, status, candidateId, physicalId, elementGroup, hostElementId, sizeRequested, sizeAllowed, ContentType.Size, "Galvoto_Duct_Rectangular_Size_Tag", "Size", null, TaggingReviewReasons.NoFreeSpace.Message, new TaggingReviewNavigationTarget(ElementKey.Host(2323772L), null))
		{
			FindingKind = TaggingReviewReasons.NoFreeSpace.Kind
		});
		List<TaggingReviewEntry> systemEntries = reviewEntries;
		string reviewEntryId2 = "3041184_system:no-space";
		TaggingReviewEntryType entryType2 = TaggingReviewEntryType.TagPlacement;
		TaggingReviewStatus status2 = TaggingReviewStatus.Skipped;
		string candidateId2 = "3041184_system";
		PhysicalBindingId physicalId2 = new PhysicalBindingId("duct-system");
		ElementGroup elementGroup2 = ElementGroup.FabricationDuct;
		ElementKey hostElementId2 = ElementKey.Host(3041184L);
		IReadOnlySet<ContentType> systemRequested = ReadOnlySetHelper.Create(new HashSet<ContentType> { ContentType.SystemAbbreviation });
		// Unlike the other entries, this one passes 3255347L both to the constructor and to its
		// navigation target, and it builds its allowed set inline.
		TaggingReviewEntry systemEntry = new TaggingReviewEntry(reviewEntryId2, entryType2, status2, candidateId2, physicalId2, elementGroup2, hostElementId2, systemRequested, ReadOnlySetHelper.Create(new HashSet<ContentType> { ContentType.SystemAbbreviation }), ContentType.SystemAbbreviation, "Galvoto_Duct_System_Tag", "SystemAbbreviation", 3255347L, TaggingReviewReasons.LeaderCrossesTag.Message, new TaggingReviewNavigationTarget(ElementKey.Host(3041184L), 3255347L))
		{
			FindingKind = TaggingReviewReasons.LeaderCrossesTag.Kind
		};
		systemEntries.Add(systemEntry);
		List<TaggingReviewEntry> lengthEntries = reviewEntries;
		string reviewEntryId3 = "2355345_length:measurement";
		TaggingReviewEntryType entryType3 = TaggingReviewEntryType.MeasurementPlacement;
		TaggingReviewStatus status3 = TaggingReviewStatus.Skipped;
		string candidateId3 = "2355345_length";
		PhysicalBindingId physicalId3 = new PhysicalBindingId("fitting-length");
		ElementGroup elementGroup3 = ElementGroup.Pipe;
		ElementKey hostElementId3 = ElementKey.Host(2355345L);
		IReadOnlySet<ContentType> lengthRequested = ReadOnlySetHelper.Create(new HashSet<ContentType> { ContentType.Length });
		IReadOnlySet<ContentType> lengthAllowed = ReadOnlySetHelper.Create(new HashSet<ContentType> { ContentType.Length });
		lengthEntries.Add(new TaggingReviewEntry(reviewEntryId3, entryType3, status3, candidateId3, physicalId3, elementGroup3, hostElementId3, lengthRequested, lengthAllowed, ContentType.Length, "Galvoto_Duct_Length_Tag", "Length", null, TaggingReviewReasons.MissingValues.Message, new TaggingReviewNavigationTarget(ElementKey.Host(2355345L), null))
		{
			FindingKind = TaggingReviewReasons.MissingValues.Kind
		});
		List<TaggingReviewEntry> copiedEntries = reviewEntries;
		ElementKey hostElementId4 = ElementKey.Host(2355346L);
		// This relies on index 2 holding the length entry added just above. The with expression
		// replaces only the ids, host and navigation target. Entry type, status, tag names and the
		// MissingValues finding carry over, and the requested and allowed sets are the same
		// instances.
		copiedEntries.Add(reviewEntries[2] with
		{
			ReviewEntryId = "2355346_length:measurement",
			CandidateId = "2355346_length",
			HostElementId = hostElementId4,
			NavigationTarget = new TaggingReviewNavigationTarget(hostElementId4, null)
		});
		return new TaggingReviewModel(TimeSpan.FromSeconds(43.7), summary, breakdownRows, reviewEntries);
	}
}
