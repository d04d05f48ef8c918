/*
 * Returns a tag mapping that keeps only active selector rows, skipping null groups, instances and
 * rows and dropping any instance or group left empty; when no inactive row exists, the saved
 * instance itself is returned rather than a copy.
 */
namespace Galvoto.Compute.Configuration;

/// <summary>Copies a saved tag mapping without its selector rows that are turned off, dropping
/// instances and groups left without rows.</summary>
public static class AutoTagCopy
{
	public static TagMappingConfiguration From(TagMappingConfiguration saved)
	{
		Guard.ThrowIfNull(saved, nameof(saved));
		// The scan runs first so that a mapping with nothing turned off is returned without
		// rebuilding any group.
		if (!HasRowTurnedOff(saved))
		{
			return saved;
		}

		// Example: a group whose instance A has one active and one inactive row, and whose
		// instance B has only an inactive row, keeps A with its one active row and loses B.
		GroupMapping[] groups = (saved.Groups ?? Array.Empty<GroupMapping>())
			.Where(group => group is not null)
			.Select(group => group with
			{
				Instances = (group.Instances ?? Array.Empty<InstanceMapping>())
					.Where(instance => instance is not null)
					.Select(instance => instance with
					{
						ElementFamilySelectors = (instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>())
							.Where(row => row is not null && row.IsActive)
							.ToArray()
					})
					.Where(instance => instance.ElementFamilySelectors.Count > 0)
					.ToArray()
			})
			.Where(group => group.Instances.Count > 0)
			.ToArray();
		return saved with { Groups = groups };
	}

	private static bool HasRowTurnedOff(TagMappingConfiguration saved) =>
		(saved.Groups ?? Array.Empty<GroupMapping>())
			.Where(group => group is not null)
			.SelectMany(group => group.Instances ?? Array.Empty<InstanceMapping>())
			.Where(instance => instance is not null)
			.SelectMany(instance => instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>())
			.Any(row => row is not null && !row.IsActive);
}
