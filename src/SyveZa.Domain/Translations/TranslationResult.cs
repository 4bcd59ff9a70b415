/*
 * Carries one translation outcome with a RequestId field like TranslationRequest's, plus original
 * and translated text, a cache flag and elapsed time.
 */
namespace SyveZa.Domain.Translations;

public sealed class TranslationResult
{
    public required string RequestId { get; init; }
    public required string OriginalText { get; init; }
    public required string TranslatedText { get; init; }
    public string? DetectedSourceLanguage { get; init; }
    public required string TargetLanguage { get; init; }
    public required string TranslatorName { get; init; }
    public bool FromCache { get; init; }
    public long ElapsedMilliseconds { get; init; }
    /// <summary>
    /// Defaults to the UTC time of object creation unless set.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}
