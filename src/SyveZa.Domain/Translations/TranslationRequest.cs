/*
 * Bundles a chat message with a target language and translator name for one translation; only
 * SourceLanguage may be null.
 */
namespace SyveZa.Domain.Translations;

public sealed class TranslationRequest
{
    public required string RequestId { get; init; }
    public required Chats.ChatMessage Message { get; init; }
    public string? SourceLanguage { get; init; }
    public required string TargetLanguage { get; init; }
    public required string TranslatorName { get; init; }
}
