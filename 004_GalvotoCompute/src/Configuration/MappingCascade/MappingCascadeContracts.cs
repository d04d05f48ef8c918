/*
 * Contracts for the mapping cascade. The signatures chain: ResolveLocally yields a resolution and
 * a residual, the verifier checks answers against that residual and local resolution, Complete
 * merges the verified answers, and the builder turns a resolution into a TagMappingConfiguration.
 * RebuildBindingResidual recomputes the residual given questions already asked.
 */
using System.Collections.Generic;

namespace Galvoto.Compute.Configuration.MappingCascade;

public enum AnswerRejectionReason
{
    NotAnOfferedCandidate,
    UnsupportedContentType,
    UnaskedQuestion,
    DuplicateAnswer,
    AmbiguousTagCategory,
    NeverPlacedWithPlacedAlternative,
    ContentAlreadyCoveredOnHost,
    ContentNotDisplayedByChosenTag
}

public enum ElementDecisionDisposition { Resolved, Unresolved, UnsupportedCatalog }

/// <summary>
/// Explicit values do not follow declaration order: ModelProposed is 4 and NameMatchedWithFlag is
/// 7. Code that compares or stores these depends on the numbers, not on the listing position.
/// </summary>
public enum MappingConfidence
{
    Deterministic = 1,
    ObservedInProject = 2,
    NameMatched = 3,
    NameMatchedWithFlag = 7,
    CatalogDefault = 8,
    ModelProposed = 4,
    UserAccepted = 5,
    Unresolved = 6
}

public enum PolicyStatus { NotPolicySensitive, UserConfirmed, PolicyUnverified }

public interface ICascadeConfigurationBuilder
{
    TagMappingConfiguration Build(CascadeResolution resolution);
}

public interface IMappingCascade
{
    (CascadeResolution Resolution, CascadeResidual Residual) ResolveLocally(LocalEvidence evidence);

    CascadeResolution Complete(CascadeResolution localResolution, VerifiedAnswers verifiedAnswers);

    (CascadeResolution Resolution, CascadeResidual Residual) RebuildBindingResidual(
        LocalEvidence evidence, CascadeResolution resolution, IReadOnlyList<TagBindingQuestion> alreadyAsked);
}

public interface IRungThreeAnswerVerifier
{
    VerifiedAnswers Verify(CascadeResidual residual, CascadeResolution localResolution, RungThreeAnswers answers);
}
