/*
 * Defines the models for entity detection and its settings. DetectedEntity describes one found
 * entity with its text, position, source and review flags, and FilteredEntity wraps a rejected
 * candidate with a reason. EntityModelInfo reports the local model's state. EntityDetectionResult
 * gathers entity lists, model info, counts and EntityRecognitionDiagnostics for one run.
 * EntityRuleSettings is the user-editable, JSON-serialisable set of switches and term texts. All
 * its setters go through SetProperty from ObservableObject, and it keeps JSON fields it does not
 * recognise.
 */
using ZenviRix.AuditSystem.Helpers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviRix.AuditSystem.Models;

public sealed class DetectedEntity
{
    public string OriginalText { get; init; } = string.Empty;

    public string NormalizedText { get; init; } = string.Empty;

    public EntityCategory Category { get; init; }

    public int CharacterLength { get; init; }

    /// <summary>
    /// Starts at -1, which no string offset can be, so a non-negative start shows the position was
    /// set.
    /// </summary>
    public int CharacterStart { get; init; } = -1;

    public string SourcePart { get; init; } = string.Empty;

    public string NodeId { get; init; } = string.Empty;

    /// <summary>
    /// Has no initializer, unlike the locator fields in the other models, so unless set it holds
    /// the DocumentLocator type's default value.
    /// </summary>
    public DocumentLocator Locator { get; init; }

    public EntityConfidence Confidence { get; init; } = EntityConfidence.Medium;

    public string DetectionSource { get; init; } = string.Empty;

    public string MatchedRuleId { get; init; } = string.Empty;

    public string ContextText { get; init; } = string.Empty;

    public string DisplayText { get; init; } = string.Empty;

    public string TargetType { get; init; } = string.Empty;

    /// <summary>
    /// IsWhitelisted, RequiresManualReview, IsExplicitBlacklistMatch and IsSensitiveValue are
    /// independent flags, and nothing here stops more than one from being true.
    /// </summary>
    public bool IsWhitelisted { get; init; }

    public bool RequiresManualReview { get; init; }

    public bool IsExplicitBlacklistMatch { get; init; }

    public bool IsSensitiveValue { get; init; }
}

public sealed class FilteredEntity
{
    /// <summary>
    /// Initialised to an empty DetectedEntity so Candidate is non-null even when the initializer
    /// does not set it.
    /// </summary>
    public DetectedEntity Candidate { get; init; } = new();

    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// The defaults describe an uninstalled, unloaded model: both flags false, empty path, hash and
/// error code, zero size and a fixed status label.
/// </summary>
public sealed class EntityModelInfo
{
    public bool IsAvailable { get; init; }

    public bool IsLoaded { get; init; }

    public string ModelName { get; init; } = "本地实体模型";

    public string ModelPath { get; init; } = string.Empty;

    public string Sha256 { get; init; } = string.Empty;

    public long FileSize { get; init; }

    public string Status { get; init; } = "未安装";

    public string ErrorCode { get; init; } = string.Empty;
}

/// <summary>
/// Each entity list defaults to an empty array, so a result built without lists can be enumerated
/// without null checks.
/// </summary>
public sealed class EntityDetectionResult
{
    public EntityDetectionMode Mode { get; init; }

    public IReadOnlyList<DetectedEntity> Entities { get; init; } = Array.Empty<DetectedEntity>();

    public IReadOnlyList<DetectedEntity> CandidateEntities { get; init; } = Array.Empty<DetectedEntity>();

    public IReadOnlyList<DetectedEntity> EffectiveEntities { get; init; } = Array.Empty<DetectedEntity>();

    public IReadOnlyList<DetectedEntity> ManualReviewEntities { get; init; } = Array.Empty<DetectedEntity>();

    public IReadOnlyList<FilteredEntity> FilteredEntities { get; init; } = Array.Empty<FilteredEntity>();

    public EntityModelInfo ModelInfo { get; init; } = new();

    public int ScannedParagraphCount { get; init; }

    public TimeSpan DetectionDuration { get; init; }

    public bool UsedDictionaryFallback { get; init; }

    public EntityRecognitionDiagnostics Diagnostics { get; init; } = new();
}

/// <summary>
/// Counters and flags for one recognition run; counts default to zero and every flag to false.
/// </summary>
public sealed class EntityRecognitionDiagnostics
{
    public bool Enabled { get; init; }

    public bool Skipped { get; init; }

    public bool ModelLoaded { get; init; }

    public bool DictionaryLoaded { get; init; }

    public bool ContextRulesLoaded { get; init; }

    public int ModelLoadCount { get; init; }

    public int DictionaryReadCount { get; init; }

    public int ScannedSegmentCount { get; init; }

    public int CandidateCount { get; init; }

    public int AcceptedEntityCount { get; init; }

    public int EffectiveEntityCount { get; init; }

    public int ReviewEntityCount { get; init; }

    public int FilteredGenericCount { get; init; }

    /// <summary>
    /// Kept as a long count of milliseconds, while EntityDetectionResult.DetectionDuration carries
    /// time as a TimeSpan.
    /// </summary>
    public long ElapsedMilliseconds { get; init; }
}

/// <summary>
/// Each public property wraps one private field and assigns it through SetProperty. A new instance
/// keeps the field initialisers as its defaults, and so does any property missing from deserialised
/// JSON.
/// </summary>
public sealed class EntityRuleSettings : ObservableObject
{
    /// <summary>
    /// Company names, person names, contact details, identity numbers and honours start on; roles,
    /// document properties, revisions, existing comments and embedded metadata start off.
    /// </summary>
    private bool _checkCompanyNames = true;
    private bool _checkPersonNames = true;
    private bool _checkPersonRoles;
    private bool _checkContactInformation = true;
    private bool _checkIdentityNumbers = true;
    private bool _checkHonorAndPerformance = true;
    private bool _checkDocumentProperties;
    private bool _checkRevisionTraces;
    private bool _checkExistingComments;
    private bool _checkEmbeddedObjectMetadata;
    /// <summary>
    /// Detection itself and every V2 switch start off.
    /// </summary>
    private bool _enableEntityDetection;
    private bool _enableV2EnterpriseDetection;
    private bool _enableV2PersonDetection;
    private bool _enableV2RoleDetection;
    private bool _enableV2RoleIdentityIssue;
    private bool _enableV2ContactIdentityIssue;
    private bool _enableV2CompanyIdentityIssue;
    private bool _enableV2ImageOcrIdentityIssue;
    /// <summary>
    /// The local model and the local dictionary start on.
    /// </summary>
    private bool _enableLocalModel = true;
    private bool _useLocalDictionary = true;
    /// <summary>
    /// No initializer, so the mode starts as the enum's zero value.
    /// </summary>
    private EntityDetectionMode _detectionMode;
    private string _bidderName = string.Empty;
    private string _companyTermsText = string.Empty;
    private string _companyShortNamesText = string.Empty;
    private string _personTermsText = string.Empty;
    private string _projectTermsText = string.Empty;
    private string _honorTermsText = string.Empty;
    private string _certificateTermsText = string.Empty;
    private string _customTermsText = string.Empty;
    private string _whiteListText = string.Empty;
    private string _modelDirectory = string.Empty;
    /// <summary>
    /// 64 by default; the setter stores any integer it is given, including zero or a negative
    /// value.
    /// </summary>
    private int _maximumModelSizeMb = 64;

    public bool EnableEntityDetection
    {
        get => _enableEntityDetection;
        set => SetProperty(ref _enableEntityDetection, value);
    }

    public bool EnableV2EnterpriseDetection
    {
        get => _enableV2EnterpriseDetection;
        set => SetProperty(ref _enableV2EnterpriseDetection, value);
    }

    public bool EnableV2PersonDetection
    {
        get => _enableV2PersonDetection;
        set => SetProperty(ref _enableV2PersonDetection, value);
    }

    public bool EnableV2RoleDetection
    {
        get => _enableV2RoleDetection;
        set => SetProperty(ref _enableV2RoleDetection, value);
    }

    public bool EnableV2RoleIdentityIssue

    {
        get => _enableV2RoleIdentityIssue;
        set => SetProperty(ref _enableV2RoleIdentityIssue, value);
    }

    public bool EnableV2ContactIdentityIssue
    {
        get => _enableV2ContactIdentityIssue;
        set => SetProperty(ref _enableV2ContactIdentityIssue, value);
    }

    public bool EnableV2CompanyIdentityIssue
    {
        get => _enableV2CompanyIdentityIssue;
        set => SetProperty(ref _enableV2CompanyIdentityIssue, value);
    }

    /// <summary>
    /// WhenWritingDefault leaves this property out of written JSON while it is false, and reading a
    /// file without it leaves the field at its false default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool EnableV2ImageOcrIdentityIssue
    {
        get => _enableV2ImageOcrIdentityIssue;
        set => SetProperty(ref _enableV2ImageOcrIdentityIssue, value);
    }

    public EntityDetectionMode DetectionMode
    {
        get => _detectionMode;
        set => SetProperty(ref _detectionMode, value);
    }

    public bool CheckCompanyNames
    {
        get => _checkCompanyNames;
        set => SetProperty(ref _checkCompanyNames, value);
    }

    public bool CheckPersonNames
    {
        get => _checkPersonNames;
        set => SetProperty(ref _checkPersonNames, value);
    }

    public bool CheckPersonRoles
    {
        get => _checkPersonRoles;
        set => SetProperty(ref _checkPersonRoles, value);
    }

    public bool CheckContactInformation
    {
        get => _checkContactInformation;
        set => SetProperty(ref _checkContactInformation, value);
    }

    public bool CheckIdentityNumbers
    {
        get => _checkIdentityNumbers;
        set => SetProperty(ref _checkIdentityNumbers, value);
    }

    public bool CheckHonorAndPerformance
    {
        get => _checkHonorAndPerformance;
        set => SetProperty(ref _checkHonorAndPerformance, value);
    }

    public bool CheckDocumentProperties
    {
        get => _checkDocumentProperties;
        set => SetProperty(ref _checkDocumentProperties, value);
    }

    public bool CheckRevisionTraces
    {
        get => _checkRevisionTraces;
        set => SetProperty(ref _checkRevisionTraces, value);
    }

    public bool CheckExistingComments
    {
        get => _checkExistingComments;
        set => SetProperty(ref _checkExistingComments, value);
    }

    public bool CheckEmbeddedObjectMetadata
    {
        get => _checkEmbeddedObjectMetadata;
        set => SetProperty(ref _checkEmbeddedObjectMetadata, value);
    }

    public bool EnableLocalModel
    {
        get => true;
        set => SetProperty(ref _enableLocalModel, value);
    }

    public bool UseLocalDictionary
    {
        get => _useLocalDictionary;
        set => SetProperty(ref _useLocalDictionary, value);
    }

    /// <summary>
    /// BidderName and the term-text properties below hold raw strings; this class neither splits
    /// nor validates them.
    /// </summary>
    public string BidderName
    {
        get => _bidderName;
        set => SetProperty(ref _bidderName, value);
    }

    public string CompanyTermsText
    {
        get => _companyTermsText;
        set => SetProperty(ref _companyTermsText, value);
    }

    public string CompanyShortNamesText
    {
        get => _companyShortNamesText;
        set => SetProperty(ref _companyShortNamesText, value);
    }

    public string PersonTermsText
    {
        get => _personTermsText;
        set => SetProperty(ref _personTermsText, value);
    }

    public string ProjectTermsText
    {
        get => _projectTermsText;
        set => SetProperty(ref _projectTermsText, value);
    }

    public string HonorTermsText
    {
        get => _honorTermsText;
        set => SetProperty(ref _honorTermsText, value);
    }

    public string CertificateTermsText
    {
        get => _certificateTermsText;
        set => SetProperty(ref _certificateTermsText, value);
    }

    public string CustomTermsText
    {
        get => _customTermsText;
        set => SetProperty(ref _customTermsText, value);
    }

    public string WhiteListText
    {
        get => _whiteListText;
        set => SetProperty(ref _whiteListText, value);
    }

    public string ModelDirectory
    {
        get => _modelDirectory;
        set => SetProperty(ref _modelDirectory, value);
    }

    public int MaximumModelSizeMb
    {
        get => _maximumModelSizeMb;
        set => SetProperty(ref _maximumModelSizeMb, value);
    }

    /// <summary>
    /// When reading, System.Text.Json puts every JSON property with no matching member here and
    /// writes them back when writing. Settings files therefore keep fields this class does not
    /// know. The property stays null until such a field is read.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }
}
