namespace Galvoto.Compute.Configuration.NameMatching;

/// <summary>
/// Terms that indicate a content type in a tag name. A null Group applies to every group; an
/// InstanceName limits the terms to that instance.
/// </summary>
public sealed record ContentTerms(ContentType ContentType, IReadOnlyList<string> Terms, ElementGroup? Group = null, string? InstanceName = null);

/// <summary>Terms that indicate an instance of a group in an element's name.</summary>
public sealed record InstanceTerms(ElementGroup Group, string InstanceName, IReadOnlyList<string> Terms);

/// <summary>The terms name matching reads, for tag contents and for element instances.</summary>
public sealed record NameVocabulary(IReadOnlyList<ContentTerms> ContentTerms, IReadOnlyList<InstanceTerms> InstanceTerms);

/// <summary>The proposal for one tag type: the content types its name indicates.</summary>
public sealed record TagContentProposal(
    ElementGroup Group,
    string FamilyName,
    string TypeName,
    IReadOnlyList<TagContentMatch> Matches,
    NameMatchOutcome Outcome,
    string Reason);

/// <summary>The proposal for one element type: the instance names its name indicates, in ordinal order.</summary>
public sealed record ElementInstanceProposal(
    ElementGroup Group,
    string FamilyName,
    string TypeName,
    IReadOnlyList<string> MatchedInstanceNames,
    NameMatchOutcome Outcome,
    string Reason);
