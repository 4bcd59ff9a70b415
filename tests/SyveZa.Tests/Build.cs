using SyveZa.Domain.Chats;
using SyveZa.Domain.Translations;

namespace SyveZa.Tests;

/// <summary>
/// Builds the messages and requests that the tests send.
/// </summary>
internal static class Build
{
    public static ChatMessage Message(string text) =>
        new() { Id = "m1", ConversationId = "c1", SenderName = "Ana", OriginalText = text };

    public static TranslationRequest Request(string text, string targetLanguage) =>
        new() { RequestId = "r1", Message = Message(text), TargetLanguage = targetLanguage, TranslatorName = "test" };
}
