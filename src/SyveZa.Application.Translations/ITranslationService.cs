using SyveZa.Domain.Chats;
using SyveZa.Domain.Common;
using SyveZa.Domain.Translations;

namespace SyveZa.Application.Translations;

/// <summary>
/// 翻译应用服务接口。
/// </summary>
public interface ITranslationService
{
    /// <summary>
    /// 翻译指定聊天消息。
    /// </summary>
    Task<Result<TranslationResult>> TranslateMessageAsync(
        ChatMessage message,
        string? sourceLanguage,
        string targetLanguage,
        string translatorName,
        bool bypassCache = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 清空内存翻译缓存。
    /// </summary>
    void ClearCache();
}
