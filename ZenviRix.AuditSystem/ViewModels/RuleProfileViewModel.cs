/*
 * Keeps the shared rule set in AuditRuleStore.Current tied to a named, persisted rule profile, and
 * tracks whether the rules differ from what was last saved. RuleProfileService does the storage.
 * This class holds the catalog shown in Profiles, the current profile's id, name and timestamps,
 * and the dirty flag. Loading, creating, deleting and resetting all go through ApplyRules.
 * ApplyRules copies values into the existing store objects field by field while tracking is
 * suppressed, so the subscriptions made once in the constructor keep working and a load does not
 * count as an edit. Saving builds a document straight from the live store and then records the
 * profile as the last one used.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ZenviRix.AuditSystem.Helpers;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.ViewModels;

public sealed class RuleProfileViewModel : ObservableObject
{
    /// <summary>
    /// True only while ApplyRules copies into the store, so that MarkCurrentRulesChanged ignores
    /// the PropertyChanged events the copy raises.
    /// </summary>
    private bool _suppressChangeTracking;
    private Guid _currentProfileId;
    private string _currentProfileName = "默认规则方案";
    private bool _hasSavedCurrentProfile;
    private bool _hasUnsavedChanges;
    private bool _isProfileOperationBusy;
    private string _statusMessage = "规则方案已就绪";
    /// <summary>
    /// The creation and update times are not exposed as properties. They only travel into documents
    /// built by BuildCurrentDocument, and LoadProfile replaces them from the loaded document.
    /// </summary>
    private DateTimeOffset _createdAt = DateTimeOffset.Now;
    private DateTimeOffset _updatedAt = DateTimeOffset.Now;
    /// <summary>
    /// Incremented on every tracked edit and on every ApplyRules call. It therefore raises a
    /// notification for each change, even when HasUnsavedChanges is already true and its setter
    /// stays silent.
    /// </summary>
    private int _rulesRevision;
    /// <summary>
    /// Holds each settings object that Track subscribed to, in the order AttachChangeTracking
    /// visits them.
    /// </summary>
    private readonly List<INotifyPropertyChanged> _trackedSettings = new();

    public ObservableCollection<RuleProfileSummary> Profiles { get; } = new();

    public RuleProfileViewModel()
    {
        // Subscribes, once per instance, to the objects that exist in AuditRuleStore.Current at
        // this moment. Later code must mutate those same objects rather than replace them, or
        // edits stop marking the rules dirty.
        AttachChangeTracking();
    }

    public Guid CurrentProfileId
    {
        get => _currentProfileId;
        private set => SetProperty(ref _currentProfileId, value);
    }

    public string CurrentProfileName
    {
        get => _currentProfileName;
        private set => SetProperty(ref _currentProfileName, value);
    }

    public bool HasSavedCurrentProfile
    {
        get => _hasSavedCurrentProfile;
        private set => SetProperty(ref _hasSavedCurrentProfile, value);
    }

    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        private set
        {
            if (SetProperty(ref _hasUnsavedChanges, value))
            {
                // ChangeStatusText is computed from this flag, so its notification is raised here,
                // and only when the flag value actually changes.
                OnPropertyChanged(nameof(ChangeStatusText));
            }
        }
    }

    public string ChangeStatusText => HasUnsavedChanges
        ? "当前规则有未保存修改"
        : "当前规则已保存";

    public bool IsProfileOperationBusy
    {
        get => _isProfileOperationBusy;
        set => SetProperty(ref _isProfileOperationBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public int RulesRevision
    {
        get => _rulesRevision;
        private set => SetProperty(ref _rulesRevision, value);
    }

    /// <summary>
    /// Picks the starting profile and returns every warning joined by newlines, or an empty string
    /// when there are none. With a catalog [A, B], a stored last id of B loads B and no stored id
    /// loads A. A stored id C that is not in the catalog loads nothing and keeps the rules already
    /// in the store under a new, unsaved identity. Load and save failures inside this method become
    /// messages instead of exceptions.
    /// </summary>
    public string Initialize()
    {
        var catalog = RuleProfileService.GetCatalog();
        ReplaceCatalog(catalog.Profiles);

        // Catalog warnings come first, then the last-id warning, then the messages added further
        // down.
        var messages = new List<string>(catalog.Warnings);
        var lastProfile = RuleProfileService.LoadLastProfileId();
        if (!string.IsNullOrWhiteSpace(lastProfile.WarningMessage))
        {
            messages.Add(lastProfile.WarningMessage);
        }

        RuleProfileSummary? selectedProfile = null;
        var lastProfileMissing = false;
        // A stored id that matches nothing does not fall back to the first profile. That fallback
        // would replace the settings in the store with another profile's rules.
        if (lastProfile.ProfileId.HasValue)
        {
            selectedProfile = Profiles.FirstOrDefault(profile => profile.ProfileId == lastProfile.ProfileId.Value);
            if (selectedProfile is null)
            {
                lastProfileMissing = true;
                messages.Add("上次使用的规则方案不存在或无法读取，当前规则设置已保留。");
            }
        }

        if (!lastProfileMissing && selectedProfile is null)
        {
            selectedProfile = Profiles.FirstOrDefault();
        }

        if (selectedProfile is not null)
        {
            // LoadProfile reads the document before it applies anything. When that read throws,
            // the store still holds the previous rules, and the catch only gives them a fresh,
            // unsaved identity.
            try
            {
                LoadProfile(selectedProfile);
            }
            catch (Exception ex)
            {
                messages.Add($"规则方案“{selectedProfile.ProfileName}”加载失败，当前设置已保留：{ex.Message}");
                CreateUnsavedCurrentProfile("恢复的当前规则");
            }
        }
        else if (lastProfileMissing || catalog.Warnings.Count > 0)
        {
            CreateUnsavedCurrentProfile("恢复的当前规则");
        }
        else
        {
            CurrentProfileId = Guid.NewGuid();
            CurrentProfileName = "默认规则方案";
            _createdAt = DateTimeOffset.Now;
            try
            {
                SaveCurrent();
            }
            catch (Exception ex)
            {
                messages.Add($"默认规则方案无法写入用户数据目录，当前设置仍可使用但尚未保存：{ex.Message}");
                CreateUnsavedCurrentProfile("默认规则方案");
            }
        }

        return string.Join(Environment.NewLine, messages);
    }

    /// <summary>
    /// Returns null while the current profile is not in the catalog, for example after CreateNew or
    /// after a failed load that produced an unsaved identity.
    /// </summary>
    public RuleProfileSummary? GetCurrentSummary()
    {
        return Profiles.FirstOrDefault(profile => profile.ProfileId == CurrentProfileId);
    }

    /// <summary>
    /// Validation runs before ApplyRules, so an invalid name throws without resetting the rules.
    /// ApplyRules is called with markAsChanged false, and the flag is then set to true by hand.
    /// Without that step, a profile that was never written would look saved.
    /// </summary>
    public void CreateNew(string profileName)
    {
        ValidateProfileName(profileName);
        ApplyRules(new AuditRuleSet(), markAsChanged: false);
        CurrentProfileId = Guid.NewGuid();
        CurrentProfileName = profileName.Trim();
        _createdAt = DateTimeOffset.Now;
        _updatedAt = _createdAt;
        HasSavedCurrentProfile = false;
        HasUnsavedChanges = true;
        StatusMessage = "已新建规则方案，请保存后继续";
    }

    /// <summary>
    /// An empty id is replaced first, so a document is never saved under Guid.Empty. _updatedAt is
    /// set before the document is built so the saved copy carries the new time. If the service
    /// throws, the dirty flag and the catalog stay unchanged and the exception reaches the caller.
    /// </summary>
    public void SaveCurrent()
    {
        if (CurrentProfileId == Guid.Empty)
        {
            CurrentProfileId = Guid.NewGuid();
        }

        _updatedAt = DateTimeOffset.Now;
        // UpsertSummary puts the returned summary first in Profiles and drops the older entry with
        // the same id.
        var summary = RuleProfileService.Save(BuildCurrentDocument());
        UpsertSummary(summary);
        RuleProfileService.SaveLastProfileId(CurrentProfileId);
        HasSavedCurrentProfile = true;
        HasUnsavedChanges = false;
        StatusMessage = $"规则方案“{CurrentProfileName}”保存成功";
    }

    /// <summary>
    /// The new id makes SaveCurrent save the unchanged store rules under an id different from the
    /// profile that was current before. If saving throws, the new id and name remain current with
    /// HasSavedCurrentProfile false.
    /// </summary>
    public void SaveAs(string profileName)
    {
        ValidateProfileName(profileName);
        CurrentProfileId = Guid.NewGuid();
        CurrentProfileName = profileName.Trim();
        _createdAt = DateTimeOffset.Now;
        _updatedAt = _createdAt;
        HasSavedCurrentProfile = false;
        SaveCurrent();
    }

    /// <summary>
    /// Throws ArgumentNullException for null. The service load comes first, so a failed read
    /// changes nothing. After the rules are applied, the document's id, trimmed name and timestamps
    /// become current, and the profile is recorded as last used.
    /// </summary>
    public void LoadProfile(RuleProfileSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        var document = RuleProfileService.Load(summary.ProfileId);
        ApplyRules(document.Rules, markAsChanged: false);
        CurrentProfileId = document.ProfileId;
        CurrentProfileName = document.ProfileName.Trim();
        _createdAt = document.CreatedAt;
        _updatedAt = document.UpdatedAt;
        HasSavedCurrentProfile = true;
        HasUnsavedChanges = false;
        RuleProfileService.SaveLastProfileId(CurrentProfileId);
        StatusMessage = $"已切换到规则方案“{CurrentProfileName}”";
    }

    /// <summary>
    /// The catalog is re-read, and the profile is reloaded by id rather than applied from the
    /// returned document, so the rules applied are the stored ones. First throws
    /// InvalidOperationException if the refreshed catalog lacks the imported id. The import message
    /// overwrites the status that LoadProfile set.
    /// </summary>
    public void Import(string sourceFilePath)
    {
        var document = RuleProfileService.Import(sourceFilePath);
        RefreshCatalog();
        var imported = Profiles.First(profile => profile.ProfileId == document.ProfileId);
        LoadProfile(imported);
        StatusMessage = $"规则方案“{CurrentProfileName}”导入成功";
    }

    /// <summary>
    /// Only the exported document gets the new time. _updatedAt and the dirty flag are unchanged,
    /// so exporting does not count as saving. The document's Rules is the live store object itself.
    /// </summary>
    public void Export(string destinationFilePath)
    {
        var document = BuildCurrentDocument();
        document.UpdatedAt = DateTimeOffset.Now;
        RuleProfileService.Export(document, destinationFilePath);
        StatusMessage = $"规则方案已导出到“{System.IO.Path.GetFileName(destinationFilePath)}”";
    }

    /// <summary>
    /// The id and name are captured first because LoadProfile or the default branch replaces both.
    /// After deletion the first catalog entry becomes current. With an empty catalog, a new default
    /// profile is created and saved, unless that save throws.
    /// </summary>
    public void DeleteCurrent()
    {
        var deletedId = CurrentProfileId;
        var deletedName = CurrentProfileName;
        RuleProfileService.Delete(deletedId);
        RefreshCatalog();
        var nextProfile = Profiles.FirstOrDefault();
        if (nextProfile is not null)
        {
            LoadProfile(nextProfile);
        }
        else
        {
            ApplyRules(new AuditRuleSet(), markAsChanged: false);
            CurrentProfileId = Guid.NewGuid();
            CurrentProfileName = "默认规则方案";
            _createdAt = DateTimeOffset.Now;
            SaveCurrent();
        }

        StatusMessage = $"规则方案“{deletedName}”已删除";
    }

    /// <summary>
    /// Only the in-memory rules change. They are marked unsaved, so the next SaveCurrent writes the
    /// defaults into the current profile.
    /// </summary>
    public void RestoreSystemDefaults()
    {
        ApplyRules(new AuditRuleSet(), markAsChanged: true);
        StatusMessage = "已恢复系统默认规则，尚未保存";
    }

    /// <summary>
    /// Runs for every property change on a tracked settings object. Each call sets the dirty flag
    /// and bumps RulesRevision, so three edits raise the revision by three.
    /// </summary>
    public void MarkCurrentRulesChanged()
    {
        if (_suppressChangeTracking)
        {
            return;
        }

        HasUnsavedChanges = true;
        RulesRevision++;
    }

    /// <summary>
    /// Leaves the rules in the store exactly as they are and gives them a new id and a name marked
    /// unsaved. A later SaveCurrent then saves them under that new id rather than the id of the
    /// profile that failed.
    /// </summary>
    private void CreateUnsavedCurrentProfile(string profileName)
    {
        CurrentProfileId = Guid.NewGuid();
        CurrentProfileName = profileName;
        _createdAt = DateTimeOffset.Now;
        _updatedAt = _createdAt;
        HasSavedCurrentProfile = false;
        HasUnsavedChanges = true;
        StatusMessage = "规则方案读取失败，当前设置已保留且未覆盖原文件";
    }

    /// <summary>
    /// Rules is the AuditRuleStore.Current instance, not a copy, so later edits to the store show
    /// through any document that is still held.
    /// </summary>
    private RuleProfileDocument BuildCurrentDocument()
    {
        return new RuleProfileDocument
        {
            SchemaVersion = RuleProfileMigrationService.CurrentSchemaVersion,
            ApplicationVersion = RuleProfileMigrationService.CurrentApplicationVersion,
            ProfileId = CurrentProfileId,
            ProfileName = CurrentProfileName,
            CreatedAt = _createdAt,
            UpdatedAt = _updatedAt,
            Rules = AuditRuleStore.Current
        };
    }

    private void RefreshCatalog()
    {
        var catalog = RuleProfileService.GetCatalog();
        ReplaceCatalog(catalog.Profiles);
    }

    /// <summary>
    /// Profiles is cleared and refilled in place because the property has no setter, so anyone
    /// holding the collection keeps seeing updates. Each Add raises its own collection
    /// notification.
    /// </summary>
    private void ReplaceCatalog(IEnumerable<RuleProfileSummary> profiles)
    {
        Profiles.Clear();
        foreach (var profile in profiles)
        {
            Profiles.Add(profile);
        }
    }

    /// <summary>
    /// Removes the first entry with the same id and then inserts at index 0. The most recently
    /// saved profile is listed first, and a re-saved profile does not appear twice.
    /// </summary>
    private void UpsertSummary(RuleProfileSummary summary)
    {
        var existing = Profiles.FirstOrDefault(profile => profile.ProfileId == summary.ProfileId);
        if (existing is not null)
        {
            Profiles.Remove(existing);
        }

        Profiles.Insert(0, summary);
    }

    /// <summary>
    /// Normalize receives the source object itself, before the copy. Tracking is suppressed for the
    /// copy and restored in finally, even if a copy step throws. Without the suppression, every
    /// copied field would mark the rules dirty and bump the revision. Afterwards the flag is set
    /// from markAsChanged, and RulesRevision rises once for the whole copy.
    /// </summary>
    private void ApplyRules(AuditRuleSet source, bool markAsChanged)
    {
        RuleSettingsNormalizer.Normalize(source);
        _suppressChangeTracking = true;
        try
        {
            CopyRules(source, AuditRuleStore.Current);
        }
        finally
        {
            _suppressChangeTracking = false;
        }

        HasUnsavedChanges = markAsChanged;
        RulesRevision++;
    }

    /// <summary>
    /// Every value is written into the existing target sub-objects instead of assigning new ones,
    /// which keeps the objects subscribed by AttachChangeTracking in place. A settings property
    /// that is not listed in these Copy methods is not carried over by loads, resets, new profiles
    /// or deletions.
    /// </summary>
    private static void CopyRules(AuditRuleSet source, AuditRuleSet target)
    {
        CopyBasic(source.Basic, target.Basic);
        CopyPage(source.Page, target.Page);
        CopyBody(source.Body, target.Body);
        CopyHeading(source.Heading.Level1, target.Heading.Level1);
        CopyHeading(source.Heading.Level2, target.Heading.Level2);
        CopyHeading(source.Heading.Level3, target.Heading.Level3);
        CopyHeading(source.Heading.Level4, target.Heading.Level4);
        CopyHeading(source.Heading.Level5, target.Heading.Level5);
        CopyHeading(source.Heading.Level6, target.Heading.Level6);
        target.Heading.RecognitionSettings.ReportUnknownHeadingCandidates = source.Heading.RecognitionSettings.ReportUnknownHeadingCandidates;
        target.Heading.RecognitionSettings.TreatUnknownHeadingAsBody = source.Heading.RecognitionSettings.TreatUnknownHeadingAsBody;
        // Mappings are rebuilt as new HeadingStyleMapping instances in the source order, so the
        // store shares no mapping object with the source.
        target.Heading.StyleMappings.Clear();
        foreach (var mapping in source.Heading.StyleMappings)
        {
            target.Heading.StyleMappings.Add(new HeadingStyleMapping
            {
                StyleId = mapping.StyleId,
                StyleName = mapping.StyleName,
                HeadingLevel = mapping.HeadingLevel
            });
        }

        // The UnknownFields dictionaries are copied at each level rather than shared, so changing
        // one rule set's leftover fields does not change the other's.
        target.Heading.UnknownFields = CloneUnknown(source.Heading.UnknownFields);
        CopyTable(source.Table, target.Table);
        CopyImage(source.Image, target.Image);
        CopyOther(source.Other, target.Other);
        CopyEntity(source.Entity, target.Entity);
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    private static void CopyBasic(BasicRuleSettings source, BasicRuleSettings target)
    {
        target.ProjectName = source.ProjectName;
        target.DisallowHeader = source.DisallowHeader;
        target.DisallowFooter = source.DisallowFooter;
        target.DisallowPageNumber = source.DisallowPageNumber;
        target.CheckContinuousBlankLines = source.CheckContinuousBlankLines;
        target.CheckContinuousSpaces = source.CheckContinuousSpaces;
        target.CheckBlankPages = source.CheckBlankPages;
        target.CheckPageCount = source.CheckPageCount;
        target.MaximumPageCount = source.MaximumPageCount;
        target.ExcludeCoverPages = source.ExcludeCoverPages;
        target.CoverPageCount = source.CoverPageCount;
        target.ExcludeTocPages = source.ExcludeTocPages;
        target.TocPageCount = source.TocPageCount;
        target.CheckPageNumberFormat = source.CheckPageNumberFormat;
        target.RequirePageNumber = source.RequirePageNumber;
        target.PageNumberArea = source.PageNumberArea;
        target.PageNumberAlignment = source.PageNumberAlignment;
        target.PageNumberFormat = source.PageNumberFormat;
        target.CheckPageNumberFont = source.CheckPageNumberFont;
        target.PageNumberFontName = source.PageNumberFontName;
        target.PageNumberFontSize = source.PageNumberFontSize;
        target.ExcludeCoverPageNumber = source.ExcludeCoverPageNumber;
        target.CheckPageNumberStart = source.CheckPageNumberStart;
        target.PageNumberStart = source.PageNumberStart;
        // CopyFrom updates this object rather than reassigning it, which keeps the instance that
        // AttachChangeTracking subscribed to.
        target.GlobalFormattingProhibitions.CopyFrom(source.GlobalFormattingProhibitions);
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    private static void CopyPage(PageRuleSettings source, PageRuleSettings target)
    {
        target.CheckPaperSize = source.CheckPaperSize;
        target.PaperSize = source.PaperSize;
        target.CheckTopMargin = source.CheckTopMargin;
        target.TopMarginCm = source.TopMarginCm;
        target.CheckBottomMargin = source.CheckBottomMargin;
        target.BottomMarginCm = source.BottomMarginCm;
        target.CheckLeftMargin = source.CheckLeftMargin;
        target.LeftMarginCm = source.LeftMarginCm;
        target.CheckRightMargin = source.CheckRightMargin;
        target.RightMarginCm = source.RightMarginCm;
        target.CheckHeaderDistance = source.CheckHeaderDistance;
        target.HeaderDistanceCm = source.HeaderDistanceCm;
        target.CheckFooterDistance = source.CheckFooterDistance;
        target.FooterDistanceCm = source.FooterDistanceCm;
        target.CheckGutter = source.CheckGutter;
        target.GutterCm = source.GutterCm;
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    private static void CopyBody(BodyRuleSettings source, BodyRuleSettings target)
    {
        target.CheckFontName = source.CheckFontName;
        target.FontName = source.FontName;
        target.CheckFontSize = source.CheckFontSize;
        target.FontSize = source.FontSize;
        target.CheckFontColor = source.CheckFontColor;
        target.FontColor = source.FontColor;
        target.CheckBold = source.CheckBold;
        target.BoldRequirement = source.BoldRequirement;
        target.CheckLineSpacing = source.CheckLineSpacing;
        target.LineSpacingType = source.LineSpacingType;
        target.LineSpacingValue = source.LineSpacingValue;
        target.CheckAlignment = source.CheckAlignment;
        target.Alignment = source.Alignment;
        target.CheckSpaceBefore = source.CheckSpaceBefore;
        target.SpaceBefore = source.SpaceBefore;
        target.CheckSpaceAfter = source.CheckSpaceAfter;
        target.SpaceAfter = source.SpaceAfter;
        target.CheckFirstLineIndent = source.CheckFirstLineIndent;
        target.FirstLineIndent = source.FirstLineIndent;
        target.DisallowItalic = source.DisallowItalic;
        target.DisallowUnderline = source.DisallowUnderline;
        target.DisallowBorder = source.DisallowBorder;
        target.DisallowShading = source.DisallowShading;
        target.DisallowShadow = source.DisallowShadow;
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    /// <summary>
    /// Called once for each of the six heading levels. CopyRules itself copies the recognition
    /// settings and the style mappings.
    /// </summary>
    private static void CopyHeading(HeadingLevelRuleSettings source, HeadingLevelRuleSettings target)
    {
        target.IsEnabled = source.IsEnabled;
        target.RecognitionMode = source.RecognitionMode;
        target.RecognitionValue = source.RecognitionValue;
        target.UseWordStyleMappings = source.UseWordStyleMappings;
        target.UseOutlineLevel = source.UseOutlineLevel;
        target.UseNumberingLevel = source.UseNumberingLevel;
        target.UseNumberingPattern = source.UseNumberingPattern;
        target.MappedStylesText = source.MappedStylesText;
        target.CheckFontName = source.CheckFontName;
        target.FontName = source.FontName;
        target.CheckFontSize = source.CheckFontSize;
        target.FontSize = source.FontSize;
        target.CheckFontColor = source.CheckFontColor;
        target.FontColor = source.FontColor;
        target.CheckBold = source.CheckBold;
        target.BoldRequirement = source.BoldRequirement;
        target.CheckLineSpacing = source.CheckLineSpacing;
        target.LineSpacingType = source.LineSpacingType;
        target.LineSpacingValue = source.LineSpacingValue;
        target.CheckAlignment = source.CheckAlignment;
        target.Alignment = source.Alignment;
        target.CheckSpaceBefore = source.CheckSpaceBefore;
        target.SpaceBefore = source.SpaceBefore;
        target.CheckSpaceAfter = source.CheckSpaceAfter;
        target.SpaceAfter = source.SpaceAfter;
        target.CheckFirstLineIndent = source.CheckFirstLineIndent;
        target.FirstLineIndent = source.FirstLineIndent;
        target.CheckLeftIndent = source.CheckLeftIndent;
        target.LeftIndent = source.LeftIndent;
        target.CheckRightIndent = source.CheckRightIndent;
        target.RightIndent = source.RightIndent;
        target.DisallowItalic = source.DisallowItalic;
        target.DisallowUnderline = source.DisallowUnderline;
        target.DisallowBorder = source.DisallowBorder;
        target.DisallowShading = source.DisallowShading;
        target.DisallowShadow = source.DisallowShadow;
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    private static void CopyTable(TableRuleSettings source, TableRuleSettings target)
    {
        target.CheckFontName = source.CheckFontName;
        target.FontName = source.FontName;
        target.CheckFontSize = source.CheckFontSize;
        target.FontSize = source.FontSize;
        target.CheckFontColor = source.CheckFontColor;
        target.FontColor = source.FontColor;
        target.CheckBold = source.CheckBold;
        target.BoldRequirement = source.BoldRequirement;
        target.CheckLineSpacing = source.CheckLineSpacing;
        target.LineSpacingType = source.LineSpacingType;
        target.LineSpacingValue = source.LineSpacingValue;
        target.CheckHorizontalAlignment = source.CheckHorizontalAlignment;
        target.HorizontalAlignment = source.HorizontalAlignment;
        target.CheckVerticalAlignment = source.CheckVerticalAlignment;
        target.VerticalAlignment = source.VerticalAlignment;
        target.CheckSpaceBefore = source.CheckSpaceBefore;
        target.SpaceBefore = source.SpaceBefore;
        target.CheckSpaceAfter = source.CheckSpaceAfter;
        target.SpaceAfter = source.SpaceAfter;
        target.CheckFirstLineIndent = source.CheckFirstLineIndent;
        target.FirstLineIndent = source.FirstLineIndent;
        target.CheckTableAlignment = source.CheckTableAlignment;
        target.TableAlignment = source.TableAlignment;
        target.DisallowShading = source.DisallowShading;
        target.DisallowTableShading = source.DisallowTableShading;
        target.DisallowColoredText = source.DisallowColoredText;
        target.DisallowRowBreakAcrossPages = source.DisallowRowBreakAcrossPages;
        target.DisallowItalic = source.DisallowItalic;
        target.DisallowUnderline = source.DisallowUnderline;
        target.DisallowBorder = source.DisallowBorder;
        target.DisallowShadow = source.DisallowShadow;
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    private static void CopyImage(ImageRuleSettings source, ImageRuleSettings target)
    {
        target.CheckImagePolicy = source.CheckImagePolicy;
        target.ImagePolicy = source.ImagePolicy;
        target.CheckColorMode = source.CheckColorMode;
        target.ColorMode = source.ColorMode;
        target.CheckImageOverflow = source.CheckImageOverflow;
        target.CheckLinkedImages = source.CheckLinkedImages;
        target.CheckAlternativeText = source.CheckAlternativeText;
        target.CheckImageTitle = source.CheckImageTitle;
        target.CheckHeaderFooterImages = source.CheckHeaderFooterImages;
        target.CheckPossibleLogo = source.CheckPossibleLogo;
        target.CheckImageMetadata = source.CheckImageMetadata;
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    private static void CopyOther(OtherRuleSettings source, OtherRuleSettings target)
    {
        target.CheckComments = source.CheckComments;
        target.CheckTrackedChanges = source.CheckTrackedChanges;
        target.CheckHiddenText = source.CheckHiddenText;
        target.CheckWhiteText = source.CheckWhiteText;
        target.CheckTinyFont = source.CheckTinyFont;
        target.TinyFontThreshold = source.TinyFontThreshold;
        target.CheckHyperlinks = source.CheckHyperlinks;
        target.CheckLocalFilePaths = source.CheckLocalFilePaths;
        target.CheckBookmarks = source.CheckBookmarks;
        target.CheckFields = source.CheckFields;
        target.CheckFootnotesEndnotes = source.CheckFootnotesEndnotes;
        target.CheckTextBoxes = source.CheckTextBoxes;
        target.CheckAuthorProperty = source.CheckAuthorProperty;
        target.CheckCompanyProperty = source.CheckCompanyProperty;
        target.CheckLastSavedByProperty = source.CheckLastSavedByProperty;
        target.CheckTemplatePath = source.CheckTemplatePath;
        target.CheckSensitiveTerms = source.CheckSensitiveTerms;
        target.SensitiveTermsText = source.SensitiveTermsText;
        target.CheckEnglishPunctuation = source.CheckEnglishPunctuation;
        target.CheckArabicDigits = source.CheckArabicDigits;
        target.CheckFullWidthLatinLetters = source.CheckFullWidthLatinLetters;
        target.CheckFullWidthDigits = source.CheckFullWidthDigits;
        target.CheckArrowSymbols = source.CheckArrowSymbols;
        target.CheckCircledNumbers = source.CheckCircledNumbers;
        target.CheckRomanNumerals = source.CheckRomanNumerals;
        target.CheckBulletSymbols = source.CheckBulletSymbols;
        target.CheckMathematicalSymbols = source.CheckMathematicalSymbols;
        target.CheckCurrencySymbols = source.CheckCurrencySymbols;
        target.CheckUnitSymbols = source.CheckUnitSymbols;
        target.CheckCustomSpecialCharacters = source.CheckCustomSpecialCharacters;
        target.CustomSpecialCharactersText = source.CustomSpecialCharactersText;
        target.IncludeTableOfContentsInCharacterChecks = source.IncludeTableOfContentsInCharacterChecks;
        target.UseStrictBlackTextColor = source.UseStrictBlackTextColor;
        target.AllowNearBlackTextColor = source.AllowNearBlackTextColor;
        target.CheckCoverIdentity = source.CheckCoverIdentity;
        target.CheckTocUpdated = source.CheckTocUpdated;
        target.DisallowTocHyperlinks = source.DisallowTocHyperlinks;
        target.CheckTocFontName = source.CheckTocFontName;
        target.TocFontName = source.TocFontName;
        target.CheckTocFontSize = source.CheckTocFontSize;
        target.TocFontSize = source.TocFontSize;
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    private static void CopyEntity(EntityRuleSettings source, EntityRuleSettings target)
    {
        target.EnableEntityDetection = source.EnableEntityDetection;
        target.EnableV2EnterpriseDetection = source.EnableV2EnterpriseDetection;
        target.EnableV2PersonDetection = source.EnableV2PersonDetection;
        target.EnableV2RoleDetection = source.EnableV2RoleDetection;
        target.EnableV2RoleIdentityIssue = source.EnableV2RoleIdentityIssue;
        target.EnableV2ContactIdentityIssue = source.EnableV2ContactIdentityIssue;
        target.EnableV2CompanyIdentityIssue = source.EnableV2CompanyIdentityIssue;
        target.EnableV2ImageOcrIdentityIssue = source.EnableV2ImageOcrIdentityIssue;
        target.DetectionMode = source.DetectionMode;
        target.CheckCompanyNames = source.CheckCompanyNames;
        target.CheckPersonNames = source.CheckPersonNames;
        target.CheckPersonRoles = source.CheckPersonRoles;
        target.CheckContactInformation = source.CheckContactInformation;
        target.CheckIdentityNumbers = source.CheckIdentityNumbers;
        target.CheckHonorAndPerformance = source.CheckHonorAndPerformance;
        target.CheckDocumentProperties = source.CheckDocumentProperties;
        target.CheckRevisionTraces = source.CheckRevisionTraces;
        target.CheckExistingComments = source.CheckExistingComments;
        target.CheckEmbeddedObjectMetadata = source.CheckEmbeddedObjectMetadata;
        target.EnableLocalModel = source.EnableLocalModel;
        target.UseLocalDictionary = source.UseLocalDictionary;
        target.BidderName = source.BidderName;
        target.CompanyTermsText = source.CompanyTermsText;
        target.CompanyShortNamesText = source.CompanyShortNamesText;
        target.PersonTermsText = source.PersonTermsText;
        target.ProjectTermsText = source.ProjectTermsText;
        target.HonorTermsText = source.HonorTermsText;
        target.CertificateTermsText = source.CertificateTermsText;
        target.CustomTermsText = source.CustomTermsText;
        target.WhiteListText = source.WhiteListText;
        target.ModelDirectory = source.ModelDirectory;
        target.MaximumModelSizeMb = source.MaximumModelSizeMb;
        target.UnknownFields = CloneUnknown(source.UnknownFields);
    }

    /// <summary>
    /// Returns null for null. Otherwise returns a new dictionary with the same keys and values,
    /// always with ordinal key comparison, whatever comparer the source used.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? CloneUnknown(
        System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? source)
    {
        return source?.ToDictionary(
            item => item.Key,
            item => item.Value,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Subscribes to 21 store objects, including six sub-objects of GlobalFormattingProhibitions
    /// and each heading level. Objects not listed here do not mark the rules dirty when they
    /// change.
    /// </summary>
    private void AttachChangeTracking()
    {
        var rules = AuditRuleStore.Current;
        Track(rules.Basic);
        Track(rules.Basic.GlobalFormattingProhibitions);
        Track(rules.Basic.GlobalFormattingProhibitions.Body);
        Track(rules.Basic.GlobalFormattingProhibitions.Heading);
        Track(rules.Basic.GlobalFormattingProhibitions.Table);
        Track(rules.Basic.GlobalFormattingProhibitions.ChartText);
        Track(rules.Basic.GlobalFormattingProhibitions.HeaderFooter);
        Track(rules.Basic.GlobalFormattingProhibitions.TextBox);
        Track(rules.Page);
        Track(rules.Body);
        Track(rules.Heading.Level1);
        Track(rules.Heading.Level2);
        Track(rules.Heading.Level3);
        Track(rules.Heading.Level4);
        Track(rules.Heading.Level5);
        Track(rules.Heading.Level6);
        Track(rules.Heading.RecognitionSettings);
        Track(rules.Table);
        Track(rules.Image);
        Track(rules.Other);
        Track(rules.Entity);
    }

    private void Track(INotifyPropertyChanged settings)
    {
        _trackedSettings.Add(settings);
        // Calling Track twice on the same object would add a second handler and fire
        // MarkCurrentRulesChanged twice per change.
        settings.PropertyChanged += Settings_PropertyChanged;
    }

    /// <summary>
    /// The sender and the property name are ignored, so any change to any tracked object counts as
    /// an edit.
    /// </summary>
    private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkCurrentRulesChanged();
    }

    /// <summary>
    /// Throws ArgumentException for null, empty or whitespace names. Surrounding spaces are not
    /// counted, so "  abc  " passes as 3 characters, while 61 characters after trimming fails.
    /// Length counts UTF-16 code units.
    /// </summary>
    private static void ValidateProfileName(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            throw new ArgumentException("规则方案名称不能为空。", nameof(profileName));
        }

        if (profileName.Trim().Length > 60)
        {
            throw new ArgumentException("规则方案名称不能超过60个字符。", nameof(profileName));
        }
    }
}
