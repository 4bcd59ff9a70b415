/*
 * Tests the OpenAI translator with a RecordingHandler inside its HttpClient, so no network call
 * leaves the process and each request the translator sends can be inspected. The constructor and
 * Dispose frame every test with a known key and base URL and an unset model. The tests cover the
 * request shape, how reply text is chosen and cleaned, the cases that return before sending, and
 * how each kind of failure becomes a message.
 */
using System.Net;
using System.Text.Json;
using SyveZa.Translators.OpenAI;
using static SyveZa.Tests.Build;

namespace SyveZa.Tests;

/// <summary>
/// Sets OPENAI_API_KEY, OPENAI_BASE_URL and OPENAI_MODEL for each test and restores them after it;
/// the tests of one class never run in parallel.
/// </summary>
public sealed class OpenAITranslatorTests : IDisposable
{
    /// <summary>
    /// The saved map and Dispose both iterate this list, so a variable added here is also restored.
    /// </summary>
    private static readonly string[] Variables = ["OPENAI_API_KEY", "OPENAI_BASE_URL", "OPENAI_MODEL"];

    /// <summary>
    /// Field initializers run before the constructor body, so this captures the values from before
    /// the test; an unset variable is stored as null.
    /// </summary>
    private readonly Dictionary<string, string?> saved = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    public OpenAITranslatorTests()
    {
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", "http://127.0.0.1:5080/v1");
        // With the model cleared, the first test expects the default model gpt-4o-mini in the
        // request.
        Environment.SetEnvironmentVariable("OPENAI_MODEL", null);
    }

    public void Dispose()
    {
        // Setting a saved null deletes the variable, so one that was unset before the test is
        // unset again afterwards.
        foreach (var (name, value) in saved)
            Environment.SetEnvironmentVariable(name, value);
    }

    [Fact]
    public async Task Posts_one_prompt_to_the_configured_endpoint_and_cleans_the_reply()
    {
        // The reply text is padded with spaces and wrapped in curly quotes; the test expects both
        // removed, leaving just Hola.
        var handler = new RecordingHandler(() => Reply("""{"output":[{"type":"message","content":[{"type":"output_text","text":" “Hola” "}]}]}"""));

        var result = await new OpenAITranslator(new HttpClient(handler)).TranslateAsync(Request("Hello there", "英文"));

        Assert.True(result.IsSuccess);
        Assert.Equal("Hola", result.Value!.TranslatedText);
        // Exactly one request means the whole message goes out as one prompt; the URL is the base
        // URL with /responses appended, and the input ends with the Message: line followed by the
        // text.
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("Bearer test-key", request.Headers.Authorization!.ToString());
        Assert.Equal("http://127.0.0.1:5080/v1/responses", request.RequestUri!.ToString());
        using var json = JsonDocument.Parse(body);
        Assert.Equal("gpt-4o-mini", json.RootElement.GetProperty("model").GetString());
        Assert.EndsWith("Message:\nHello there", json.RootElement.GetProperty("input").GetString());
    }

    [Fact]
    public async Task A_top_level_output_text_wins()
    {
        // Both a top-level output_text and a nested output item are present, and the top-level
        // value is the one expected.
        var handler = new RecordingHandler(() => Reply("""{"output_text":"top","output":[{"content":[{"text":"nested"}]}]}"""));

        var result = await new OpenAITranslator(new HttpClient(handler)).TranslateAsync(Request("Hello", "英文"));

        Assert.Equal("top", result.Value!.TranslatedText);
    }

    [Fact]
    public async Task Returns_without_a_request_when_the_key_is_missing_or_the_text_is_already_Chinese()
    {
        var handler = new RecordingHandler(() => Reply("{}"));
        var translator = new OpenAITranslator(new HttpClient(handler));

        // The key is still set here, so this early return comes from the text already containing a
        // Chinese character, not from a missing key.
        var chinese = await translator.TranslateAsync(Request("ok好的", "中文"));
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
        var withoutKey = await translator.TranslateAsync(Request("Hello", "英文"));

        Assert.Equal("ok好的", chinese.Value!.TranslatedText);
        Assert.False(withoutKey.IsSuccess);
        Assert.Contains("OPENAI_API_KEY", withoutKey.ErrorMessage);
        // Neither call reached the handler.
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task Japanese_with_kanji_is_still_sent_for_Chinese()
    {
        var handler = new RecordingHandler(() => Reply("""{"output_text":"今天有会议。"}"""));

        // Japanese text that shares Han characters with Chinese still needs translating, so one
        // request is sent and its reply used.
        var result = await new OpenAITranslator(new HttpClient(handler)).TranslateAsync(Request("今日は会議があります。", "中文"));

        Assert.Equal("今天有会议。", result.Value!.TranslatedText);
        Assert.Single(handler.Requests);
    }

    /// <summary>
    /// Rows cover an HTTP error status, a body that is not JSON, JSON with an empty output array,
    /// and a thrown connection error, each mapped to its own message.
    /// </summary>
    [Theory]
    [InlineData(500, "{}", "OpenAI 翻译失败：HTTP 500。请检查 API Key、额度或稍后重试。")]
    [InlineData(200, "not json", "翻译服务返回了无法识别的数据，请稍后重试。")]
    [InlineData(200, """{"output":[]}""", "翻译服务未返回译文，请稍后重试。")]
    [InlineData(null, null, "无法连接翻译服务，请检查网络后重试。")]
    public async Task Every_failure_comes_back_as_a_failure_message(int? status, string? body, string error)
    {
        // With no status the handler throws HttpRequestException instead of answering, and the
        // test expects a failure Result rather than an exception.
        var handler = new RecordingHandler(() => status is null
            ? throw new HttpRequestException("unreachable")
            : Reply(body!, (HttpStatusCode)status));

        var result = await new OpenAITranslator(new HttpClient(handler)).TranslateAsync(Request("Hello", "英文"));

        Assert.False(result.IsSuccess);
        Assert.Equal(error, result.ErrorMessage);
    }

    [Fact]
    public async Task ValidateConfiguration_needs_the_key()
    {
        var translator = new OpenAITranslator(new HttpClient());
        var settings = new Dictionary<string, string>();

        // The same empty settings pass while the key variable is set and fail once it is removed,
        // so validation turns on the environment key.
        Assert.True((await translator.ValidateConfigurationAsync(settings)).IsSuccess);
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
        Assert.False((await translator.ValidateConfigurationAsync(settings)).IsSuccess);
    }

    /// <summary>
    /// Defaults to 200 OK.
    /// </summary>
    private static HttpResponseMessage Reply(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body) };

    /// <summary>
    /// Records each request with its body and answers with the given response.
    /// </summary>
    private sealed class RecordingHandler(Func<HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// Each entry pairs the request with its body, read as a string at send time.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // The body is read during the send so the test can parse it afterwards; the
            // null-forgiving operator means a request with no content would throw here.
            Requests.Add((request, await request.Content!.ReadAsStringAsync(cancellationToken)));

            // The factory runs once per request, so each send gets a new response, or the
            // exception the factory throws.
            return respond();
        }
    }
}
