/*
 * Checks the mock translator directly, with no service in between: each test builds requests
 * through Build and asserts only on the returned Result.
 */
using SyveZa.Translators.Mock;
using static SyveZa.Tests.Build;

namespace SyveZa.Tests;

public class MockTranslatorTests
{
    private readonly MockTranslator translator = new();

    [Fact]
    public async Task Marks_other_text_and_accepts_any_configuration()
    {
        var english = await translator.TranslateAsync(Request("Hello, can we discuss the contract today?", "英文"));
        var chinese = await translator.TranslateAsync(Request("Good night.", "中文"));
        // An empty settings dictionary is enough for validation to succeed.
        var configuration = await translator.ValidateConfigurationAsync(new Dictionary<string, string>());

        // The prefix depends on the target language, with a different bracketed marker for each
        // target, and the original text is kept unchanged after it.
        Assert.Equal("【Mock Translation】Hello, can we discuss the contract today?", english.Value!.TranslatedText);
        Assert.Equal("【模拟中文译文】Good night.", chinese.Value!.TranslatedText);
        Assert.True(configuration.IsSuccess);
    }

    [Fact]
    public async Task Blank_text_fails()
    {
        var result = await translator.TranslateAsync(Request(" ", "中文"));

        Assert.False(result.IsSuccess);
        Assert.Equal("原文不能为空。", result.ErrorMessage);
    }
}
