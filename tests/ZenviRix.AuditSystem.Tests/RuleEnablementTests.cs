/*
 * Tests RuleEnablementViewModel against RuleEnablementService, whose switches live in one file
 * shared by the whole process. The constructor keeps that file's bytes, and Dispose puts them
 * back, or deletes the file if none existed. Dispose then re-initializes the service so its
 * in-memory switches match the file again. The view model's callback counts how many change
 * notifications it raises.
 */
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.ViewModels;

namespace ZenviRix.AuditSystem.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other test, because the
/// switch file is shared.
/// </summary>
[CollectionDefinition(nameof(RuleEnablementTests), DisableParallelization = true)]
public class RuleEnablementCollection;

/// <summary>
/// The switches are process-wide and saved under the user's local data folder, so these tests run
/// alone and put the saved file back afterwards.
/// </summary>
[Collection(nameof(RuleEnablementTests))]
public sealed class RuleEnablementTests : IDisposable
{
    private readonly string _configPath = RuleEnablementService.CurrentConfigurationPath;
    private readonly byte[]? _savedConfig;
    private readonly string _exportPath = Path.Combine(Path.GetTempPath(), $"enablement-{Guid.NewGuid():N}.json");
    private int _changes;

    public RuleEnablementTests()
    {
        // A null value records that no file existed, so Dispose deletes any file the test creates.
        _savedConfig = File.Exists(_configPath) ? File.ReadAllBytes(_configPath) : null;
    }

    public void Dispose()
    {
        if (_savedConfig is null) { if (File.Exists(_configPath)) File.Delete(_configPath); }
        else File.WriteAllBytes(_configPath, _savedConfig);
        File.Delete(_exportPath);
        RuleEnablementService.Initialize();
    }

    [Fact]
    public void Switches_AreSavedExportedAndImportedAgain()
    {
        var viewModel = new RuleEnablementViewModel(() => _changes++);
        var role = viewModel.Rules.Single(item => item.RuleId == "IDENTITY_ROLE");
        var toggled = !role.IsEnabled;
        role.IsEnabled = toggled;

        viewModel.Save();
        // Re-initializing reads the saved file back, and an empty warning means it loaded cleanly.
        // The fallback passed to IsEnabled is the opposite of the expected value, so the assert
        // passes only if the stored switch is read.
        Assert.Equal(string.Empty, RuleEnablementService.Initialize().WarningMessage);
        Assert.Equal(toggled, RuleEnablementService.IsEnabled("IDENTITY_ROLE", !toggled));

        viewModel.Export(_exportPath);
        viewModel.Rules.Single(item => item.RuleId == "IDENTITY_ROLE").IsEnabled = !toggled;
        // Flipping the switch after export and then importing must restore the exported value.
        viewModel.Import(_exportPath);

        Assert.Equal(toggled, viewModel.Rules.Single(item => item.RuleId == "IDENTITY_ROLE").IsEnabled);
        Assert.Equal(3, viewModel.Rules.Count);
        Assert.Equal(3, _changes);
    }

    [Fact]
    public void Import_OfAnUnmanagedRule_FailsAndKeepsTheCurrentSwitches()
    {
        var viewModel = new RuleEnablementViewModel(() => _changes++);
        viewModel.Rules.Single(item => item.RuleId == "IDENTITY_CONTACT").IsEnabled = true;
        // TABLE_FONT_NAME is not one of the switches the view model manages, so the import must
        // throw InvalidDataException.
        File.WriteAllText(_exportPath, """
            {"Rules":[{"RuleId":"TABLE_FONT_NAME","Enabled":false,"ModifiedAt":"2024-01-01T00:00:00+00:00"}]}
            """);

        Assert.Throws<InvalidDataException>(() => viewModel.Import(_exportPath));

        // After the failed import, the service still reports the contact switch set through the
        // view model, and no extra change was signalled.
        Assert.True(RuleEnablementService.IsEnabled("IDENTITY_CONTACT", false));
        Assert.Equal(1, _changes);
    }
}
