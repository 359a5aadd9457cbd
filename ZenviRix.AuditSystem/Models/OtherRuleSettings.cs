/*
 * Holds the switches and companion values for the miscellaneous document checks as bindable
 * properties. Each setter passes its backing field by reference to the base class's SetProperty.
 * Most entries are booleans that start false. A few checks carry a companion value (a threshold, a
 * term list, a font name, a font size, a character list) stored as a plain string, so nothing in
 * this class checks that the value is numeric or non-empty. ResetToDefaults restores the same
 * values the field initializers set. UnknownFields keeps any JSON members this type has no
 * property for.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models;

/// <summary>
/// Every default in the field initializers is repeated in ResetToDefaults, so a new field needs a
/// matching reset line. Without it, the field keeps its current value after a reset.
/// </summary>
public class OtherRuleSettings : ObservableObject
{
    private bool _checkComments;
    private bool _checkTrackedChanges;
    private bool _checkHiddenText;
    private bool _checkWhiteText;
    private bool _checkTinyFont;
    /// <summary>
    /// Kept as text with a default of "5". Any string can be assigned, including one that is not a
    /// number; this class does not parse or range-check it.
    /// </summary>
    private string _tinyFontThreshold = "5";
    private bool _checkHyperlinks;
    private bool _checkLocalFilePaths;
    private bool _checkBookmarks;
    private bool _checkFields;
    private bool _checkFootnotesEndnotes;
    private bool _checkTextBoxes;
    private bool _checkAuthorProperty;
    private bool _checkCompanyProperty;
    private bool _checkLastSavedByProperty;
    private bool _checkTemplatePath;
    private bool _checkSensitiveTerms;
    /// <summary>
    /// Empty by default. This class does not define how several terms are separated inside this
    /// single string.
    /// </summary>
    private string _sensitiveTermsText = string.Empty;
    private bool _checkCoverIdentity;
    private bool _checkTocUpdated;
    /// <summary>
    /// Named as a prohibition rather than a "Check" flag, but like the others it defaults to false.
    /// Setting it true switches the restriction on.
    /// </summary>
    private bool _disallowTocHyperlinks;
    private bool _checkTocFontName;
    /// <summary>
    /// Companion value for CheckTocFontName. It keeps its text even while that flag is off, and
    /// ResetToDefaults writes the same literal back.
    /// </summary>
    private string _tocFontName = "宋体";
    private bool _checkTocFontSize;
    /// <summary>
    /// Stored as a named size string rather than a point value, so any comparison with a numeric
    /// font size has to map the name first.
    /// </summary>
    private string _tocFontSize = "小四";
    private bool _checkEnglishPunctuation;
    private bool _checkArabicDigits;
    private bool _checkFullWidthLatinLetters;
    private bool _checkFullWidthDigits;
    private bool _checkArrowSymbols;
    private bool _checkCircledNumbers;
    private bool _checkRomanNumerals;
    private bool _checkBulletSymbols;
    private bool _checkMathematicalSymbols;
    private bool _checkCurrencySymbols;
    private bool _checkUnitSymbols;
    private bool _checkCustomSpecialCharacters;
    /// <summary>
    /// Companion text for CheckCustomSpecialCharacters. It starts empty and is left unchanged when
    /// the flag is switched off.
    /// </summary>
    private string _customSpecialCharactersText = string.Empty;
    private bool _includeTableOfContentsInCharacterChecks;
    /// <summary>
    /// The only switch that starts true. ResetToDefaults also sets it back to true rather than
    /// false.
    /// </summary>
    private bool _useStrictBlackTextColor = true;
    /// <summary>
    /// Independent of UseStrictBlackTextColor. Nothing here stops both from being true or both from
    /// being false, so whatever reads them has to decide which one takes precedence.
    /// </summary>
    private bool _allowNearBlackTextColor;

    /// <summary>
    /// All properties share one pattern: the getter returns the field, and the setter goes through
    /// SetProperty. Any change notification the base class provides therefore applies uniformly to
    /// every setting.
    /// </summary>
    public bool CheckComments
    {
        get => _checkComments;
        set => SetProperty(ref _checkComments, value);
    }

    public bool CheckTrackedChanges
    {
        get => _checkTrackedChanges;
        set => SetProperty(ref _checkTrackedChanges, value);
    }

    public bool CheckHiddenText
    {
        get => _checkHiddenText;
        set => SetProperty(ref _checkHiddenText, value);
    }

    public bool CheckWhiteText
    {
        get => _checkWhiteText;
        set => SetProperty(ref _checkWhiteText, value);
    }

    public bool CheckTinyFont
    {
        get => _checkTinyFont;
        set => SetProperty(ref _checkTinyFont, value);
    }

    /// <summary>
    /// Paired with CheckTinyFont. Turning the flag off does not clear or reset this value.
    /// </summary>
    public string TinyFontThreshold
    {
        get => _tinyFontThreshold;
        set => SetProperty(ref _tinyFontThreshold, value);
    }

    public bool CheckHyperlinks
    {
        get => _checkHyperlinks;
        set => SetProperty(ref _checkHyperlinks, value);
    }

    public bool CheckLocalFilePaths
    {
        get => _checkLocalFilePaths;
        set => SetProperty(ref _checkLocalFilePaths, value);
    }

    public bool CheckBookmarks
    {
        get => _checkBookmarks;
        set => SetProperty(ref _checkBookmarks, value);
    }

    public bool CheckFields
    {
        get => _checkFields;
        set => SetProperty(ref _checkFields, value);
    }

    public bool CheckFootnotesEndnotes
    {
        get => _checkFootnotesEndnotes;
        set => SetProperty(ref _checkFootnotesEndnotes, value);
    }

    public bool CheckTextBoxes
    {
        get => _checkTextBoxes;
        set => SetProperty(ref _checkTextBoxes, value);
    }

    public bool CheckAuthorProperty
    {
        get => _checkAuthorProperty;
        set => SetProperty(ref _checkAuthorProperty, value);
    }

    public bool CheckCompanyProperty
    {
        get => _checkCompanyProperty;
        set => SetProperty(ref _checkCompanyProperty, value);
    }

    public bool CheckLastSavedByProperty
    {
        get => _checkLastSavedByProperty;
        set => SetProperty(ref _checkLastSavedByProperty, value);
    }

    public bool CheckTemplatePath
    {
        get => _checkTemplatePath;
        set => SetProperty(ref _checkTemplatePath, value);
    }

    public bool CheckSensitiveTerms
    {
        get => _checkSensitiveTerms;
        set => SetProperty(ref _checkSensitiveTerms, value);
    }

    public string SensitiveTermsText
    {
        get => _sensitiveTermsText;
        set => SetProperty(ref _sensitiveTermsText, value);
    }

    public bool CheckCoverIdentity
    {
        get => _checkCoverIdentity;
        set => SetProperty(ref _checkCoverIdentity, value);
    }

    public bool CheckTocUpdated
    {
        get => _checkTocUpdated;
        set => SetProperty(ref _checkTocUpdated, value);
    }

    public bool DisallowTocHyperlinks
    {
        get => _disallowTocHyperlinks;
        set => SetProperty(ref _disallowTocHyperlinks, value);
    }

    public bool CheckTocFontName
    {
        get => _checkTocFontName;
        set => SetProperty(ref _checkTocFontName, value);
    }

    public string TocFontName
    {
        get => _tocFontName;
        set => SetProperty(ref _tocFontName, value);
    }

    public bool CheckTocFontSize
    {
        get => _checkTocFontSize;
        set => SetProperty(ref _checkTocFontSize, value);
    }

    public string TocFontSize
    {
        get => _tocFontSize;
        set => SetProperty(ref _tocFontSize, value);
    }

    public bool CheckEnglishPunctuation
    {
        get => _checkEnglishPunctuation;
        set => SetProperty(ref _checkEnglishPunctuation, value);
    }

    public bool CheckArabicDigits
    {
        get => _checkArabicDigits;
        set => SetProperty(ref _checkArabicDigits, value);
    }

    public bool CheckFullWidthLatinLetters
    {
        get => _checkFullWidthLatinLetters;
        set => SetProperty(ref _checkFullWidthLatinLetters, value);
    }

    public bool CheckFullWidthDigits
    {
        get => _checkFullWidthDigits;
        set => SetProperty(ref _checkFullWidthDigits, value);
    }

    public bool CheckArrowSymbols
    {
        get => _checkArrowSymbols;
        set => SetProperty(ref _checkArrowSymbols, value);
    }

    public bool CheckCircledNumbers
    {
        get => _checkCircledNumbers;
        set => SetProperty(ref _checkCircledNumbers, value);
    }

    public bool CheckRomanNumerals
    {
        get => _checkRomanNumerals;
        set => SetProperty(ref _checkRomanNumerals, value);
    }

    public bool CheckBulletSymbols
    {
        get => _checkBulletSymbols;
        set => SetProperty(ref _checkBulletSymbols, value);
    }

    public bool CheckMathematicalSymbols
    {
        get => _checkMathematicalSymbols;
        set => SetProperty(ref _checkMathematicalSymbols, value);
    }

    public bool CheckCurrencySymbols
    {
        get => _checkCurrencySymbols;
        set => SetProperty(ref _checkCurrencySymbols, value);
    }

    public bool CheckUnitSymbols
    {
        get => _checkUnitSymbols;
        set => SetProperty(ref _checkUnitSymbols, value);
    }

    public bool CheckCustomSpecialCharacters
    {
        get => _checkCustomSpecialCharacters;
        set => SetProperty(ref _checkCustomSpecialCharacters, value);
    }

    public string CustomSpecialCharactersText
    {
        get => _customSpecialCharactersText;
        set => SetProperty(ref _customSpecialCharactersText, value);
    }

    public bool IncludeTableOfContentsInCharacterChecks
    {
        get => _includeTableOfContentsInCharacterChecks;
        set => SetProperty(ref _includeTableOfContentsInCharacterChecks, value);
    }

    public bool UseStrictBlackTextColor
    {
        get => _useStrictBlackTextColor;
        set => SetProperty(ref _useStrictBlackTextColor, value);
    }

    public bool AllowNearBlackTextColor
    {
        get => _allowNearBlackTextColor;
        set => SetProperty(ref _allowNearBlackTextColor, value);
    }

    /// <summary>
    /// System.Text.Json fills this dictionary with JSON members that match no property and writes
    /// them back on serialization, so fields this type does not know about survive a load/save
    /// round trip. It stays null when there are none.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Assigns through the properties, not the backing fields, so every value passes through
    /// SetProperty just as an edit would. UnknownFields is not touched, so extra JSON members are
    /// kept across a reset.
    /// </summary>
    public void ResetToDefaults()
    {
        CheckComments = false;
        CheckTrackedChanges = false;
        CheckHiddenText = false;
        CheckWhiteText = false;
        CheckTinyFont = false;
        TinyFontThreshold = "5";
        CheckHyperlinks = false;
        CheckLocalFilePaths = false;
        CheckBookmarks = false;
        CheckFields = false;
        CheckFootnotesEndnotes = false;
        CheckTextBoxes = false;
        CheckAuthorProperty = false;
        CheckCompanyProperty = false;
        CheckLastSavedByProperty = false;
        CheckTemplatePath = false;
        CheckSensitiveTerms = false;
        SensitiveTermsText = string.Empty;
        CheckCoverIdentity = false;
        CheckTocUpdated = false;
        DisallowTocHyperlinks = false;
        CheckTocFontName = false;
        TocFontName = "宋体";
        CheckTocFontSize = false;
        TocFontSize = "小四";
        CheckEnglishPunctuation = false;
        CheckArabicDigits = false;
        CheckFullWidthLatinLetters = false;
        CheckFullWidthDigits = false;
        CheckArrowSymbols = false;
        CheckCircledNumbers = false;
        CheckRomanNumerals = false;
        CheckBulletSymbols = false;
        CheckMathematicalSymbols = false;
        CheckCurrencySymbols = false;
        CheckUnitSymbols = false;
        CheckCustomSpecialCharacters = false;
        CustomSpecialCharactersText = string.Empty;
        IncludeTableOfContentsInCharacterChecks = false;
        UseStrictBlackTextColor = true;
        AllowNearBlackTextColor = false;
    }
}
