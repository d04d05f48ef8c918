namespace Galvoto.Compute.Configuration.NameMatching;

/// <summary>
/// A family name paired with a type name for a tag.
/// </summary>
/// <param name="FamilyName">The name of the family.</param>
/// <param name="TypeName">The name of the family type.</param>
public sealed record TagTypeName(string FamilyName, string TypeName);

/// <summary>
/// A family name paired with a type name for an element.
/// </summary>
/// <param name="FamilyName">The name of the family.</param>
/// <param name="TypeName">The name of the type.</param>
public sealed record ElementTypeName(string FamilyName, string TypeName);

/// <summary>
/// The outcome of name-matching a tag type to a content type.
/// </summary>
/// <param name="ContentType">The matched content type.</param>
/// <param name="Outcome">The outcome of the name-matching process.</param>
/// <param name="Reason">The reason for the outcome.</param>
public sealed record TagContentMatch(ContentType ContentType, NameMatchOutcome Outcome, string Reason);
