/*
 * Translates a chat message's text through one injected translator and keeps successful results in
 * a thread-safe in-memory dictionary keyed by translator name, source language, target language
 * and normalized text. TranslateMessageAsync validates the input and checks the cache unless it is
 * bypassed. It then calls TranslateRequestAsync, which sends short text in one call, or splits
 * longer text with SplitText and translates the pieces in order. Validation and translator
 * failures come back as failed Result values, and ClearCache empties the shared dictionary.
 */
using System.Collections.Concurrent;
using SyveZa.Domain.Chats;
using SyveZa.Domain.Common;
using SyveZa.Domain.Translations;
using SyveZa.Translators.Abstractions;

namespace SyveZa.Application.Translations;

/// <summary>
/// 翻译应用服务，负责调用翻译器并执行内存缓存。
/// </summary>
public sealed class TranslationService : ITranslationService
{
    /// <summary>
    /// 单次翻译接口允许处理的最大文本长度。
    /// </summary>
    private const int MaximumTranslatorRequestLength = 2400;

    /// <summary>
    /// 默认翻译器接口。
    /// </summary>
    private readonly ITranslator translator;

    /// <summary>
    /// 翻译结果缓存。
    /// </summary>
    private readonly ConcurrentDictionary<string, TranslationResult> cache = new();

    /// <summary>
    /// 初始化翻译服务。
    /// </summary>
    public TranslationService(ITranslator translator)
    {
        this.translator = translator;
    }

    /// <summary>
    /// 翻译指定聊天消息。
    /// </summary>
    public async Task<Result<TranslationResult>> TranslateMessageAsync(
        ChatMessage message,
        string? sourceLanguage,
        string targetLanguage,
        string translatorName,
        bool bypassCache = false,
        CancellationToken cancellationToken = default)
    {
        // Blank text or a blank target is rejected before a key is built or the translator is
        // called, so nothing is cached for it.
        if (string.IsNullOrWhiteSpace(message.OriginalText))
        {
            return Result<TranslationResult>.Failure("消息原文不能为空。");
        }

        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            return Result<TranslationResult>.Failure("目标语言不能为空。");
        }

        // The key uses the translatorName the caller passed, not the injected translator's
        // metadata, so different names get separate entries even though one translator serves them
        // all.
        var cacheKey = CreateCacheKey(message.OriginalText, sourceLanguage, targetLanguage, translatorName);

        // With bypassCache the lookup is skipped, but a successful fresh result still overwrites
        // the entry below, which refreshes it.
        if (!bypassCache && cache.TryGetValue(cacheKey, out var cachedResult))
        {
            // A hit returns a new object with a fresh RequestId, FromCache set and zero elapsed
            // time, keeping the stored CreatedAt, so the stored entry itself is never handed out.
            return Result<TranslationResult>.Success(new TranslationResult
            {
                RequestId = Guid.NewGuid().ToString("N"),
                OriginalText = cachedResult.OriginalText,
                TranslatedText = cachedResult.TranslatedText,
                DetectedSourceLanguage = cachedResult.DetectedSourceLanguage,
                TargetLanguage = cachedResult.TargetLanguage,
                TranslatorName = cachedResult.TranslatorName,
                FromCache = true,
                ElapsedMilliseconds = 0,
                CreatedAt = cachedResult.CreatedAt
            });
        }

        var request = new TranslationRequest
        {
            RequestId = Guid.NewGuid().ToString("N"),
            Message = message,
            SourceLanguage = sourceLanguage,
            TargetLanguage = targetLanguage,
            TranslatorName = translatorName
        };

        var result = await TranslateRequestAsync(request, cancellationToken);

        // Failed results are not stored, so a retry calls the translator again.
        if (result.IsSuccess && result.Value is not null)
        {
            cache[cacheKey] = result.Value;
        }

        return result;
    }

    /// <summary>
    /// 清空内存缓存。
    /// </summary>
    public void ClearCache()
    {
        cache.Clear();
    }

    /// <summary>
    /// 翻译请求。
    /// </summary>
    private async Task<Result<TranslationResult>> TranslateRequestAsync(
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // Text of up to 2400 characters goes in a single call, and the translator's result is
        // returned unchanged.
        if (request.Message.OriginalText.Length <= MaximumTranslatorRequestLength)
        {
            return await translator.TranslateAsync(request, cancellationToken);
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var translatedParts = new List<string>();
        var chunks = SplitText(request.Message.OriginalText, MaximumTranslatorRequestLength);

        for (var index = 0; index < chunks.Count; index++)
        {
            // Checked before each chunk, so cancellation stops between calls by throwing rather
            // than returning a failed Result.
            cancellationToken.ThrowIfCancellationRequested();

            // Each chunk travels in a copy of the message whose Id gets a 1-based "-part-N" suffix
            // and whose text is only that chunk.
            var chunkMessage = new ChatMessage
            {
                Id = $"{request.Message.Id}-part-{index + 1}",
                Platform = request.Message.Platform,
                ConversationId = request.Message.ConversationId,
                SenderName = request.Message.SenderName,
                OriginalText = chunks[index],
                IsFromMe = request.Message.IsFromMe,
                SentAt = request.Message.SentAt,
                CapturedAt = request.Message.CapturedAt
            };

            var chunkRequest = new TranslationRequest
            {
                RequestId = $"{request.RequestId}-part-{index + 1}",
                Message = chunkMessage,
                SourceLanguage = request.SourceLanguage,
                TargetLanguage = request.TargetLanguage,
                TranslatorName = request.TranslatorName
            };

            var chunkResult = await translator.TranslateAsync(chunkRequest, cancellationToken);
            // The first failed chunk aborts the whole message, discards the parts already
            // translated, and reports which part failed out of how many.
            if (!chunkResult.IsSuccess || chunkResult.Value is null)
            {
                return Result<TranslationResult>.Failure(
                    $"长消息第 {index + 1}/{chunks.Count} 段翻译失败：{chunkResult.ErrorMessage ?? "未知错误"}");
            }

            translatedParts.Add(chunkResult.Value.TranslatedText);
        }

        stopwatch.Stop();

        // Parts are joined with a blank line, and the detected source is the requested one or
        // "auto" because the chunks' detections are not merged.
        return Result<TranslationResult>.Success(new TranslationResult
        {
            RequestId = request.RequestId,
            OriginalText = request.Message.OriginalText,
            TranslatedText = string.Join(
                Environment.NewLine + Environment.NewLine,
                translatedParts),
            DetectedSourceLanguage = request.SourceLanguage ?? "auto",
            TargetLanguage = request.TargetLanguage,
            TranslatorName = translator.Metadata.Name,
            FromCache = false,
            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
        });
    }

    /// <summary>
    /// 按翻译接口长度限制切分文本。
    /// </summary>
    private static List<string> SplitText(string text, int maximumLength)
    {
        var chunks = new List<string>();
        var start = 0;

        while (start < text.Length)
        {
            if (text.Length - start <= maximumLength)
            {
                chunks.Add(text[start..].Trim());
                break;
            }

            var endExclusive = start + maximumLength;
            // Searches backward from the last character of the window across all maximumLength
            // characters for a newline or sentence-ending mark.
            var sentenceBreak = text.LastIndexOfAny(
                ['\n', '.', '!', '?', '。', '！', '？'],
                endExclusive - 1,
                maximumLength);

            // A break in the first half of the window, or none (-1), forces a hard cut. With start
            // 0 and a limit of 2400, a period at 1000 is at most 1200 and gives a cut at 2400,
            // while one at 2000 gives a cut at 2001.
            if (sentenceBreak <= start + maximumLength / 2)
            {
                sentenceBreak = endExclusive;
            }
            else
            {
                // Steps past the mark so it stays with the chunk before it.
                sentenceBreak += 1;
            }

            // Only the copy is trimmed, and start advances by the untrimmed length, so nothing but
            // edge whitespace is lost or repeated.
            chunks.Add(text[start..sentenceBreak].Trim());
            start = sentenceBreak;
        }

        // Removes chunks that trim to empty, such as a window made only of whitespace.
        return chunks.Where(static part => !string.IsNullOrWhiteSpace(part)).ToList();
    }

    /// <summary>
    /// 创建缓存键。
    /// </summary>
    private static string CreateCacheKey(
        string originalText,
        string? sourceLanguage,
        string targetLanguage,
        string translatorName)
    {
        // Trimming and turning CRLF into LF let messages that differ only in those ways share an
        // entry; case in the text is kept.
        var normalizedText = originalText.Trim().Replace("\r\n", "\n");
        // A null or blank source maps to "auto", so it shares entries with an explicit "auto".
        var normalizedSource = string.IsNullOrWhiteSpace(sourceLanguage)
            ? "auto"
            : sourceLanguage.Trim().ToLowerInvariant();
        var normalizedTarget = targetLanguage.Trim().ToLowerInvariant();
        var normalizedTranslator = translatorName.Trim().ToLowerInvariant();

        return $"{normalizedTranslator}|{normalizedSource}|{normalizedTarget}|{normalizedText}";
    }
}
