using SyveZa.Domain.Common;
using SyveZa.Domain.Translations;

namespace SyveZa.Translators.Abstractions;

/// <summary>
/// 翻译器接口。
/// </summary>
public interface ITranslator
{
    /// <summary>
    /// 翻译器描述信息。
    /// </summary>
    TranslatorMetadata Metadata { get; }

    /// <summary>
    /// 翻译指定请求。
    /// </summary>
    Task<Result<TranslationResult>> TranslateAsync(
        TranslationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 校验翻译器配置。
    /// </summary>
    Task<Result<bool>> ValidateConfigurationAsync(
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken = default);
}
