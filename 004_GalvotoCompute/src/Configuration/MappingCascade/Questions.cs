using System.Collections.Generic;

namespace Galvoto.Compute.Configuration.MappingCascade;

// ---------------------------------------------------------------------------
//  Residual questions
//
//  A question asks ONE constrained disambiguation among a mechanically
//  enumerable candidate set. Ill-formed questions (open-ended route
//  brainstorming, code generation) are not representable here: every candidate
//  list is derived from deterministic local evidence, and the answer vocabulary
//  is the library's own closed types.
//
//  The three kinds correspond to the candidate strata.
// ---------------------------------------------------------------------------

/// <summary>
/// Which content instances (presentation tags) an element instance displays.
/// Candidates are the displayed-candidate closure (S1 ∪ S2 ∪ S3). Asked for
/// instances whose script reads TryGetValue but whose paths leave the content
/// set unresolved (the column mapper's InstancesWithoutContent bucket).
/// </summary>
public sealed record ElementQuestion(
    ElementIdentity Identity,
    IReadOnlyList<string> CandidateInstanceNames,
    IReadOnlyList<string> LocalFindings);

/// <summary>
/// Which primitive content types (Column/Boundary/Bracket) a content-bearing
/// presentation tag instance symbolizes. Candidates are the S1 declaration-
/// vocabulary rule output (DeclarationAwareContentMapper). Asked for instances
/// that bind no element and reference no resolver (the class invisible to the
/// self-probe), or whose references touch multiple declared types.
/// </summary>
public sealed record TagContentQuestion(
    TagIdentity Identity,
    IReadOnlyList<ContentType> CandidateContentTypes,
    IReadOnlyList<ContentType> AlreadyCoveredContentTypes,
    IReadOnlyList<string> LocalFindings);

/// <summary>
/// Which presentation tag kind(s) symbolize an element instance whose content
/// needs coverage — including the multi-compatible phase-user case (drawing
/// where the plate TRANSLATION changes). Candidates are host-class-compatible
/// (origin-point-anchored) presentation tags. This is the question
/// DeclarationTagOriginBindings exists to answer deterministically when (a)
/// the host's script bridge can resolve exactly one host, or (b) the
/// compatible-tag set outside element-scope is empty. When BOTH fail and more
/// than one host-compatible tag exists, the cascade asks this question instead
/// of tripping the prior ElementScopeTagOriginHostExcludedException fail-fast.
/// </summary>
/// <remarks>
/// Constructor intentionally defaults CandidateEvidence to empty so existing
/// call sites keep compiling unchanged. Callers that carry privileged catalog
/// knowledge populate it.
/// </remarks>
public sealed record TagBindingQuestion(
    ElementIdentity Host,
    IReadOnlyList<ContentType> ContentNeedingCoverage,
    IReadOnlyList<TagIdentity> CandidateTags,
    IReadOnlyList<ContentType> AlreadyCoveredForHost,
    IReadOnlyList<string> LocalFindings)
{
    /// <summary>
    /// Privileged evidence from a caller-provided catalog. Empty when no
    /// catalog-derived knowledge is available — LLM behavior unchanged for
    /// those callers.
    /// </summary>
    public IReadOnlyList<TagBindingCandidateEvidence> CandidateEvidence { get; init; } = [];
}

/// <summary>
/// Per-candidate-tag knowledge consulted during a TagBindingQuestion. Sourced
/// from privileged catalog evidence. Lets the LLM answer options that the
/// S1 rule mapper has zero observational evidence for — e.g. the
/// multi-compatible trans-composed-rot/scale boundary case where no BROWSE line
/// exists on either candidate, but the catalog declares exactly which content
/// type each candidate emits.
/// </summary>
public sealed record TagBindingCandidateEvidence(
    TagIdentity Identity,
    IReadOnlyList<ContentType> KnownDisplayedContentTypes,
    MappingConfidence Confidence);

/// <summary>
/// The cascade's output: residual questions plus the deterministic evidence
/// already mechanized. This is the library-owned shape that
/// SemanticMappingPipeline embeds as MappingQuestionSet — the bounded draft
/// that LlmCandidateResolver consumes.
/// </summary>
public sealed record CascadeResidual(
    IReadOnlyList<ElementQuestion> ElementQuestions,
    IReadOnlyList<TagContentQuestion> TagContentQuestions,
    IReadOnlyList<TagBindingQuestion> TagBindingQuestions,
    IReadOnlyList<ElementDecision> ReferenceExamples);
