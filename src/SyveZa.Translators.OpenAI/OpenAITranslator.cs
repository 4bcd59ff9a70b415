/*
 * Translates one chat message by posting a prompt to the OpenAI Responses endpoint through the
 * injected HttpClient, and returns a Result rather than throwing for expected failures.
 * TranslateAsync checks the text and the key, and may skip the request for text that is already
 * Chinese. Otherwise it builds the prompt, sends the model name and input as JSON, takes the first
 * text from the reply and strips any wrapping quotes. The API key, model and base URL come from
 * environment variables that are read on each call rather than stored.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SyveZa.Domain.Common;
using SyveZa.Domain.Translations;
using SyveZa.Translators.Abstractions;

namespace SyveZa.Translators.OpenAI;

public sealed class OpenAITranslator : ITranslator
{
    private const string ApiUrl = "https://api.openai.com/v1/responses";

    private readonly HttpClient httpClient;

    /// <summary>
    /// Describes this translator to its callers. SupportsAutoDetect matches the prompt, which asks
    /// the model to "auto detect" when no source language is given.
    /// </summary>
    public TranslatorMetadata Metadata { get; } =
    new()
    {
        Name = "OpenAI",
        DisplayName = "OpenAI Translator",
        Version = "0.1.0",
        Provider = "OpenAI",
        RequiresApiKey = true,
        SupportsAutoDetect = true,
        SupportsStreaming = false
    };

    public OpenAITranslator(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<Result<TranslationResult>> TranslateAsync(
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Empty text is rejected before the key lookup, so it fails the same way whether or not a
        // key is set.
        if (string.IsNullOrWhiteSpace(request.Message.OriginalText))
            return Result<TranslationResult>.Failure("原文不能为空。");

        var apiKey = GetApiKey();

        if (string.IsNullOrWhiteSpace(apiKey))
            return Result<TranslationResult>.Failure(
            "没有找到 OpenAI API Key。请确认已经设置环境变量 OPENAI_API_KEY，并重新打开 Visual Studio。");

        // The trimmed text is used from here on, including as OriginalText in the result.
        var originalText = request.Message.OriginalText.Trim();

        // This shortcut returns before any model lookup or network call, which is why
        // ElapsedMilliseconds is 0 here.
        if (ShouldReturnOriginalText(originalText, request.TargetLanguage))
            return Result<TranslationResult>.Success(
            new TranslationResult
            {
                RequestId = request.RequestId,
                OriginalText = originalText,
                TranslatedText = originalText,
                DetectedSourceLanguage = request.SourceLanguage ?? "auto",
                TargetLanguage = request.TargetLanguage,
                TranslatorName = Metadata.Name,
                FromCache = false,
                ElapsedMilliseconds = 0
            });

        var modelName = GetModelName();
        // Timing starts before the prompt is built and stops after the body is read or the send
        // fails, so it covers the whole round trip.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        var prompt = BuildTranslationPrompt(
            originalText,
            request.SourceLanguage,
            request.TargetLanguage);

        // The anonymous type's lowercase property names become the JSON field names "model" and
        // "input".
        var jsonBody = JsonSerializer.Serialize(
            new
            {
                model = modelName,
                input = prompt
            });

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, GetApiUrl());

        httpRequest.Headers.Authorization =
        new AuthenticationHeaderValue("Bearer", apiKey);

        httpRequest.Content =
        new StringContent(jsonBody, Encoding.UTF8, "application/json");

        HttpResponseMessage response;

        try
        {
            response = await httpClient.SendAsync(httpRequest, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            stopwatch.Stop();

            return Result<TranslationResult>.Failure(
            "OpenAI 翻译请求超时，请稍后重试。");
        }
        catch (HttpRequestException)
        {
            stopwatch.Stop();

            return Result<TranslationResult>.Failure(
            "无法连接翻译服务，请检查网络后重试。");
        }

        using (response)
        {
            // The body is read before the status is checked, and the error message below gives
            // only the numeric status code.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            stopwatch.Stop();

            if (!response.IsSuccessStatusCode)
                return Result<TranslationResult>.Failure(
                $"OpenAI 翻译失败：HTTP {(int)response.StatusCode}。请检查 API Key、额度或稍后重试。");

            string? translatedText;

            try
            {
                translatedText = ExtractOutputText(responseBody);
            }
            catch (JsonException)
            {
                return Result<TranslationResult>.Failure(
                    "翻译服务返回了无法识别的数据，请稍后重试。");
            }

            if (string.IsNullOrWhiteSpace(translatedText))
                return Result<TranslationResult>.Failure(
                "翻译服务未返回译文，请稍后重试。");

            return Result<TranslationResult>.Success(
                new TranslationResult
                {
                    RequestId = request.RequestId,
                    OriginalText = originalText,
                    TranslatedText = CleanTranslatedText(translatedText),
                    DetectedSourceLanguage = request.SourceLanguage ?? "auto",
                    TargetLanguage = request.TargetLanguage,
                    TranslatorName = Metadata.Name,
                    FromCache = false,
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                });
        }
    }

    /// <summary>
    /// The settings dictionary is not read. Validation passes only when OPENAI_API_KEY can be found
    /// by GetApiKey.
    /// </summary>
    public Task<Result<bool>> ValidateConfigurationAsync(
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(GetApiKey()))
            return Task.FromResult(
                Result<bool>.Failure("没有找到环境变量 OPENAI_API_KEY。"));

        return Task.FromResult(Result<bool>.Success(true));
    }

    /// <summary>
    /// Looks in the user-level variables first, then the process variables, then the default
    /// lookup. The first non-null value wins, even if it is blank.
    /// </summary>
    private static string? GetApiKey()
    {
        return
            Environment.GetEnvironmentVariable(
                "OPENAI_API_KEY",
                EnvironmentVariableTarget.User)
            ??
            Environment.GetEnvironmentVariable(
                "OPENAI_API_KEY",
                EnvironmentVariableTarget.Process)
            ??
            Environment.GetEnvironmentVariable("OPENAI_API_KEY");
    }

    /// <summary>
    /// Uses the same lookup order as the API key and falls back to "gpt-4o-mini" when none is set.
    /// </summary>
    private static string GetModelName()
    {
        return
            Environment.GetEnvironmentVariable(
                "OPENAI_MODEL",
                EnvironmentVariableTarget.User)
            ??
            Environment.GetEnvironmentVariable(
                "OPENAI_MODEL",
                EnvironmentVariableTarget.Process)
            ??
            Environment.GetEnvironmentVariable("OPENAI_MODEL")
            ??
            "gpt-4o-mini";
    }

    private static string GetApiUrl()
    {
        // Uses the same lookup order as the model name. OPENAI_BASE_URL points the request at
        // another server, such as a local stand-in; without it the request goes to ApiUrl.
        var baseUrl =
            Environment.GetEnvironmentVariable(
                "OPENAI_BASE_URL",
                EnvironmentVariableTarget.User)
            ??
            Environment.GetEnvironmentVariable(
                "OPENAI_BASE_URL",
                EnvironmentVariableTarget.Process)
            ??
            Environment.GetEnvironmentVariable("OPENAI_BASE_URL");

        return string.IsNullOrWhiteSpace(baseUrl) ? ApiUrl : $"{baseUrl}/responses";
    }

    private static string BuildTranslationPrompt(
        string originalText,
        string sourceLanguage,
        string targetLanguage)
    {
        // A null or blank source language becomes "auto detect" in the prompt.
        var sourceText = string.IsNullOrWhiteSpace(sourceLanguage)
            ? "auto detect"
            : sourceLanguage;

        // The five known Chinese language names are turned into English descriptions that ask for
        // a chat-style register. Any other value is put into the prompt unchanged.
        var targetText = targetLanguage switch
        {
            "中文" => "natural, fluent Simplified Chinese used in real chat conversations",
            "英文" => "natural, fluent English used in real chat conversations",
            "西班牙文" => "natural, fluent Spanish used in real chat conversations",
            "日文" => "natural, fluent Japanese used in real chat conversations",
            "韩文" => "natural, fluent Korean used in real chat conversations",
            _ => targetLanguage
        };

        // In a raw string literal the indentation of the closing quotes is removed from every
        // line, so the prompt starts at column zero. The message goes last, after the rules.
        return $"""
        You are a professional real-time chat translator.

        Translate the message into {targetText}.

        Important rules:
        - Return only the translated message.
        - Do not explain.
        - Do not add labels.
        - Do not add quotation marks.
        - Preserve the original meaning.
        - Preserve the emotional tone: casual, polite, urgent, friendly, annoyed, humorous, etc.
        - Make the translation sound natural in a real chat app.
        - Do not translate names, URLs, product names, addresses, numbers, dates, or emojis.
        - If the message is already in the target language, return it unchanged.
        - If the original message is short, keep the translation short.
        - If the message is informal, translate informally.
        - If the message is business-related, keep it professional.
        - Source language: {sourceText}

        Message:
        {originalText}
        """;
    }

    private static bool ShouldReturnOriginalText(string text, string targetLanguage)
    {
        // The shortcut applies only when the target is exactly "中文"; every other target always
        // goes to the service.
        if (targetLanguage != "中文")
            return false;

        // Counts characters in the CJK Unified Ideographs block U+4E00–U+9FFF. Two or more means
        // the text is treated as already Chinese and no request is sent. For example, "ok好的" has 2
        // and comes back unchanged, while "好" has 1 and is still translated. Mixed-language text
        // that reaches the threshold is also returned as is, unless it holds Japanese kana
        // (U+3040–U+30FF), as Japanese kanji share the block.
        return text.Count(c => c is >= '\u4E00' and <= '\u9FFF') >= 2
            && !text.Any(c => c is >= '\u3040' and <= '\u30FF');
    }

    /// <summary>
    /// Each Trim removes all leading and trailing copies of its character, and the order handles a
    /// straight-quoted string wrapped in curly quotes. For example, "\"“Hola”\"" becomes "“Hola”",
    /// then "Hola”", then "Hola". The last Trim removes spaces exposed by dropping the quotes, as
    /// in "\" Hola \"" to "Hola".
    /// </summary>
    private static string CleanTranslatedText(string text)
    {
        return text
            .Trim()
            .Trim('"')
            .Trim('“')
            .Trim('”')
            .Trim();
    }

    private static string? ExtractOutputText(string responseBody)
    {
        using var document = JsonDocument.Parse(responseBody);

        var root = document.RootElement;

        // A top-level string "output_text" is used first when the reply has one.
        if (root.TryGetProperty("output_text", out var outputText) &&
            outputText.ValueKind == JsonValueKind.String)
        {
            return outputText.GetString();
        }

        // Otherwise the output items and their content arrays are walked in order, and the first
        // string "text" found is returned.
        if (root.TryGetProperty("output", out var outputItems) &&
            outputItems.ValueKind == JsonValueKind.Array)
        {
            foreach (var outputItem in outputItems.EnumerateArray())
            {
                if (outputItem.TryGetProperty("content", out var contentItems) &&
                    contentItems.ValueKind == JsonValueKind.Array)
                {
                    foreach (var contentItem in contentItems.EnumerateArray())
                    {
                        if (contentItem.TryGetProperty("text", out var textItem) &&
                            textItem.ValueKind == JsonValueKind.String)
                        {
                            return textItem.GetString();
                        }
                    }
                }
            }
        }

        // Null means neither shape held any text, and TranslateAsync reports this as no
        // translation returned.
        return null;
    }
}
