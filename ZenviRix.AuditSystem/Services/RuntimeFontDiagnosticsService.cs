/*
 * Writes one diagnostic line for each character checked by the table font rule. The line gives
 * where the character sits, the fonts set on its run, the font slot and font that were chosen, and
 * whether an issue was raised. Lines always go to the debug log and, while a capture is open, also
 * to the collection given to BeginCapture. The capture target is kept in an AsyncLocal, so it
 * follows the calling flow into the audit call, and disposing the returned scope restores whatever
 * target was active before.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 真实审核执行路径上的逐字符字体来源诊断。
/// 只记录格式字段，不输出审核对象的正文。
/// </summary>
public static class RuntimeFontDiagnosticsService
{
    /// <summary>
    /// Holds the sink that was active when capture began. Dispose puts it back once and later calls
    /// do nothing, so nested captures unwind to the outer one.
    /// </summary>
    private sealed class CaptureScope(Action<string>? previous) : IDisposable
    {
        private readonly Action<string>? _previous = previous;
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CaptureSink.Value = _previous;
        }
    }

    /// <summary>
    /// AsyncLocal keeps each logical call flow's sink separate, so two audits running at once do
    /// not write into each other's lists.
    /// </summary>
    private static readonly AsyncLocal<Action<string>?> CaptureSink = new();

    /// <summary>
    /// The sink is the collection's Add method, so lines go straight into the caller's list. The
    /// caller must dispose the returned scope to stop capturing.
    /// </summary>
    public static IDisposable BeginCapture(ICollection<string> target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var previous = CaptureSink.Value;
        CaptureSink.Value = target.Add;
        return new CaptureScope(previous);
    }

    /// <summary>
    /// Matches only superscript two (U+00B2) and superscript three (U+00B3).
    /// </summary>
    public static bool IsTargetSuperscript(ResolvedVisibleCharacterFormatting character)
    {
        var codePoint = character.CodePoint;
        return codePoint is 0x00B2 or 0x00B3;
    }

    /// <summary>
    /// Matches printable ASCII from ! to ~, so spaces and all non-ASCII characters are left out.
    /// </summary>
    public static bool IsWesternFontDiagnosticTarget(
        ResolvedVisibleCharacterFormatting character)
    {
        var codePoint = character.CodePoint;
        return codePoint is >= 0x0021 and <= 0x007E;
    }

    public static void LogTableFontCharacter(
        ResolvedVisibleCharacterFormatting character,
        string expectedFont,
        bool issueGenerated)
    {
        var isSuperscript = IsTargetSuperscript(character);
        if (!isSuperscript && !IsWesternFontDiagnosticTarget(character))
        {
            return;
        }

        var runFonts = character.SourceRun?.RunProperties?.RunFonts;
        var paragraph = character.SourceRun?.Ancestors<Paragraph>().FirstOrDefault();
        var table = paragraph?.Ancestors<Table>().FirstOrDefault();
        var locator = character.Locator;
        var message =
            (isSuperscript ? "上标字体运行路径：" : "表格西文字体运行路径：") +
            "RuleId=TABLE_FONT_NAME;IssueCode=TABLE_FONT_NAME_VIOLATION;SourcePart=" +
            character.SourcePart + ";" +
            $"TableIndex={locator?.TableIndex ?? -1};" +
            $"RowIndex={locator?.RowIndex ?? -1};" +
            $"CellIndex={locator?.CellIndex ?? -1};" +
            $"ParagraphIndex={locator?.CellParagraphIndex ?? character.ParagraphIndex};" +
            $"RunIndex={character.RunIndex};" +
            "Character=" + character.Character + ";" +
            "UnicodeCodePoint=" + character.UnicodeCodePoint + ";" +
            $"CharacterStart={character.CharacterStart};" +
            $"CharacterLength={character.CharacterLength};" +
            "RFonts.ascii=" + Value(runFonts?.Ascii?.Value) + ";" +
            "RFonts.hAnsi=" + Value(runFonts?.HighAnsi?.Value) + ";" +
            "RFonts.eastAsia=" + Value(runFonts?.EastAsia?.Value) + ";" +
            "RFonts.cs=" + Value(runFonts?.ComplexScript?.Value) + ";" +
            "RFonts.asciiTheme=" + Attribute(runFonts, "asciiTheme") + ";" +
            "RFonts.hAnsiTheme=" + Attribute(runFonts, "hAnsiTheme") + ";" +
            "RFonts.eastAsiaTheme=" + Attribute(runFonts, "eastAsiaTheme") + ";" +
            "RFonts.csTheme=" + Attribute(runFonts, "cstheme") + ";" +
            "RFonts.hint=" + Attribute(runFonts, "hint") + ";" +
            $"CharacterCategory={character.CharacterCategory};" +
            "SelectedFontSlot=" + character.SelectedFontSlot + ";" +
            "EffectiveFontName=" + character.FontName + ";" +
            "EffectiveFontSource=" + Source(character.FontSlotSource) + ";" +
            "CharacterStyle=" + Value(character.SourceRun?.RunProperties?.RunStyle?.Val?.Value) + ";" +
            "ParagraphStyle=" + Value(paragraph?.ParagraphProperties?.ParagraphStyleId?.Val?.Value) + ";" +
            "TableStyle=" + Value(table?.TableProperties?.TableStyle?.Val?.Value) + ";" +
            $"Confidence={character.Confidence};" +
            "ExpectedFont=" + expectedFont + ";" +
            $"IssueGenerated={issueGenerated};" +
            "IssueService=TableFormatAuditService;IssueMethod=AuditFontName;ResolverPath=EffectiveFormattingResolver.ResolveVisibleCharacterFormatting";
        AppLogService.WriteDebug(message);
        // Goes to the capture sink only when one is open in this flow.
        CaptureSink.Value?.Invoke(message);
    }

    /// <summary>
    /// Joins the source fields with slashes into one field of the message.
    /// </summary>
    private static string Source(FormattingSourceInfo source)
    {
        return $"{source.SourceType}/{source.Description}/Style={source.StyleId}/" +
            $"Depth={source.InheritanceDepth}/Diagnostic={source.Diagnostic}";
    }

    private static string Value(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "<none>" : value.Trim();
    }

    private static string Attribute(OpenXmlElement? element, string localName)
    {
        if (element == null)
        {
            return "<none>";
        }

        foreach (var attribute in element.GetAttributes())
        {
            if (attribute.LocalName.Equals(
                    localName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return Value(attribute.Value);
            }
        }

        return "<none>";
    }
}
