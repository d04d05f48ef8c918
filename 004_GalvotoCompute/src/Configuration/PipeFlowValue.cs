using Galvoto.Compute;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Parses the configuration's <c>PipeFlow</c> text into the runtime
/// <see cref="PipeFlow"/> by member name.
/// </summary>
public static class PipeFlowValue
{
	/// <summary>
	/// Config string to runtime enum; <see cref="PipeFlow.Pressurized"/> when
	/// the string is null, empty, or names no member.
	/// </summary>
	public static PipeFlow Parse(string? value)
		=> System.Enum.TryParse(value, true, out PipeFlow result)
			? result
			: PipeFlow.Pressurized;
}
