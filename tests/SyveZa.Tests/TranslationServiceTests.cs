/*
 * Tests the translation service's cache, input checks and splitting of long messages, mostly
 * through a service built on the mock translator. Where a test must see or control what reaches
 * the translator, it uses RecordingTranslator, which records every request and echoes the text or
 * fails on demand. Cache state lives in the service instance, and xUnit creates a new class
 * instance per test, so cached entries never carry from one test to another.
 */
using SyveZa.Application.Translations;
using SyveZa.Domain.Common;
using SyveZa.Domain.Translations;
using SyveZa.Translators.Abstractions;
using SyveZa.Translators.Mock;
using static SyveZa.Tests.Build;

namespace SyveZa.Tests;

public class TranslationServiceTests
{
    private readonly ITranslationService service = new TranslationService(new MockTranslator());

    [Fact]
    public async Task Translates_a_sample_sentence_to_Chinese()
    {
        var result = await service.TranslateMessageAsync(
            Message("Hello, can we discuss the contract today?"), null, "中文", "Mock");

        Assert.True(result.IsSuccess);
        // For a Chinese target the mock gives a full reply to this sentence rather than a marked
        // copy; as a first call it is not from the cache.
        Assert.Equal("你好，我们今天可以讨论合同吗？", result.Value!.TranslatedText);
        Assert.False(result.Value.FromCache);
    }

    [Fact]
    public async Task ClearCache_sends_the_next_call_to_the_translator()
    {
        await service.TranslateMessageAsync(Message("Yes, I am available after 4 PM."), null, "中文", "Mock");
        // Emptying the cache between two identical calls makes the second one reach the translator
        // again.
        service.ClearCache();

        var result = await service.TranslateMessageAsync(Message("Yes, I am available after 4 PM."), null, "中文", "Mock");

        Assert.False(result.Value!.FromCache);
    }

    [Fact]
    public async Task Cache_hits_on_normalized_keys_and_is_skipped_by_bypassCache()
    {
        var first = (await service.TranslateMessageAsync(Message("Line one.\nLine two."), null, "en", "Mock")).Value!;
        var repeat = (await service.TranslateMessageAsync(Message("Line one.\nLine two."), null, "en", "Mock")).Value!;
        // This call differs by outer spaces, a CRLF break, an AUTO source, a padded upper-case
        // target and an upper-case translator name, yet still hits the first entry, so keys are
        // trimmed, line breaks unified, case ignored and AUTO treated like a null source.
        var variant = (await service.TranslateMessageAsync(Message("  Line one.\r\nLine two. "), "AUTO", " EN", "MOCK")).Value!;
        var bypassed = (await service.TranslateMessageAsync(Message("Line one.\nLine two."), null, "en", "Mock", bypassCache: true)).Value!;

        Assert.False(first.FromCache);
        Assert.True(repeat.FromCache);
        // A cached answer gets a fresh RequestId but the same text.
        Assert.NotEqual(first.RequestId, repeat.RequestId);
        Assert.Equal(first.TranslatedText, repeat.TranslatedText);
        Assert.True(variant.FromCache);
        Assert.False(bypassed.FromCache);
    }

    [Fact]
    public async Task A_failure_is_not_cached()
    {
        var translator = new RecordingTranslator { Fails = _ => true };
        var recordingService = new TranslationService(translator);

        var failed = await recordingService.TranslateMessageAsync(Message("Hi"), null, "中文", "Recording");
        // Fails is swapped between the calls; the retry reaching the translator shows the failure
        // was never stored.
        translator.Fails = _ => false;
        var retried = await recordingService.TranslateMessageAsync(Message("Hi"), null, "中文", "Recording");

        Assert.False(failed.IsSuccess);
        Assert.True(retried.IsSuccess);
        Assert.False(retried.Value!.FromCache);
        Assert.Equal(2, translator.Requests.Count);
    }

    [Theory]
    [InlineData(" ", "中文", "消息原文不能为空。")]
    [InlineData("Hi", " ", "目标语言不能为空。")]
    public async Task Blank_text_or_target_language_fails(string text, string targetLanguage, string error)
    {
        // The service checks its inputs itself, with messages that differ from the mock's own
        // blank-text message.
        var result = await service.TranslateMessageAsync(Message(text), null, targetLanguage, "Mock");

        Assert.False(result.IsSuccess);
        Assert.Equal(error, result.ErrorMessage);
    }

    [Fact]
    public async Task A_long_message_is_sent_in_numbered_pieces_and_joined()
    {
        // LongText is about 5,691 characters (200 sentences of 26 to 28 characters plus 199
        // spaces), so at most 2400 characters per piece needs at least three pieces.
        var text = LongText();
        var translator = new RecordingTranslator();

        var result = await new TranslationService(translator).TranslateMessageAsync(Message(text), null, "中文", "Recording");

        var pieces = translator.Requests.Select(request => request.Message.OriginalText).ToList();
        Assert.Equal(3, pieces.Count);
        Assert.All(pieces, piece => Assert.True(piece.Length <= 2400));
        // Each piece's message Id is the original Id plus -part-N counting from 1, and the request
        // Id carries the same suffix.
        Assert.Equal(["m1-part-1", "m1-part-2", "m1-part-3"], translator.Requests.Select(request => request.Message.Id));
        Assert.EndsWith("-part-2", translator.Requests[1].RequestId);
        // Joining the pieces with single spaces rebuilds the text exactly, so cuts fall on spaces
        // and only the space at each cut is dropped.
        Assert.Equal(text, string.Join(" ", pieces));
        // Because the recorder echoes, the result is the pieces joined by two platform newlines.
        Assert.Equal(string.Join(Environment.NewLine + Environment.NewLine, pieces), result.Value!.TranslatedText);
    }

    [Fact]
    public async Task A_failed_piece_fails_the_long_message()
    {
        var translator = new RecordingTranslator { Fails = request => request.Message.Id.EndsWith("-part-2") };

        var result = await new TranslationService(translator).TranslateMessageAsync(Message(LongText()), null, "中文", "Recording");

        Assert.False(result.IsSuccess);
        // The error names the failing piece as 2 of 3 and appends the translator's own message.
        Assert.Equal("长消息第 2/3 段翻译失败：down", result.ErrorMessage);
        // Two requests show that the pieces go out in order and the third is never sent once the
        // second fails.
        Assert.Equal(2, translator.Requests.Count);
    }

    private static string LongText() =>
        string.Join(" ", Enumerable.Range(1, 200).Select(number => $"Sentence number {number} is here."));

    /// <summary>
    /// Records each request and echoes its text, or fails with "down" where Fails says so.
    /// </summary>
    private sealed class RecordingTranslator : ITranslator
    {
        public List<TranslationRequest> Requests { get; } = [];

        /// <summary>
        /// Read on every request, so a test may change it between calls.
        /// </summary>
        public Func<TranslationRequest, bool> Fails { get; set; } = _ => false;

        public TranslatorMetadata Metadata { get; } =
            new() { Name = "Recording", DisplayName = "Recording", Version = "0", Provider = "Tests" };

        public Task<Result<TranslationResult>> TranslateAsync(
            TranslationRequest request,
            CancellationToken cancellationToken = default)
        {
            Requests.Add(request);

            // A success copies the original text into TranslatedText, so output equals input; a
            // failure carries the message down.
            return Task.FromResult(Fails(request)
                ? Result<TranslationResult>.Failure("down")
                : Result<TranslationResult>.Success(new TranslationResult
                {
                    RequestId = request.RequestId,
                    OriginalText = request.Message.OriginalText,
                    TranslatedText = request.Message.OriginalText,
                    TargetLanguage = request.TargetLanguage,
                    TranslatorName = Metadata.Name
                }));
        }

        /// <summary>
        /// These tests never validate configuration; calling this throws NotSupportedException.
        /// </summary>
        public Task<Result<bool>> ValidateConfigurationAsync(
            IReadOnlyDictionary<string, string> settings,
            CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
