/*
 * Gathers all heading configuration in one object: the recognition options, a list of
 * style-to-level mappings, and one HeadingLevelRuleSettings for each level 1 to 6. Each of these
 * is created when the container is created and exposed get-only, so callers always edit the same
 * instances. GetLevel lets code loop over the levels by a zero-based index.
 */
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models;

public sealed class HeadingRecognitionSettings : ObservableObject
{
    private bool _reportUnknownHeadingCandidates = true;

    public bool ReportUnknownHeadingCandidates
    {
        get => _reportUnknownHeadingCandidates;
        set => SetProperty(ref _reportUnknownHeadingCandidates, value);
    }

    private bool _treatUnknownHeadingAsBody;

    public bool TreatUnknownHeadingAsBody
    {
        get => _treatUnknownHeadingAsBody;
        set => SetProperty(ref _treatUnknownHeadingAsBody, value);
    }
}

/// <summary>
/// A plain holder with no validation. HeadingLevel defaults to 0 and is not range-checked here.
/// </summary>
public sealed class HeadingStyleMapping
{
    public string StyleId { get; set; } = string.Empty;

    public string StyleName { get; set; } = string.Empty;

    public int HeadingLevel { get; set; }
}

public class HeadingRuleSettings
{
    public HeadingRecognitionSettings RecognitionSettings { get; } = new();

    public List<HeadingStyleMapping> StyleMappings { get; } = [];

    public HeadingLevelRuleSettings Level1 { get; } = new HeadingLevelRuleSettings(1);
    public HeadingLevelRuleSettings Level2 { get; } = new HeadingLevelRuleSettings(2);
    public HeadingLevelRuleSettings Level3 { get; } = new HeadingLevelRuleSettings(3);
    public HeadingLevelRuleSettings Level4 { get; } = new HeadingLevelRuleSettings(4);
    public HeadingLevelRuleSettings Level5 { get; } = new HeadingLevelRuleSettings(5);
    public HeadingLevelRuleSettings Level6 { get; } = new HeadingLevelRuleSettings(6);

    /// <summary>
    /// Takes a zero-based index, while LevelNumber is one-based. GetLevel(0) returns Level1,
    /// GetLevel(5) returns Level6, and 6 or -1 throws. GetLevel(x.LevelNumber - 1) returns x
    /// itself.
    /// </summary>
    public HeadingLevelRuleSettings GetLevel(int index) => index switch
    {
        0 => Level1,
        1 => Level2,
        2 => Level3,
        3 => Level4,
        4 => Level5,
        5 => Level6,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownFields { get; set; }
}
