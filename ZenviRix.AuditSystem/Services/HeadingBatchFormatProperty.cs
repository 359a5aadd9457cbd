/*
 * Bit flags for heading properties. Each member has its own bit, so FontName | Bold is 1 + 8 = 9,
 * and None is zero.
 */
namespace ZenviRix.AuditSystem.Services;

[Flags]
public enum HeadingBatchFormatProperty
{
    None = 0,
    FontName = 1 << 0,
    FontSize = 1 << 1,
    FontColor = 1 << 2,
    Bold = 1 << 3,
    Italic = 1 << 4,
    Underline = 1 << 5,
    Alignment = 1 << 6,
    LineSpacing = 1 << 7,
    SpaceBefore = 1 << 8,
    SpaceAfter = 1 << 9,
    LeftIndent = 1 << 10,
    RightIndent = 1 << 11,
    FirstLineIndent = 1 << 12
}
