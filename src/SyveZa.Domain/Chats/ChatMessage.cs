/*
 * Holds one chat message as init-only data; required members must be set when the object is
 * created.
 */
namespace SyveZa.Domain.Chats;

public enum ChatPlatform
{
    Unknown,
    WhatsApp,
    Telegram,
    Instagram,
    Messenger,
    Discord,
    Line,
    Slack,
    WeChat
}

public sealed class ChatMessage
{
    public required string Id { get; init; }
    /// <summary>
    /// Left unset, this is Unknown, the enum's zero value.
    /// </summary>
    public ChatPlatform Platform { get; init; }
    public required string ConversationId { get; init; }
    public required string SenderName { get; init; }
    public required string OriginalText { get; init; }
    public bool IsFromMe { get; init; }
    public DateTimeOffset SentAt { get; init; }
    /// <summary>
    /// Defaults to the UTC time of object creation, apart from SentAt.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;
}
