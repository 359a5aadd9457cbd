/*
 * Checks that each rule setting listed for a section view appears as a binding path somewhere in
 * that view's XAML. The test climbs from the test output folder to the folder holding
 * ZenviRix.sln, loads each listed view from the app project's Views/RuleSections folder, and
 * collects the binding paths its attributes start with. Gaps from all views go into one list, so a
 * single failing run names every unbound setting at once.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ZenviRix.AuditSystem.Tests;

public class RuleSectionBindingTests
{
    /// <summary>
    /// Rule settings by the section view whose controls must bind them, spelled as that view's
    /// bindings are: from its DataContext, nested for the prohibitions, or through the control for
    /// EntitySettings and RecognitionSettings.
    /// </summary>
    private static readonly Dictionary<string, string> PathsByView = new()
    {
        ["BasicRuleView"] = """
            DisallowHeader DisallowFooter DisallowPageNumber CheckContinuousBlankLines CheckContinuousSpaces CheckBlankPages
            CheckPageNumberFormat RequirePageNumber ExcludeCoverPageNumber PageNumberArea PageNumberAlignment PageNumberFormat PageNumberFontSize
            GlobalFormattingProhibitions.DisallowBold GlobalFormattingProhibitions.DisallowItalic GlobalFormattingProhibitions.DisallowUnderline
            GlobalFormattingProhibitions.DisallowCharacterBorder GlobalFormattingProhibitions.DisallowCharacterShading
            GlobalFormattingProhibitions.DisallowSpecialTextEffects GlobalFormattingProhibitions.DisallowColoredText
            GlobalFormattingProhibitions.ApplyToChartText GlobalFormattingProhibitions.ApplyToHeaderFooter GlobalFormattingProhibitions.ApplyToTextBox
            EntitySettings.EnableEntityDetection
            """,
        ["PageRuleView"] = "CheckPaperSize PaperSize",
        ["BodyRuleView"] = "CheckFontSize FontSize CheckFontColor FontColor CheckBold BoldRequirement CheckAlignment Alignment",
        ["TableRuleView"] = """
            CheckFontSize FontSize CheckFontColor FontColor CheckBold BoldRequirement CheckHorizontalAlignment HorizontalAlignment
            CheckVerticalAlignment VerticalAlignment CheckTableAlignment TableAlignment
            """,
        ["BasicAndPageRuleView"] = """
            CheckEnglishPunctuation CheckArabicDigits CheckFullWidthLatinLetters CheckFullWidthDigits CheckArrowSymbols CheckCircledNumbers
            CheckRomanNumerals CheckBulletSymbols CheckMathematicalSymbols CheckCurrencySymbols CheckUnitSymbols
            CheckCustomSpecialCharacters CustomSpecialCharactersText
            """,
        ["HeadingRuleView"] = "CheckLeftIndent CheckRightIndent RecognitionSettings.ReportUnknownHeadingCandidates RecognitionSettings.TreatUnknownHeadingAsBody",
        ["ImageRuleView"] = "EntitySettings.CheckPersonRoles"
    };

    [Fact]
    public void EveryRuleSettingIsBoundInItsSection()
    {
        // Climbs parent folders until one holds ZenviRix.sln; if none does, Parent becomes null at
        // the drive root and the loop throws.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "ZenviRix.sln"))) root = root.Parent!;
        var missing = new List<string>();
        foreach (var (view, paths) in PathsByView)
        {
            var xaml = XDocument.Load(Path.Combine(root.FullName, "ZenviRix.AuditSystem", "Views", "RuleSections", view + ".xaml"));
            // Only attribute values that begin with {Binding are read, with an optional Path=, and
            // only their first path is kept: "{Binding Path=EntitySettings.CheckPersonRoles,
            // Mode=TwoWay}" yields "EntitySettings.CheckPersonRoles".
            var bound = xaml.Descendants().Attributes()
                .Select(attribute => Regex.Match(attribute.Value, @"^\{Binding\s+(?:Path=)?([\w.]+)"))
                .Where(match => match.Success)
                .Select(match => match.Groups[1].Value)
                .ToHashSet();
            // Splitting on null separators splits on any whitespace, including the raw literals'
            // line breaks, and RemoveEmptyEntries drops the gaps between them; each gap is
            // reported as "view.xaml: path".
            missing.AddRange(paths.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Where(path => !bound.Contains(path)).Select(path => $"{view}.xaml: {path}"));
        }

        // On failure the assertion prints the collected list, one entry per missing binding.
        Assert.Empty(missing);
    }
}
