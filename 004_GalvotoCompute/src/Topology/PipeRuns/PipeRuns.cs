using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// A centerline element as the pipe-run pass sees it: its pass-1 verdict, the signals its rules draw on,
/// and its display label.
/// </summary>
public sealed record PipeRunInputNode
{
	/// <summary>The element's typed stable id.</summary>
	public required ElementKey ElementId { get; init; }

	/// <summary>The pass-1 verbatim-transfer verdict.</summary>
	public required PipeRunNodeKind Kind { get; init; }

	/// <summary>The carried connectors with their end points.</summary>
	public required IReadOnlyList<RawConnector> Connectors { get; init; }

	/// <summary>The nominal diameter in millimeters, or <c>null</c> when absent.</summary>
	public double? NominalDiameterMm { get; init; }

	/// <summary>Whether the element continues through the view.</summary>
	public bool IsThroughViewContinuation { get; init; }

	/// <summary>True when the element is sloped.</summary>
	public bool IsSloped { get; init; }

	/// <summary>True when the element is a steep offset.</summary>
	public bool IsSteepOffset { get; init; }

	/// <summary>Whether the element shows elevation; true by default.</summary>
	public bool ShowsElevation { get; init; } = true;

	/// <summary>The kinds of content this element is too short for; empty by default.</summary>
	public IReadOnlySet<ContentType> TooShortFor { get; init; } = ReadOnlySetHelper.Create(new HashSet<ContentType>());

	/// <summary>The element's display label for its run; the empty string by default.</summary>
	public string Label { get; init; } = string.Empty;
}

/// <summary>
/// The pipe-run pass's only input: every centerline element the topology stage read, one node each.
/// </summary>
public sealed record PipeRunInput
{
	/// <summary>One node per centerline element.</summary>
	public required IReadOnlyList<PipeRunInputNode> Nodes { get; init; }
}

/// <summary>
/// The pairing one element's run threads with.
/// </summary>
public sealed record PipeRunNodePairing
{
	/// <summary>The element's typed stable id.</summary>
	public required ElementKey ElementId { get; init; }

	/// <summary>Which basis proved the pairing.</summary>
	public required PipeRunPairingBasis Basis { get; init; }

	/// <summary>The element's own connector that faced its partner.</summary>
	public int? FirstConnectorId { get; init; }

	/// <summary>The partner element's own connector that the first faced.</summary>
	public int? SecondConnectorId { get; init; }

	/// <summary>True when both connector ids are set.</summary>
	public bool HasThroughPath => FirstConnectorId is not null && SecondConnectorId is not null;
}

/// <summary>One run member: an element and its forward-sequence position.</summary>
public sealed record PipeRunMember
{
	/// <summary>The element's typed stable id.</summary>
	public required ElementKey ElementId { get; init; }

	/// <summary>The member's node kind.</summary>
	public required PipeRunNodeKind Kind { get; init; }

	/// <summary>The member's zero-based forward-sequence position.</summary>
	public required int PositionInRun { get; init; }
}

/// <summary>One engineering run: its members in forward-sequence order and why each end stopped.</summary>
public sealed record PipeRun
{
	/// <summary>The run's opaque id.</summary>
	public required string RunId { get; init; }

	/// <summary>The members in forward-sequence order.</summary>
	public required IReadOnlyList<PipeRunMember> Members { get; init; }

	/// <summary>Why the start end stopped extending.</summary>
	public required PipeRunEndReason StartReason { get; init; }

	/// <summary>Why the end end stopped extending. Symmetric with <see cref="StartReason"/>.</summary>
	public required PipeRunEndReason EndReason { get; init; }
}

/// <summary>One diagnostic the pipe-run pass reports on its result.</summary>
public sealed record PipeRunDiagnostic
{
	/// <summary>Stable diagnostic code.</summary>
	public required string Code { get; init; }

	/// <summary>Human-readable description.</summary>
	public required string Message { get; init; }

	/// <summary>The element the diagnostic concerns, or null when none is attached.</summary>
	public ElementKey? ElementId { get; init; }
}
