/*
 * Checks that HeadingFormatBatchApplyService.Apply copies only the chosen properties, together
 * with their check switches, from a source heading level to the other target levels. Apply returns
 * a snapshot that Undo uses to restore just those properties, leaving later unrelated edits alone.
 * A request that would change nothing must throw and leave the settings untouched.
 */
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Tests;

public class HeadingFormatBatchApplyTests
{
    [Fact]
    public void Apply_CopiesChosenPropertiesToTargets_AndUndoRestoresOnlyThose()
    {
        var settings = new HeadingRuleSettings();
        settings.Level1.CheckFontName = true;
        settings.Level1.FontName = "楷体";
        settings.Level1.CheckBold = true;
        settings.Level1.BoldRequirement = "不加粗";
        settings.Level1.FontSize = "二号";

        // The targets [3, 1, 2] include the source level 1, which is dropped; the rest come back
        // sorted as [2, 3].
        var snapshot = HeadingFormatBatchApplyService.Apply(settings, new HeadingBatchApplyRequest
        {
            SourceLevel = 1,
            TargetLevels = [3, 1, 2],
            Properties = HeadingBatchFormatProperty.FontName | HeadingBatchFormatProperty.Bold,
        });

        Assert.Equal([2, 3], snapshot.TargetLevels);
        Assert.True(settings.Level3.CheckFontName);
        Assert.Equal("楷体", settings.Level3.FontName);
        Assert.Equal("不加粗", settings.Level2.BoldRequirement);
        // FontSize was not a chosen property, so level 2 keeps its default 小三 instead of the
        // source's 二号, and its recognition value is untouched.
        Assert.Equal("小三", settings.Level2.FontSize);
        Assert.Equal("标题 2", settings.Level2.RecognitionValue);

        // An edit made after the apply to a property the batch did not touch survives the undo.
        settings.Level2.Alignment = "右对齐";
        HeadingFormatBatchApplyService.Undo(settings, snapshot);

        Assert.False(settings.Level3.CheckFontName);
        // Undo brings back the defaults: level 3 returns to 黑体 with the font check off, and level
        // 2 returns to 加粗.
        Assert.Equal("黑体", settings.Level3.FontName);
        Assert.Equal("加粗", settings.Level2.BoldRequirement);
        Assert.Equal("右对齐", settings.Level2.Alignment);
    }

    [Fact]
    public void Apply_RejectsARequestWithNothingToChange()
    {
        var settings = new HeadingRuleSettings();
        settings.Level1.FontName = "楷体";

        // The first request targets only the source level, and the second selects no property;
        // both must throw, and level 2 keeps 黑体 afterwards.
        Assert.Throws<InvalidOperationException>(() => HeadingFormatBatchApplyService.Apply(settings,
            new HeadingBatchApplyRequest { SourceLevel = 1, TargetLevels = [1], Properties = HeadingBatchFormatProperty.FontName }));
        Assert.Throws<InvalidOperationException>(() => HeadingFormatBatchApplyService.Apply(settings,
            new HeadingBatchApplyRequest { SourceLevel = 1, TargetLevels = [2] }));
        Assert.Equal("黑体", settings.Level2.FontName);
    }
}
