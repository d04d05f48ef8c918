using Galvoto.Compute;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Applies a pipe-flow switch to one Pipe mapping row. Switching the flow
/// re-derives the row against the content types the new flow supports: a tag
/// binding keeps only the content types that flow allows, and atomic content
/// trigger settings for other content types are dropped.
/// </summary>
public static class PipeFlowSwitch
{
	/// <summary>
	/// Re-derives one row's binding records and atomic content trigger
	/// settings for a new pipe flow. Bindings lose the covered content types
	/// the new flow does not offer, and any binding left with no covered
	/// content type is removed. Per-type atomic settings for types the
	/// new flow does not offer are dropped too.
	/// </summary>
	public static ElementFamilySelector Apply(ElementFamilySelector selector, string instanceName, PipeFlow flow)
	{
		var offered = InstanceBehaviorRegistry.GetSupportedContentTypes(ElementGroup.Pipe, instanceName, flow);
		// Content type names that fail to parse count as not offered, so they are removed too.
		bool Offered(string? contentType)
			=> System.Enum.TryParse(contentType, true, out ContentType ct) && offered.Contains(ct);

		// PhysicalTagBindings must be non-null here. Each binding is copied, never changed in
		// place.
		var bindings = System.Linq.Enumerable.ToArray(
			System.Linq.Enumerable.Where(
				System.Linq.Enumerable.Select(selector.PhysicalTagBindings, binding => binding with {
					CoveredContentTypes = System.Linq.Enumerable.ToArray(
						System.Linq.Enumerable.Where(binding.CoveredContentTypes, Offered))
				}),
				binding => binding.CoveredContentTypes.Count > 0));
		// A null AtomicTriggerSettings stays null rather than becoming empty. PipeFlow is set on
		// the copy, so the input selector keeps its value.
		var result = selector with {
			PhysicalTagBindings = bindings,
			AtomicTriggerSettings = selector.AtomicTriggerSettings is null
				? null
				: System.Linq.Enumerable.ToArray(
					System.Linq.Enumerable.Where(selector.AtomicTriggerSettings, settings => Offered(settings.ContentType)))
		};

		// A flow at the enum's default value stays unwritten.
		result.PipeFlow = flow == default(PipeFlow) ? null : flow.ToString();
		return result;
	}
}
