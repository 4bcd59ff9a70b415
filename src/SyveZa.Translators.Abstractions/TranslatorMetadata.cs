/*
 * Describes one translator: four identifying strings that every instance must set, plus flags for
 * needing an API key, auto-detection and streaming.
 */
namespace SyveZa.Translators.Abstractions;

/// <summary>
/// 翻译器描述信息。
/// </summary>
public sealed class TranslatorMetadata
{
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public required string Version { get; init; }
    public required string Provider { get; init; }
    public bool RequiresApiKey { get; init; }
    public bool SupportsAutoDetect { get; init; }
    public bool SupportsStreaming { get; init; }
}
