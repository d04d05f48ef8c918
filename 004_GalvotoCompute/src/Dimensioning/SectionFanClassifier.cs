/*
 * Classifies a family and type name pair as a fan when the name matcher, run for mechanical
 * equipment against the candidate table, reports the Fan entry among its matches; each pair's
 * answer is memoized per classifier instance.
 */
namespace Galvoto.Compute.Dimensioning;

public sealed class SectionFanClassifier
{
	private static readonly IReadOnlyList<(string FamilyName, IReadOnlyList<string> TypeNames)> Candidates =
	[
		("Fan",
			[
				"fan",
				"inline fan",
				"exhaust fan",
				"axial fan",
				"centrifugal fan"
			]),
		("FanCoil",
			[
				"fcu",
				"fan coil unit",
				"fan coil"
			])
	];
	/// <summary>
	/// Keyed on the name pair with nulls turned into empty strings, so a null name and an empty
	/// name share one entry.
	/// </summary>
	private readonly Dictionary<(string Family, string Type), bool> cache = [];

	public bool IsFan(string familyName, string typeName)
	{
		(string Family, string Type) key = (familyName ?? string.Empty, typeName ?? string.Empty);
		if (this.cache.TryGetValue(key, out bool known))
		{
			return known;
		}

		bool result = Evaluate(key.Family, key.Type);
		this.cache[key] = result;
		return result;
	}

	private static bool Evaluate(string familyName, string typeName)
	{
		var match = Configuration.NameMatching.ElementInstanceNameMatcher
			.MatchSingle(
				Configuration.ElementGroup.MechanicalEquipment,
				new Configuration.NameMatching.ElementTypeName(familyName, typeName),
				Candidates);
		// A pair that matches only the FanCoil entry yields false.
		return match.MatchedInstanceNames.Contains("Fan", StringComparer.Ordinal);
	}
}
