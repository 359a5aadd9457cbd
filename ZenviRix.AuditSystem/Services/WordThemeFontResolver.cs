/*
 * Reads a Word document's theme part once, at construction. It caches the major and minor fonts
 * for the East Asian, Latin and complex-script slots, and the color scheme as six-digit hex RGB
 * keyed by element name. To resolve a run's font for a slot, an explicit font name on RunFonts
 * wins; otherwise the run's theme attribute is mapped to the cached major or minor font.
 * Resolve(fonts, text) picks the slot from the run text, the ResolveDefault methods return the
 * minor theme fonts, and TryResolveColor looks up a cached color and applies tint and shade. When
 * there is no theme part or its XML is blank or fails to parse, the caches stay empty, so theme
 * lookups give null fonts and TryResolveColor returns false.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

internal sealed class WordThemeFontResolver
{
    /// <summary>
    /// Chooses which cached major/minor pair ResolveThemeValue reads; Ascii and HighAnsi both fall
    /// to the Latin pair.
    /// </summary>
    private enum FontSlot
    {
        EastAsia,
        Ascii,
        HighAnsi,
        ComplexScript
    }

    /// <summary>
    /// FontName is null when nothing resolved, and IsTheme is true only when the name came from the
    /// theme cache. ThemeReference holds the raw theme value or a fixed minor label, and
    /// SelectedSlot names the attribute that produced the result. A default value has all fields
    /// null or false.
    /// </summary>
    internal readonly record struct ThemeFontResult(
        string? FontName,
        bool IsTheme,
        string? ThemeReference,
        string? SelectedSlot);

    private readonly string? _majorEastAsiaFont;
    private readonly string? _minorEastAsiaFont;
    private readonly string? _majorLatinFont;
    private readonly string? _minorLatinFont;
    private readonly string? _majorComplexFont;
    private readonly string? _minorComplexFont;
    /// <summary>
    /// Color scheme entries keyed case-insensitively by element local name, such as dk1 or accent1,
    /// with values as six uppercase hex digits.
    /// </summary>
    private readonly Dictionary<string, string> _colors = new(StringComparer.OrdinalIgnoreCase);

    public WordThemeFontResolver(MainDocumentPart mainPart)
    {
        ArgumentNullException.ThrowIfNull(mainPart);
        var themePart = mainPart.ThemePart;
        if (themePart is null)
        {
            return;
        }

        // Only InvalidOperationException, XmlException and IOException are caught and logged; any
        // other exception escapes the constructor.
        try
        {
            using var stream = themePart.GetStream(FileMode.Open, FileAccess.Read);
            using var reader = new StreamReader(stream);
            var xml = reader.ReadToEnd();
            // Blank theme XML returns early, leaving every font null and no colors.
            if (string.IsNullOrWhiteSpace(xml))
            {
                return;
            }

            var document = XDocument.Parse(xml);
            XNamespace drawing = "http://schemas.openxmlformats.org/drawingml/2006/main";
            // Only the first majorFont and minorFont are used; if either is missing, its fonts
            // stay null because the helpers accept null elements.
            var majorFont = document.Descendants(drawing + "majorFont").FirstOrDefault();
            var minorFont = document.Descendants(drawing + "minorFont").FirstOrDefault();
            _majorEastAsiaFont = ResolveEastAsiaFont(majorFont, drawing);
            _minorEastAsiaFont = ResolveEastAsiaFont(minorFont, drawing);
            _majorLatinFont = ReadTypeface(majorFont?.Element(drawing + "latin"));
            _minorLatinFont = ReadTypeface(minorFont?.Element(drawing + "latin"));
            _majorComplexFont = ReadTypeface(majorFont?.Element(drawing + "cs"));
            _minorComplexFont = ReadTypeface(minorFont?.Element(drawing + "cs"));

            var colorScheme = document.Descendants(drawing + "clrScheme").FirstOrDefault();
            if (colorScheme is not null)
            {
                // Each child of clrScheme wraps one color element whose lastClr is read before
                // val. A system color therefore contributes its last computed RGB, while srgbClr
                // contributes its val. Values that are not six hex digits are skipped.
                foreach (var element in colorScheme.Elements())
                {
                    var colorElement = element.Elements().FirstOrDefault();
                    var value = (string?)colorElement?.Attribute("lastClr") ?? (string?)colorElement?.Attribute("val");
                    if (TryNormalizeRgb(value, out var rgb))
                    {
                        _colors[element.Name.LocalName] = rgb;
                    }
                }
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or XmlException or IOException)
        {
            AppLogService.WriteDebug("Word主题定义损坏，已回退到显式格式和文档默认格式。", exception);
        }
    }

    public string? Resolve(RunFonts? fonts) => Resolve(fonts, string.Empty);

    /// <summary>
    /// Picks one slot from the run text: East Asian text wins, then complex script, then any code
    /// point above 0x7F selects hAnsi, otherwise ascii. For example, "café" contains U+00E9, so if
    /// neither helper check matches, it resolves through hAnsi.
    /// </summary>
    public string? Resolve(RunFonts? fonts, string? text)
    {
        if (fonts is null)
        {
            return null;
        }

        if (EffectiveFormattingResolver.ContainsEastAsiaText(text))
        {
            return ResolveEastAsia(fonts).FontName;
        }

        if (EffectiveFormattingResolver.ContainsComplexScriptText(text))
        {
            return ResolveComplexScript(fonts).FontName;
        }

        // The comparison with true turns null text into false, so null text takes the ascii
        // branch.
        return text?.EnumerateRunes().Any(rune => rune.Value > 0x7F) == true
            ? ResolveHighAnsi(fonts).FontName
            : ResolveAscii(fonts).FontName;
    }

    public ThemeFontResult ResolveEastAsia(RunFonts fonts)
    {
        // A blank or whitespace explicit name counts as absent. The theme value is then read first
        // as a raw attribute matched case-insensitively by local name, and only then from the
        // typed property's enum name.
        var explicitName = Normalize(fonts.EastAsia?.Value);
        if (explicitName is not null)
        {
            return new ThemeFontResult(explicitName, false, null, "eastAsia");
        }

        var themeValue = GetAttribute(fonts, "eastAsiaTheme") ?? fonts.EastAsiaTheme?.Value.ToString();
        return ResolveThemeValue(themeValue, FontSlot.EastAsia, "eastAsiaTheme");
    }

    public ThemeFontResult ResolveAscii(RunFonts fonts)
    {
        var explicitName = Normalize(fonts.Ascii?.Value);
        if (explicitName is not null)
        {
            return new ThemeFontResult(explicitName, false, null, "ascii");
        }

        var themeValue = GetAttribute(fonts, "asciiTheme") ?? fonts.AsciiTheme?.Value.ToString();
        return ResolveThemeValue(themeValue, FontSlot.Ascii, "asciiTheme");
    }

    public ThemeFontResult ResolveHighAnsi(RunFonts fonts)
    {
        var explicitName = Normalize(fonts.HighAnsi?.Value);
        if (explicitName is not null)
        {
            return new ThemeFontResult(explicitName, false, null, "hAnsi");
        }

        var themeValue = GetAttribute(fonts, "hAnsiTheme") ?? fonts.HighAnsiTheme?.Value.ToString();
        return ResolveThemeValue(themeValue, FontSlot.HighAnsi, "hAnsiTheme");
    }

    /// <summary>
    /// Tries ascii first and falls back to hAnsi only when ascii gave no name, including when its
    /// theme reference points at a font the theme lacks.
    /// </summary>
    public ThemeFontResult ResolveLatin(RunFonts fonts)
    {
        var ascii = ResolveAscii(fonts);
        return ascii.FontName is null ? ResolveHighAnsi(fonts) : ascii;
    }

    public ThemeFontResult ResolveComplexScript(RunFonts fonts)
    {
        var explicitName = Normalize(fonts.ComplexScript?.Value);
        if (explicitName is not null)
        {
            return new ThemeFontResult(explicitName, false, null, "cs");
        }

        // The raw lookup name is cstheme, but matching ignores case, so the cstheme attribute is
        // still found; the result is labelled csTheme.
        var themeValue = GetAttribute(fonts, "cstheme") ?? fonts.ComplexScriptTheme?.Value.ToString();
        return ResolveThemeValue(themeValue, FontSlot.ComplexScript, "csTheme");
    }

    /// <summary>
    /// Defaults always use the minor fonts; IsTheme is false and FontName null when the theme
    /// lacked that font.
    /// </summary>
    public ThemeFontResult ResolveDefaultEastAsia() =>
        new(_minorEastAsiaFont, _minorEastAsiaFont is not null, "minorEastAsia", "minorEastAsia");

    public ThemeFontResult ResolveDefaultAscii() =>
        new(_minorLatinFont, _minorLatinFont is not null, "minorAscii", "minorAscii");

    /// <summary>
    /// hAnsi and ascii defaults share the minor Latin font and differ only in their labels.
    /// </summary>
    public ThemeFontResult ResolveDefaultHighAnsi() =>
        new(_minorLatinFont, _minorLatinFont is not null, "minorHAnsi", "minorHAnsi");

    public ThemeFontResult ResolveDefaultLatin() => ResolveDefaultAscii();

    public ThemeFontResult ResolveDefaultComplexScript() =>
        new(_minorComplexFont, _minorComplexFont is not null, "minorBidi", "minorBidi");

    /// <summary>
    /// Theme names like text1 or background1 are first mapped to scheme keys. With no such color,
    /// including when no theme loaded, this returns false and rgb stays empty.
    /// </summary>
    public bool TryResolveColor(string? themeReference, string? tint, string? shade, out string rgb)
    {
        rgb = string.Empty;
        var key = NormalizeThemeColorKey(themeReference);
        if (!_colors.TryGetValue(key, out var baseRgb))
        {
            return false;
        }

        rgb = ApplyTintAndShade(baseRgb, tint, shade);
        return true;
    }

    private ThemeFontResult ResolveThemeValue(
        string? themeValue,
        FontSlot slot,
        string selectedSlot)
    {
        // Removing underscores and hyphens and lowering case makes forms such as minorEastAsia,
        // minor_east_asia and the typed enum's ToString text all compare alike.
        var normalized = (themeValue ?? string.Empty)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToLowerInvariant();
        if (normalized.Length == 0)
        {
            return default;
        }

        // Only the words major and minor matter, because the caller's slot picks the cached pair.
        // For example, minorHAnsi passed in the ascii slot returns the minor Latin font. A value
        // containing both words counts as major, and one containing neither returns default.
        var major = normalized.Contains("major", StringComparison.Ordinal);
        var minor = normalized.Contains("minor", StringComparison.Ordinal);
        if (!major && !minor)
        {
            return default;
        }

        var fontName = slot switch
        {
            FontSlot.EastAsia => major ? _majorEastAsiaFont : _minorEastAsiaFont,
            FontSlot.ComplexScript => major ? _majorComplexFont : _minorComplexFont,
            _ => major ? _majorLatinFont : _minorLatinFont
        };
        // ThemeReference keeps the raw, unnormalized theme value.
        return new ThemeFontResult(
            fontName,
            fontName is not null,
            themeValue,
            selectedSlot);
    }

    /// <summary>
    /// Maps the text, background, dark, light and hyperlink aliases to clrScheme element names;
    /// other names pass through lower-cased, which still matches because _colors ignores case. For
    /// example, Text_1 becomes text1 and then dk1. Hyphens are not removed here.
    /// </summary>
    private static string NormalizeThemeColorKey(string? value)
    {
        var normalized = (value ?? string.Empty)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToLowerInvariant();
        return normalized switch
        {
            "text1" or "dark1" or "dk1" => "dk1",
            "background1" or "light1" or "lt1" => "lt1",
            "text2" or "dark2" or "dk2" => "dk2",
            "background2" or "light2" or "lt2" => "lt2",
            "hyperlink" or "hlink" => "hlink",
            "followedhyperlink" or "folhlink" => "folHlink",
            _ => normalized
        };
    }

    /// <summary>
    /// Shade multiplies each channel by shade/255 first, then tint moves it toward 255 by tint/255
    /// of the remaining gap. Example: channel 0x80 with shade 0x80 gives 128*128/255 ≈ 64.25. Tint
    /// 0x40 then adds (255−64.25)*64/255 ≈ 47.87, giving 112.12, which rounds to 0x70.
    /// </summary>
    private static string ApplyTintAndShade(string rgb, string? tintText, string? shadeText)
    {
        // Input that is not six hex digits is returned unchanged.
        if (!TryNormalizeRgb(rgb, out var normalized))
        {
            return rgb;
        }

        var tint = ParseHexByte(tintText, 0);
        var shade = ParseHexByte(shadeText, 255);
        byte[] channels =
        [
            byte.Parse(normalized[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
        ];
        for (var index = 0; index < channels.Length; index++)
        {
            var value = (double)channels[index];
            // Blank tint or shade text skips that step; unparsable non-blank text falls back to 0
            // and 255, which leave the channel unchanged.
            if (!string.IsNullOrWhiteSpace(shadeText))
            {
                value *= shade / 255d;
            }
            if (!string.IsNullOrWhiteSpace(tintText))
            {
                value += (255d - value) * tint / 255d;
            }
            channels[index] = (byte)Math.Clamp((int)Math.Round(value), 0, 255);
        }
        // Produces six uppercase hex digits with no leading #.
        return string.Concat(channels.Select(channel => channel.ToString("X2")));
    }

    /// <summary>
    /// Out-of-range hex values clamp into 0..255, so "1FF" becomes 255.
    /// </summary>
    private static int ParseHexByte(string? text, int defaultValue) =>
        int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, 0, 255)
            : defaultValue;

    /// <summary>
    /// Falls back to the ea element's typeface when no Hans font entry has a non-blank typeface,
    /// and returns null if neither exists.
    /// </summary>
    private static string? ResolveEastAsiaFont(XElement? fontGroup, XNamespace drawing)
    {
        if (fontGroup is null)
        {
            return null;
        }

        // Word主题可同时声明拉丁、英文、日文、朝鲜文和中文字体。
        // 这里必须定向读取简体中文字体节点，不能误取日文或文档自身字体。
        return fontGroup
                .Elements(drawing + "font")
                .Where(element => string.Equals(
                    (string?)element.Attribute("script"),
                    "Hans",
                    StringComparison.OrdinalIgnoreCase))
                .Select(ReadTypeface)
                .FirstOrDefault(value => value is not null)
            ?? ReadTypeface(fontGroup.Element(drawing + "ea"));
    }

    /// <summary>
    /// A missing element, a missing attribute or a blank typeface all yield null.
    /// </summary>
    private static string? ReadTypeface(XElement? element) => Normalize((string?)element?.Attribute("typeface"));

    private static string? Normalize(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Strips whitespace and leading # signs, uppercases, and accepts exactly six hex digits; rgb
    /// holds the cleaned text even when false is returned.
    /// </summary>
    private static bool TryNormalizeRgb(string? value, out string rgb)
    {
        rgb = (value ?? string.Empty).Trim().TrimStart('#').ToUpperInvariant();
        return rgb.Length == 6 && rgb.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Matches the local name case-insensitively across namespaces; when nothing matches, the
    /// default attribute has no value, so null is returned.
    /// </summary>
    private static string? GetAttribute(OpenXmlElement element, string localName)
    {
        var attribute = element.GetAttributes().FirstOrDefault(
            item => item.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(attribute.Value) ? null : attribute.Value;
    }
}
