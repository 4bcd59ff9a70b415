// dotnet run --project example -- <Mock|OpenAI> <target language> <message>...
// Translates each message in order through one TranslationService, so a repeat comes from the cache.
using SyveZa.Application.Translations;
using SyveZa.Domain.Chats;
using SyveZa.Translators.Abstractions;
using SyveZa.Translators.Mock;
using SyveZa.Translators.OpenAI;

ITranslator translator = args[0] switch
{
    "Mock" => new MockTranslator(),
    "OpenAI" => new OpenAITranslator(new HttpClient()),
    _ => throw new ArgumentException($"Unknown translator: {args[0]}")
};
var service = new TranslationService(translator);

for (var index = 2; index < args.Length; index++)
{
    var message = new ChatMessage
    {
        Id = $"example-{index - 1}",
        ConversationId = "example",
        SenderName = "example",
        OriginalText = args[index]
    };

    var result = await service.TranslateMessageAsync(message, null, args[1], translator.Metadata.Name);

    Console.WriteLine(result.IsSuccess
        ? $"{result.Value!.TranslatorName} | fromCache={result.Value.FromCache} | {result.Value.DetectedSourceLanguage} -> {result.Value.TargetLanguage} | {result.Value.TranslatedText}"
        : result.ErrorMessage);
}
