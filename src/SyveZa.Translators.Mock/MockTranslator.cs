/*
 * Translates without a key or network. Blank text is rejected, a fixed delay that honours
 * cancellation is timed, and a TranslationResult is built from a small table of known phrases or a
 * prefixed copy of the input, stamped with the Metadata name.
 */
using System.Diagnostics;
using SyveZa.Domain.Common;
using SyveZa.Domain.Translations;
using SyveZa.Translators.Abstractions;

namespace SyveZa.Translators.Mock;

/// <summary>
/// 本地 Mock 翻译器。
///
/// 设计目的：
/// 1. 在没有真实 API Key 的情况下验证业务闭环。
/// 2. 隔离真实翻译服务，让本地开发、UI 验证和单元测试更可控。
/// 3. 暂时使用简单规则生成中文译文，用于验证翻译引擎接入是否可用。
/// </summary>
public sealed class MockTranslator : ITranslator
{
    public TranslatorMetadata Metadata { get; } = new()
    {
        Name          = "Mock",
        DisplayName   = "Mock Translator",
        Version       = "0.1.0",
        Provider      = "SyveZa",
        RequiresApiKey = false,
        SupportsAutoDetect = true,
        SupportsStreaming = false
    };

    public async Task<Result<TranslationResult>> TranslateAsync(
        TranslationRequest request,
        CancellationToken  cancellationToken = default)
    {
        // Blank or whitespace-only text fails at once, before any delay is spent.
        if (string.IsNullOrWhiteSpace(request.Message.OriginalText))
            return Result<TranslationResult>.Failure("原文不能为空。");

        // If the token is cancelled during the delay, Task.Delay throws instead of returning a
        // failure Result.
        var stopwatch = Stopwatch.StartNew();

        // 模拟网络请求耗时。
        await Task.Delay(120, cancellationToken);

        // The stopwatch times only the delay, so ElapsedMilliseconds reflects roughly the 120 ms
        // wait.
        stopwatch.Stop();

        var mockTranslatedText = TranslateMockText(
            request.Message.OriginalText,
            request.TargetLanguage);

        // When no source language is given, DetectedSourceLanguage falls back to "en".
        var translationResult = new TranslationResult
        {
            RequestId = request.RequestId,
            OriginalText = request.Message.OriginalText,
            TranslatedText = mockTranslatedText,
            DetectedSourceLanguage = request.SourceLanguage ?? "en",
            TargetLanguage = request.TargetLanguage,
            TranslatorName = Metadata.Name,
            FromCache = false,
            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
        };

        return Result<TranslationResult>.Success(translationResult);
    }

    /// <summary>
    /// Any settings, even an empty dictionary, validate as true.
    /// </summary>
    public Task<Result<bool>> ValidateConfigurationAsync(
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Result<bool>.Success(true));

    private static string TranslateMockText(string originalText, string targetLanguage)
    {
        // The comparison is exact, so only "中文" picks the phrase table. For example, "Hi" becomes
        // "【模拟中文译文】Hi".
        if (targetLanguage == "中文")
        {
            return originalText switch
            {
                "This is a new incoming message." => "这是一条新的传入消息。",
                "Hello, can we discuss the contract today?" => "你好，我们今天可以讨论合同吗？",
                "Yes, I am available after 4 PM." => "可以，我下午四点以后有时间。",
                _ => $"【模拟中文译文】{originalText}"
            };
        }

        // Every other target language gets the English-marked prefix.
        return $"【Mock Translation】{originalText}";
    }
}
