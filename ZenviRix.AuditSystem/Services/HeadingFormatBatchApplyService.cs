using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public sealed class HeadingBatchApplyRequest
{
    /// <summary>
    /// Level number 1 to 6, not a zero-based index.
    /// </summary>
    public int SourceLevel { get; init; } = 1;

    public IReadOnlyList<int> TargetLevels { get; init; } = [];

    public HeadingBatchFormatProperty Properties { get; init; }

    /// <summary>
    /// Off by default: recognition conditions and numbering are level-specific, so a plain format
    /// copy leaves them alone.
    /// </summary>
    public bool IncludeRecognitionAndNumbering { get; init; }
}

/// <summary>
/// What one Apply changed: the target level numbers and their values from before the apply.
/// </summary>
public sealed class HeadingBatchApplySnapshot
{
    public IReadOnlyList<int> TargetLevels { get; init; } = [];

    public HeadingBatchFormatProperty Properties { get; init; }

    public bool IncludeRecognitionAndNumbering { get; init; }

    /// <summary>
    /// Copies of the target levels taken before the apply, in the order of TargetLevels.
    /// </summary>
    public IReadOnlyList<HeadingLevelRuleSettings> PreviousLevels { get; init; } = [];
}

/// <summary>
/// Copies chosen format properties from one heading level to others, and undoes such a copy.
/// Each check flag travels with its value, so a copied rule is checked on the target exactly as on
/// the source.
/// </summary>
public static class HeadingFormatBatchApplyService
{
    public static HeadingBatchApplySnapshot Apply(HeadingRuleSettings settings, HeadingBatchApplyRequest request)
    {
        // The source level is skipped if ticked as a target; copying a level onto itself changes nothing.
        var targetLevels = request.TargetLevels
            .Where(level => level != request.SourceLevel)
            .Distinct()
            .Order()
            .ToArray();
        if (targetLevels.Length == 0)
        {
            throw new InvalidOperationException("请至少选择一个不同于源级别的目标标题级别。");
        }

        if (request.Properties == HeadingBatchFormatProperty.None && !request.IncludeRecognitionAndNumbering)
        {
            throw new InvalidOperationException("请至少选择一项需要应用的格式。");
        }

        var source = settings.GetLevel(request.SourceLevel - 1);
        var previousLevels = new List<HeadingLevelRuleSettings>();
        foreach (var level in targetLevels)
        {
            var target = settings.GetLevel(level - 1);
            var previous = new HeadingLevelRuleSettings(level);
            Copy(target, previous, ~HeadingBatchFormatProperty.None, true);
            previousLevels.Add(previous);
            Copy(source, target, request.Properties, request.IncludeRecognitionAndNumbering);
        }

        return new HeadingBatchApplySnapshot
        {
            TargetLevels = targetLevels,
            Properties = request.Properties,
            IncludeRecognitionAndNumbering = request.IncludeRecognitionAndNumbering,
            PreviousLevels = previousLevels,
        };
    }

    /// <summary>
    /// Restores only what the apply copied; edits made since to other properties stay.
    /// </summary>
    public static void Undo(HeadingRuleSettings settings, HeadingBatchApplySnapshot snapshot)
    {
        for (var index = 0; index < snapshot.TargetLevels.Count; index++)
        {
            Copy(snapshot.PreviousLevels[index], settings.GetLevel(snapshot.TargetLevels[index] - 1), snapshot.Properties, snapshot.IncludeRecognitionAndNumbering);
        }
    }

    private static void Copy(HeadingLevelRuleSettings source, HeadingLevelRuleSettings target, HeadingBatchFormatProperty properties, bool includeRecognitionAndNumbering)
    {
        if (properties.HasFlag(HeadingBatchFormatProperty.FontName))
        {
            target.CheckFontName = source.CheckFontName;
            target.FontName = source.FontName;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.FontSize))
        {
            target.CheckFontSize = source.CheckFontSize;
            target.FontSize = source.FontSize;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.FontColor))
        {
            target.CheckFontColor = source.CheckFontColor;
            target.FontColor = source.FontColor;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.Bold))
        {
            target.CheckBold = source.CheckBold;
            target.BoldRequirement = source.BoldRequirement;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.Italic))
        {
            target.DisallowItalic = source.DisallowItalic;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.Underline))
        {
            target.DisallowUnderline = source.DisallowUnderline;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.Alignment))
        {
            target.CheckAlignment = source.CheckAlignment;
            target.Alignment = source.Alignment;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.LineSpacing))
        {
            target.CheckLineSpacing = source.CheckLineSpacing;
            target.LineSpacingType = source.LineSpacingType;
            target.LineSpacingValue = source.LineSpacingValue;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.SpaceBefore))
        {
            target.CheckSpaceBefore = source.CheckSpaceBefore;
            target.SpaceBefore = source.SpaceBefore;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.SpaceAfter))
        {
            target.CheckSpaceAfter = source.CheckSpaceAfter;
            target.SpaceAfter = source.SpaceAfter;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.LeftIndent))
        {
            target.CheckLeftIndent = source.CheckLeftIndent;
            target.LeftIndent = source.LeftIndent;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.RightIndent))
        {
            target.CheckRightIndent = source.CheckRightIndent;
            target.RightIndent = source.RightIndent;
        }

        if (properties.HasFlag(HeadingBatchFormatProperty.FirstLineIndent))
        {
            target.CheckFirstLineIndent = source.CheckFirstLineIndent;
            target.FirstLineIndent = source.FirstLineIndent;
        }

        // MappedStylesText stays with its level: it names the level's own Word styles.
        if (includeRecognitionAndNumbering)
        {
            target.RecognitionMode = source.RecognitionMode;
            target.RecognitionValue = source.RecognitionValue;
            target.UseWordStyleMappings = source.UseWordStyleMappings;
            target.UseOutlineLevel = source.UseOutlineLevel;
            target.UseNumberingLevel = source.UseNumberingLevel;
            target.UseNumberingPattern = source.UseNumberingPattern;
        }
    }
}
