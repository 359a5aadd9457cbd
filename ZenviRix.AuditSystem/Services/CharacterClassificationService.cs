/*
 * Splits each indexed paragraph into Unicode runes, gives every rune one category, and marks it
 * forbidden when it is visible and an enabled rule or the custom character list matches it. Scan
 * drives the pass. For each paragraph it stores a normalized copy with its mapping, then calls
 * Classify, IsVisible and ResolveEnabledRuleId on every rune and records the rune's position,
 * category, rule and locator. Positions are UTF-16 offsets into the paragraph's original text. One
 * normalizer instance handles both the custom list and the scanned runes, so the two are compared
 * in the same normalized form.
 */
using ZenviRix.AuditSystem.Models;
using System.Text;

namespace ZenviRix.AuditSystem.Services;

public sealed class CharacterClassificationService
{
    /// <summary>
    /// Used by Scan and ResolveEnabledRuleId. The constructor creates its own instance when none is
    /// passed, so this field is never null.
    /// </summary>
    private readonly TextNormalizationService _normalizer;
    public CharacterClassificationService(TextNormalizationService? normalizer = null)
    {
        _normalizer = normalizer ?? new TextNormalizationService();
    }

    /// <summary>
    /// Paragraphs flagged IsInToc are skipped unless the setting includes them. A skipped paragraph
    /// adds no items, is not counted and gets no normalized entry, so the later sensitive-term pass
    /// never sees it either.
    /// </summary>
    public CharacterScanResult Scan(DocumentAuditIndex documentIndex, OtherRuleSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentIndex);
        ArgumentNullException.ThrowIfNull(settings);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var characters = new List<CharacterScanItem>();
        var normalizedParagraphs = new Dictionary<string, NormalizedTextResult>(StringComparer.OrdinalIgnoreCase);
        // Custom characters go through the same NormalizeRune call as scanned runes so the two can
        // compare equal. A null text counts as empty, and repeated characters collapse in the set.
        var customCharacters = settings.CheckCustomSpecialCharacters
            ? (settings.CustomSpecialCharactersText ?? string.Empty).EnumerateRunes()
                .Select(rune => _normalizer.NormalizeRune(rune).Value).ToHashSet()
            : new HashSet<int>();
        var inspectedParagraphs = 0;
        foreach (var paragraph in documentIndex.ParagraphNodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!settings.IncludeTableOfContentsInCharacterChecks && paragraph.IsInToc)
            {
                continue;
            }
            inspectedParagraphs++;
            normalizedParagraphs[paragraph.NodeId] = _normalizer.NormalizeWithMapping(paragraph.OriginalText);
            // This offset counts UTF-16 code units, not runes. For "a", U+20000 and "b" the items
            // start at 0, 1 and 3, because the middle rune takes two units.
            var originalIndex = 0;
            foreach (var rune in paragraph.OriginalText.EnumerateRunes())
            {
                var category = Classify(rune);
                var visible = IsVisible(category, rune);
                // An invisible rune, such as a listed whitespace character, can still get a rule
                // ID through the custom list. The item then keeps MatchedRuleId, but IsForbidden
                // stays false and the audit skips it.
                var ruleId = ResolveEnabledRuleId(category, rune, settings, customCharacters);
                // Every rune gets an item, allowed or not. The locator's issue code is the rule ID
                // plus "_CHARACTER" only when a rule matched; otherwise it is empty.
                characters.Add(new CharacterScanItem
                {
                    OriginalCharacter = rune.ToString(),
                    CodePoint = rune.Value,
                    OriginalIndex = originalIndex,
                    Utf16Length = rune.Utf16SequenceLength,
                    NormalizedCharacter = _normalizer.NormalizeRune(rune).ToString(),
                    Category = category,
                    IsVisible = visible,
                    IsForbidden = visible && ruleId.Length > 0,
                    MatchedRuleId = ruleId,
                    SourcePart = paragraph.SourcePart,
                    NodeId = paragraph.NodeId,
                    CharacterStart = originalIndex,
                    CharacterLength = rune.Utf16SequenceLength,
                    AnchorText = rune.ToString(),
                    Locator = documentIndex.CreateLocator(paragraph, originalIndex, rune.Utf16SequenceLength, ruleId, ruleId.Length == 0 ? string.Empty : $"{ruleId}_CHARACTER", LocationConfidence.Exact),
                    ParagraphNode = paragraph
                });
                originalIndex += rune.Utf16SequenceLength;
            }
        }
        stopwatch.Stop();
        // VisibleCharacterCount covers every item, forbidden or not. The elapsed time includes
        // normalization as well as classification.
        return new CharacterScanResult
        {
            Characters = characters,
            ParagraphCount = inspectedParagraphs,
            VisibleCharacterCount = characters.Count(item => item.IsVisible),
            ScanDuration = stopwatch.Elapsed,
            NormalizedParagraphs = normalizedParagraphs,
            DocumentIndex = documentIndex
        };
    }

    /// <summary>
    /// The first test that matches wins, so reordering the tests changes results. Zero-width values
    /// are tested before any Unicode category test. Full-width digits and circled numbers are
    /// tested before the final Digit test, which would otherwise accept values reported as
    /// DecimalDigitNumber or OtherNumber.
    /// </summary>
    public CharacterCategory Classify(Rune rune)
    {
        var value = rune.Value;
        if (IsZeroWidth(value))
        {
            return CharacterCategory.ZeroWidthCharacter;
        }

        var category = Rune.GetUnicodeCategory(rune);
        // Tab, line feed and carriage return have the Control category, so they become
        // ControlCharacter here even though Rune.IsWhiteSpace below would accept them.
        if (category == System.Globalization.UnicodeCategory.Control)
        {
            return CharacterCategory.ControlCharacter;
        }
        if (category is System.Globalization.UnicodeCategory.SpaceSeparator or
            System.Globalization.UnicodeCategory.LineSeparator or
            System.Globalization.UnicodeCategory.ParagraphSeparator ||
            Rune.IsWhiteSpace(rune))
        {
            return CharacterCategory.Whitespace;
        }
        if (value is >= '０' and <= '９')
        {
            return CharacterCategory.FullWidthDigit;
        }
        if (value is >= 'ａ' and <= 'ｚ' || value is >= 'Ａ' and <= 'Ｚ')
        {
            return CharacterCategory.FullWidthLatinLetter;
        }
        if (IsCircledNumber(value))
        {
            return CharacterCategory.CircledNumber;
        }
        if (value is >= 'Ⅰ' and <= 'ↈ')
        {
            return CharacterCategory.RomanNumeral;
        }
        if (IsArrow(value))
        {
            return CharacterCategory.ArrowSymbol;
        }
        if (BulletSymbols.Contains(value))
        {
            return CharacterCategory.BulletSymbol;
        }
        if (UnitSymbols.Contains(value))
        {
            return CharacterCategory.UnitSymbol;
        }
        // This runs before the currency and math checks, so '$', '+' and '<' become
        // EnglishPunctuation and never reach CurrencySymbol or MathematicalSymbol.
        if (EnglishPunctuation.Contains(value))
        {
            return CharacterCategory.EnglishPunctuation;
        }
        if (category == System.Globalization.UnicodeCategory.CurrencySymbol)
        {
            return CharacterCategory.CurrencySymbol;
        }
        if (IsMathematical(value, category))
        {
            return CharacterCategory.MathematicalSymbol;
        }
        // The 0xFE10–0xFE6F range is tested only after the currency and math checks, so any value
        // in it that .NET reports as currency or math is classified there first.
        if (ChinesePunctuation.Contains(value) || value is >= 0xFE10 and <= 0xFE6F)
        {
            return CharacterCategory.ChinesePunctuation;
        }
        if (IsChinese(value))
        {
            return CharacterCategory.Chinese;
        }
        if (value is >= '0' and <= '9' ||
            category == System.Globalization.UnicodeCategory.DecimalDigitNumber ||
            category == System.Globalization.UnicodeCategory.OtherNumber)
        {
            return CharacterCategory.Digit;
        }
        if (IsLatinLetter(value))
        {
            return CharacterCategory.LatinLetter;
        }
        // Anything not caught above ends here, for example Cyrillic letters, which fall in none of
        // the ranges.
        return CharacterCategory.OtherSymbol;
    }

    /// <summary>
    /// Whitespace, zero-width and control categories are invisible, and U+00AD is treated as
    /// invisible whatever category is passed in.
    /// </summary>
    public static bool IsVisible(CharacterCategory category, Rune rune)
    {
        return category is not
            (CharacterCategory.Whitespace or
             CharacterCategory.ZeroWidthCharacter or
             CharacterCategory.ControlCharacter) &&
            rune.Value != '\u00AD';
    }

    /// <summary>
    /// Built-in category rules win, and the custom list is checked only when none of them matched.
    /// For example, with the English punctuation check on, '$' reports OTHER_ENGLISH_PUNCTUATION
    /// even if it is listed as custom. With that check off and '$' listed, it reports
    /// OTHER_CUSTOM_SPECIAL_CHARACTER. Categories with no case here, such as Chinese or
    /// LatinLetter, can be flagged only through the custom list.
    /// </summary>
    private string ResolveEnabledRuleId(
        CharacterCategory category,
        Rune rune,
        OtherRuleSettings settings,
        IReadOnlySet<int> customCharacters)
    {
        var ruleId = category switch
        {
            CharacterCategory.EnglishPunctuation when settings.CheckEnglishPunctuation => "OTHER_ENGLISH_PUNCTUATION",
            CharacterCategory.Digit when settings.CheckArabicDigits => "OTHER_ARABIC_DIGIT",
            CharacterCategory.FullWidthDigit when settings.CheckFullWidthDigits => "OTHER_FULLWIDTH_DIGIT",
            CharacterCategory.FullWidthLatinLetter when settings.CheckFullWidthLatinLetters => "OTHER_FULLWIDTH_LATIN_LETTER",
            CharacterCategory.ArrowSymbol when settings.CheckArrowSymbols => "OTHER_ARROW_SYMBOL",
            CharacterCategory.CircledNumber when settings.CheckCircledNumbers => "OTHER_CIRCLED_NUMBER",
            CharacterCategory.RomanNumeral when settings.CheckRomanNumerals => "OTHER_ROMAN_NUMERAL",
            CharacterCategory.BulletSymbol when settings.CheckBulletSymbols => "OTHER_BULLET_SYMBOL",
            CharacterCategory.MathematicalSymbol when settings.CheckMathematicalSymbols => "OTHER_MATHEMATICAL_SYMBOL",
            CharacterCategory.CurrencySymbol when settings.CheckCurrencySymbols => "OTHER_CURRENCY_SYMBOL",
            CharacterCategory.UnitSymbol when settings.CheckUnitSymbols => "OTHER_UNIT_SYMBOL",
            _ => string.Empty
        };
        if (ruleId.Length > 0 || !settings.CheckCustomSpecialCharacters)
        {
            return ruleId;
        }
        return customCharacters.Contains(_normalizer.NormalizeRune(rune).Value) ? "OTHER_CUSTOM_SPECIAL_CHARACTER" : string.Empty;
    }

    /// <summary>
    /// Holds the ASCII punctuation from the string plus eight further code points, stored as ints
    /// so rune values can be looked up directly.
    /// </summary>
    private static readonly HashSet<int> EnglishPunctuation = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~".Select(character => (int)character).Concat([8216, 8217, 8220, 8221, 8211, 8212, 8230, 183]).ToHashSet();
    private static readonly HashSet<int> ChinesePunctuation = [12289,12290,12296,12297,12298,12299,12300,12301,12302,12303,12304,12305,12308,12309,12310,12311,12312,12313,12314,12315,65281,65288,65289,65292,65294,65306,65307,65311,65339,65341,65371,65373];
    private static readonly HashSet<int> BulletSymbols = [8226,8227,8259,8268,8269,8729,9632,9633,9642,9643,9679,9675,9702,9744,9745,9746,10003,10004,10007,10008,9670,9671,8251,9733,9734,9651,9650];
    private static readonly HashSet<int> UnitSymbols = [176,8240,8241,8451,8457,8486,8490,8491,13198,13199,13212,13213,13214,13217,13221,13222,13223,13224,13225,13226,13227,13228,13229,13230,13231,13232,13233,13234,13235,13236,13237,13238,13239,13240,13241,13242,13243,13244,13245,13246,13247,13248,13249,13250,13251,13252,13253,13254];

    /// <summary>
    /// In these patterns 'and' binds tighter than 'or', so each '&gt;= x and &lt;= y' pair is one
    /// inclusive range next to the single values.
    /// </summary>
    private static bool IsZeroWidth(int value) => value is 0x00AD or 0x034F or 0x061C or 0x180E or 0x200B or 0x200C or 0x200D or 0x2060 or 0xFEFF or >= 0x200E and <= 0x200F or >= 0x202A and <= 0x202E or >= 0x2061 and <= 0x206F;
    private static bool IsCircledNumber(int value) => value is >= 0x2460 and <= 0x2473 or 0x24EA or >= 0x3251 and <= 0x325F or >= 0x32B1 and <= 0x32BF;
    private static bool IsArrow(int value) => value is >= 0x2190 and <= 0x21FF or >= 0x27F0 and <= 0x27FF or >= 0x2900 and <= 0x297F or >= 0x2B00 and <= 0x2BFF or 0x2794 or 0x2798 or 0x279C or 0x27A1;
    private static bool IsMathematical(int value, System.Globalization.UnicodeCategory category) => value is >= 0x2200 and <= 0x22FF or >= 0x27C0 and <= 0x27EF or >= 0x2980 and <= 0x2AFF or 0x03A6 or 0x03C6 || category == System.Globalization.UnicodeCategory.MathSymbol;
    private static bool IsChinese(int value) => value is >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x3134F;
    private static bool IsLatinLetter(int value) => value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= 0x00C0 and <= 0x024F or >= 0x1E00 and <= 0x1EFF;
}
