/*
 * Converts full-width ASCII forms and the ideographic space to half-width one rune at a time, and
 * records for each rune its UTF-16 start and length in both the original and the normalized text,
 * so that positions found in normalized text can be mapped back to the source.
 */
using System.Text;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 全宽文本规范化服务。
/// </summary>
public sealed class TextNormalizationService
{
    public NormalizedTextResult NormalizeWithMapping(string text)
    {
        // A null input is treated as empty, which yields empty text and no mappings.
        var source = text ?? string.Empty;
        var builder = new StringBuilder(source.Length);
        var mappings = new List<OriginalIndexMapping>();
        var originalStart = 0;

        foreach (var rune in source.EnumerateRunes())
        {
            var normalized = NormalizeRune(rune);
            var normalizedStart = builder.Length;
            builder.Append(normalized.ToString());
            mappings.Add(new OriginalIndexMapping
            {
                NormalizedStart = normalizedStart,
                NormalizedLength = normalized.Utf16SequenceLength,
                OriginalStart = originalStart,
                OriginalLength = rune.Utf16SequenceLength
            });
            // Offsets count UTF-16 units, so a surrogate-pair rune advances the original position
            // by 2.
            originalStart += rune.Utf16SequenceLength;
        }

        return new NormalizedTextResult
        {
            OriginalText = source,
            NormalizedText = builder.ToString(),
            IndexMappings = mappings
        };
    }

    public string NormalizeForMatching(string text)
        => NormalizeWithMapping(text).NormalizedText;

    public Rune NormalizeRune(Rune rune)
    {
        var value = rune.Value;
        if (value == 0x3000)
        {
            return new Rune(' ');
        }

        // Subtracting 0xFEE0 maps U+FF01–U+FF5E onto U+0021–U+007E; for example U+FF21 (full-width
        // A) becomes U+0041 'A'. Every rewritten rune stays one UTF-16 unit, so normalized and
        // original lengths match.
        if (value is >= 0xFF01 and <= 0xFF5E)
        {
            return new Rune(value - 0xFEE0);
        }

        return rune;
    }
}
