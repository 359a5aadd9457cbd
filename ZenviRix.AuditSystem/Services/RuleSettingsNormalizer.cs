/*
 * Cleans a rule set in place after loading. It trims text fields, rewrites term lists as one
 * distinct entry per line, and drops heading style mappings that are out of range or empty. It
 * also clamps the model size and removes duplicate and whitespace characters from the custom
 * special-character list. DisableRemovedRules runs last, so the listed checks end up off whatever
 * the file contained, and leftover keys for them are removed from the unknown-field dictionaries.
 */
using System.Text;
using System.Text.Json;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class RuleSettingsNormalizer
{
    public static void Normalize(AuditRuleSet rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        rules.Basic.ProjectName = Trim(rules.Basic.ProjectName);
        rules.Basic.PageNumberFontName = Trim(rules.Basic.PageNumberFontName);
        rules.Body.FontName = Trim(rules.Body.FontName);
        rules.Table.FontName = Trim(rules.Table.FontName);
        rules.Other.TocFontName = Trim(rules.Other.TocFontName);

        // Changes made through the loop variable reach the rule set only because the heading
        // levels are reference types; the compiler rejects such assignments on struct iteration
        // variables.
        foreach (var level in new[]
        {
            rules.Heading.Level1,
            rules.Heading.Level2,
            rules.Heading.Level3,
            rules.Heading.Level4,
            rules.Heading.Level5,
            rules.Heading.Level6
        })
        {
            level.FontName = Trim(level.FontName);
            level.RecognitionValue = Trim(level.RecognitionValue);
            level.MappedStylesText = NormalizeTermText(level.MappedStylesText);
        }

        // The loop runs from the end so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (var index = rules.Heading.StyleMappings.Count - 1; index >= 0; index--)
        {
            var mapping = rules.Heading.StyleMappings[index];
            mapping.StyleId = Trim(mapping.StyleId);
            mapping.StyleName = Trim(mapping.StyleName);
            // A mapping is dropped when its level is outside 1 to 6, or when both its ID and name
            // are empty after trimming. For example, level 7 is removed, and level 2 with an empty
            // ID but name "Heading 2" is kept.
            if (mapping.HeadingLevel is < 1 or > 6 ||
                mapping.StyleId.Length == 0 && mapping.StyleName.Length == 0)
            {
                rules.Heading.StyleMappings.RemoveAt(index);
            }
        }

        var terms = ParseSensitiveTerms(rules.Other.SensitiveTermsText);
        rules.Other.SensitiveTermsText = string.Join(Environment.NewLine, terms);
        rules.Other.CustomSpecialCharactersText =
            NormalizeDistinctRunes(rules.Other.CustomSpecialCharactersText);

        rules.Entity.BidderName = Trim(rules.Entity.BidderName);
        rules.Entity.CompanyTermsText = NormalizeTermText(rules.Entity.CompanyTermsText);
        rules.Entity.CompanyShortNamesText = NormalizeTermText(rules.Entity.CompanyShortNamesText);
        rules.Entity.PersonTermsText = NormalizeTermText(rules.Entity.PersonTermsText);
        rules.Entity.ProjectTermsText = NormalizeTermText(rules.Entity.ProjectTermsText);
        rules.Entity.HonorTermsText = NormalizeTermText(rules.Entity.HonorTermsText);
        rules.Entity.CertificateTermsText = NormalizeTermText(rules.Entity.CertificateTermsText);
        rules.Entity.CustomTermsText = NormalizeTermText(rules.Entity.CustomTermsText);
        rules.Entity.WhiteListText = NormalizeTermText(rules.Entity.WhiteListText);
        rules.Entity.ModelDirectory = Trim(rules.Entity.ModelDirectory);
        // Clamps to 1–512, so 0 becomes 1 and 1000 becomes 512.
        rules.Entity.MaximumModelSizeMb = Math.Clamp(rules.Entity.MaximumModelSizeMb, 1, 512);
        rules.Basic.GlobalFormattingProhibitions.ApplyToAllSupportedScopes();
        // This call must stay last, because it overrides values that the earlier steps may have
        // set.
        DisableRemovedRules(rules);
    }

    private static void DisableRemovedRules(AuditRuleSet rules)
    {
        // Each switch below is forced off and some related values are reset to fixed defaults, so
        // a loaded file cannot turn these checks back on.
        rules.Table.DisallowRowBreakAcrossPages = false;

        rules.Image.CheckLinkedImages = false;
        rules.Image.CheckAlternativeText = false;
        rules.Image.CheckImageTitle = false;
        rules.Image.CheckHeaderFooterImages = false;
        rules.Image.CheckPossibleLogo = false;
        rules.Image.CheckImageMetadata = false;
        // Also removes alternate key names, so that variants of a removed setting do not stay
        // behind in the unknown-field dictionary.
        RemoveUnknownFields(rules.Image.UnknownFields,
            "CheckLinkedImages", "CheckAlternativeText", "CheckImageTitle",
            "CheckHeaderFooterImages", "CheckPossibleLogo", "CheckImageMetadata",
            "CheckExif", "CheckExifXmp", "CheckGpsMetadata", "CheckImageAuthorCopyright");

        rules.Other.CheckComments = false;
        rules.Other.CheckTrackedChanges = false;
        rules.Other.CheckHiddenText = false;
        rules.Other.CheckWhiteText = false;
        rules.Other.CheckTinyFont = false;
        rules.Other.TinyFontThreshold = "5";
        rules.Other.CheckHyperlinks = false;
        rules.Other.CheckLocalFilePaths = false;
        rules.Other.CheckBookmarks = false;
        rules.Other.CheckFields = false;
        rules.Other.CheckFootnotesEndnotes = false;
        rules.Other.CheckTextBoxes = false;
        rules.Other.CheckAuthorProperty = false;
        rules.Other.CheckCompanyProperty = false;
        rules.Other.CheckLastSavedByProperty = false;
        rules.Other.CheckTemplatePath = false;
        rules.Other.CheckSensitiveTerms = false;
        rules.Other.SensitiveTermsText = string.Empty;
        rules.Other.CheckCoverIdentity = false;
        rules.Other.CheckTocUpdated = false;
        rules.Other.DisallowTocHyperlinks = false;
        rules.Other.CheckTocFontName = false;
        rules.Other.TocFontName = "宋体";
        rules.Other.CheckTocFontSize = false;
        rules.Other.TocFontSize = "小四";
        RemoveUnknownFields(rules.Other.UnknownFields,
            "CheckComments", "CheckTrackedChanges", "CheckHiddenText", "CheckWhiteText",
            "CheckTinyFont", "TinyFontThreshold", "CheckHyperlinks", "CheckLocalFilePaths",
            "CheckBookmarks", "CheckFields", "CheckFootnotesEndnotes", "CheckFootnotes",
            "CheckEndnotes", "CheckTextBoxes", "CheckTextBox", "CheckShapeText",
            "CheckAuthorProperty", "CheckDocumentAuthor", "CheckAuthor", "CheckCompanyProperty",
            "CheckDocumentCompany", "CheckCompany", "CheckLastSavedByProperty",
            "CheckLastSavedBy", "CheckLastModifier", "CheckTemplatePath",
            "CheckAttachedTemplate", "CheckDocumentTemplate", "CheckSensitiveTerms",
            "SensitiveTermsText", "CheckSensitiveWords", "EnableSensitiveTerms",
            "SensitiveWords", "SensitiveWordText", "CustomSensitiveTerms",
            "CheckCoverIdentity", "CheckTocUpdated", "DisallowTocHyperlinks",
            "CheckTocHyperlinks", "CheckTocFontName", "TocFontName",
            "CheckTocFontSize", "TocFontSize");

        rules.Entity.CheckDocumentProperties = false;
        rules.Entity.CheckRevisionTraces = false;
        rules.Entity.CheckExistingComments = false;
        rules.Entity.CheckEmbeddedObjectMetadata = false;
        RemoveUnknownFields(rules.Entity.UnknownFields,
            "CheckDocumentProperties", "CheckRevisionTraces", "CheckExistingComments",
            "CheckEmbeddedObjectMetadata", "CheckWordComments", "CheckComments",
            "CheckTrackedChanges", "CheckRevisionRecords", "CheckImageMetadata",
            "CheckImageLogo", "CheckEmbeddedObjectMetadata");
    }

    /// <summary>
    /// Matching ignores case, and duplicate names in the list are harmless because they go into a
    /// set.
    /// </summary>
    private static void RemoveUnknownFields(Dictionary<string, JsonElement>? fields, params string[] names)
    {
        if (fields is null || fields.Count == 0)
        {
            return;
        }

        var removedNames = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        // The matching keys are copied with ToArray first, because removing entries while
        // enumerating Keys would throw.
        foreach (var name in fields.Keys.Where(removedNames.Contains).ToArray())
        {
            fields.Remove(name);
        }
    }

    /// <summary>
    /// Splits on ASCII and full-width commas and semicolons, CR, LF and "|", trims each part, and
    /// keeps the first spelling of case-insensitive duplicates. For example, "Alpha,
    /// beta；ALPHA|\r\n gamma" gives Alpha, beta, gamma.
    /// </summary>
    public static IReadOnlyList<string> ParseSensitiveTerms(string? text)
    {
        return (text ?? string.Empty)
            .Split([',', '，', ';', '；', '\r', '\n', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A null value becomes an empty string, so later Length checks never see null.
    /// </summary>
    private static string Trim(string? value) => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Any accepted separator in the input comes out as one entry per line, so the stored text
    /// always has the same layout.
    /// </summary>
    private static string NormalizeTermText(string? value) =>
        string.Join(Environment.NewLine, ParseSensitiveTerms(value));

    /// <summary>
    /// Enumerating runes keeps surrogate pairs whole. Whitespace is dropped and only the first
    /// occurrence of each character is kept, in its original order; for example, "a b a€" becomes
    /// "ab€".
    /// </summary>
    private static string NormalizeDistinctRunes(string? value)
    {
        var builder = new StringBuilder();
        var seen = new HashSet<int>();
        foreach (var rune in (value ?? string.Empty).EnumerateRunes())
        {
            if (!Rune.IsWhiteSpace(rune) && seen.Add(rune.Value))
            {
                builder.Append(rune.ToString());
            }
        }

        return builder.ToString();
    }
}
