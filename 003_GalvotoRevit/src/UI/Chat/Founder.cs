using Galvoto.Client.Chat;

namespace Galvoto.Revit.UI.Chat;

/// <summary>Someone the user can message. Id is the conversation key the backend stores messages under.</summary>
public sealed record Founder(string Id, string Name, string FirstName, string Role, string? WhatsAppNumber = null)
{
    /// <summary>
    /// The people on the left rail. The repository names one conversation key only: the "founder"
    /// sender of <see cref="ChatMessageDto"/>. No WhatsApp number is published.
    /// </summary>
    public static IReadOnlyList<Founder> All { get; } =
    [
        new Founder(ChatMessageDto.FromFounder, "Galvoto team", "Galvoto", "Founder"),
    ];
}
