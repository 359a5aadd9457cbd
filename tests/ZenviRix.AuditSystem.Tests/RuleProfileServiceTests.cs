/*
 * Saves a RuleProfileDocument with RuleProfileService, loads it again by ProfileId, and checks its
 * name, rules, file path and catalog entry; the finally block deletes the profile. A name made
 * only of whitespace must be refused before any file is written.
 */
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Tests;

public class RuleProfileServiceTests
{
    [Fact]
    public void SavedProfileLoadsAgainWithItsRules()
    {
        var document = new RuleProfileDocument { ProfileName = "测试方案" };
        document.Rules.Table.CheckFontName = true;
        document.Rules.Table.FontName = "仿宋_GB2312";
        try
        {
            var summary = RuleProfileService.Save(document);
            var loaded = RuleProfileService.Load(document.ProfileId);

            // The summary returned by Save must point at the same path that GetProfileFilePath
            // computes for the id.
            Assert.Equal(summary.FilePath, RuleProfileService.GetProfileFilePath(document.ProfileId));
            Assert.Equal("测试方案", loaded.ProfileName);
            Assert.True(loaded.Rules.Table.CheckFontName);
            Assert.Equal("仿宋_GB2312", loaded.Rules.Table.FontName);
            Assert.Contains(RuleProfileService.GetCatalog().Profiles, item => item.ProfileId == document.ProfileId);
        }
        finally
        {
            RuleProfileService.Delete(document.ProfileId);
        }
    }

    [Fact]
    public void ProfileWithoutNameIsNotSaved()
    {
        // A single space counts as an empty name.
        var document = new RuleProfileDocument { ProfileName = " " };

        var error = Assert.Throws<InvalidDataException>(() => RuleProfileService.Save(document));

        Assert.Equal("ProfileName不能为空。", error.Message);
        // The failed save must leave no profile file behind.
        Assert.False(File.Exists(RuleProfileService.GetProfileFilePath(document.ProfileId)));
    }
}
