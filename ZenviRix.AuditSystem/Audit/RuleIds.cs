/*
 * String identifiers for individual rules, grouped by prefixes such as BASIC_, PAGE_, BODY_,
 * TABLE_, IMAGE_, OTHER_, DOCUMENT_ and IDENTITY_, plus builders that produce per-level heading
 * ids. Ids are matched as exact strings, as when RuleExecutionRegistry counts issues per RuleId,
 * so the value rather than the member name identifies a rule. Several members share one value, and
 * some values do not follow their member names.
 */
namespace ZenviRix.AuditSystem.Audit;

public static class RuleIds
{
    public const string BasicProjectContext = "BASIC_PROJECT_CONTEXT";
    public const string BasicHeaderProhibited = "BASIC_HEADER_PROHIBITED";
    public const string BasicFooterProhibited = "BASIC_FOOTER_PROHIBITED";
    public const string GlobalChartFormattingProhibited = "GLOBAL_CHART_FORMATTING_PROHIBITED";
    public const string GlobalHeaderFooterFormattingProhibited = "GLOBAL_HEADER_FOOTER_FORMATTING_PROHIBITED";
    public const string GlobalTextBoxFormattingProhibited = "GLOBAL_TEXTBOX_FORMATTING_PROHIBITED";
    public const string PageNumberProhibited = "PAGE_NUMBER_PROHIBITED";
    public const string OtherBlankLine = "OTHER_BLANK_LINE";
    public const string OtherSingleSpace = "OTHER_SINGLE_SPACE";
    public const string DocumentBlankPage = "DOCUMENT_BLANK_PAGE";
    public const string DocumentPageCount = "DOCUMENT_PAGE_COUNT";
    public const string DocumentCoverExclusion = "DOCUMENT_COVER_EXCLUSION";
    public const string DocumentTocExclusion = "DOCUMENT_TOC_EXCLUSION";
    public const string PageNumberExistence = "PAGE_NUMBER_EXISTENCE";
    public const string PageNumberPosition = "PAGE_NUMBER_POSITION";
    public const string PageNumberAlignment = "PAGE_NUMBER_ALIGNMENT";
    public const string PageNumberFormat = "PAGE_NUMBER_FORMAT";
    public const string PageNumberCoverHidden = "PAGE_NUMBER_COVER_HIDDEN";
    public const string PageNumberFont = "PAGE_NUMBER_FONT";
    public const string PageNumberFontSize = "PAGE_NUMBER_FONT_SIZE";
    public const string PageNumberStart = "PAGE_NUMBER_START";
    public const string PagePaperSize = "PAGE_PAPER_SIZE";
    public const string PageTopMargin = "PAGE_TOP_MARGIN";
    public const string PageBottomMargin = "PAGE_BOTTOM_MARGIN";
    public const string PageLeftMargin = "PAGE_LEFT_MARGIN";
    public const string PageRightMargin = "PAGE_RIGHT_MARGIN";
    public const string PageHeaderDistance = "PAGE_HEADER_DISTANCE";
    public const string PageFooterDistance = "PAGE_FOOTER_DISTANCE";
    public const string PageGutter = "PAGE_GUTTER";
    /// <summary>
    /// Body, table and heading ids share suffixes: BODY_FONT_NAME, TABLE_FONT_NAME and
    /// HeadingFontName(1), which gives HEADING_1_FONT_NAME.
    /// </summary>
    public const string BodyFontName = "BODY_FONT_NAME";
    public const string BodyFontSize = "BODY_FONT_SIZE";
    public const string BodyFontColor = "BODY_FONT_COLOR";
    /// <summary>
    /// This value is a prefix of BodyBoldProhibited's value, so only exact comparison keeps the two
    /// rules apart. The same holds for the table pair.
    /// </summary>
    public const string BodyBold = "BODY_BOLD";
    public const string BodyBoldProhibited = "BODY_BOLD_PROHIBITED";
    public const string BodyLineSpacing = "BODY_LINE_SPACING";
    /// <summary>
    /// BodyParagraphAlignment and BodyAlignment hold the same string, so both name one rule and
    /// issues tagged with either count toward it.
    /// </summary>
    public const string BodyParagraphAlignment = "BODY_ALIGNMENT";
    public const string BodyAlignment = "BODY_ALIGNMENT";
    public const string BodyParagraphBefore = "BODY_PARAGRAPH_BEFORE";
    public const string BodyParagraphAfter = "BODY_PARAGRAPH_AFTER";
    public const string BodyFirstLineIndent = "BODY_FIRST_LINE_INDENT";
    public const string BodyItalic = "BODY_ITALIC";
    public const string BodyUnderline = "BODY_UNDERLINE";
    public const string BodyBorder = "BODY_BORDER";
    public const string BodyShading = "BODY_SHADING";
    public const string BodyTextEffects = "BODY_TEXT_EFFECTS";
    public const string TableFontName = "TABLE_FONT_NAME";
    public const string TableFontSize = "TABLE_FONT_SIZE";
    public const string TableFontColor = "TABLE_FONT_COLOR";
    public const string TableBold = "TABLE_BOLD";
    public const string TableBoldProhibited = "TABLE_BOLD_PROHIBITED";
    public const string TableLineSpacing = "TABLE_LINE_SPACING";
    /// <summary>
    /// Same value as TableHorizontalAlignment, so the two members are interchangeable.
    /// </summary>
    public const string TableParagraphAlignment = "TABLE_HORIZONTAL_ALIGNMENT";
    public const string TableHorizontalAlignment = "TABLE_HORIZONTAL_ALIGNMENT";
    public const string TableVerticalAlignment = "TABLE_VERTICAL_ALIGNMENT";
    public const string TableParagraphBefore = "TABLE_PARAGRAPH_BEFORE";
    public const string TableParagraphAfter = "TABLE_PARAGRAPH_AFTER";
    public const string TableFirstLineIndent = "TABLE_FIRST_LINE_INDENT";
    /// <summary>
    /// TableOverallAlignment and TableAlignment both equal TABLE_ALIGNMENT, which is distinct from
    /// the horizontal and vertical alignment ids above.
    /// </summary>
    public const string TableOverallAlignment = "TABLE_ALIGNMENT";
    public const string TableAlignment = "TABLE_ALIGNMENT";
    /// <summary>
    /// Unlike its neighbours, this value uses dots and differs from the member name, so it must be
    /// referenced through the constant.
    /// </summary>
    public const string TableShading = "TABLE.SHADING.DISALLOWED";
    public const string TableColor = "TABLE_COLOR";
    public const string TableRowBreak = "TABLE_ROW_BREAK";
    public const string TableItalic = "TABLE_ITALIC";
    public const string TableUnderline = "TABLE_UNDERLINE";
    public const string TableBorder = "TABLE_BORDER";
    public const string TableTextEffects = "TABLE_TEXT_EFFECTS";
    public const string ImageAllowed = "IMAGE_ALLOWED";
    public const string ImageColorMode = "IMAGE_COLOR_MODE";
    public const string ImageOverflow = "IMAGE_OVERFLOW";
    public const string ImageExternalLink = "IMAGE_EXTERNAL_LINK";
    public const string ImageAltText = "IMAGE_ALT_TEXT";
    public const string ImageTitle = "IMAGE_TITLE";
    public const string ImageHeaderFooter = "IMAGE_HEADER_FOOTER";
    /// <summary>
    /// ImageLogoKeyword and ImageMetadata differ from the IDENTITY_IMAGE_ ids further down, so
    /// issues under one are not counted under the other.
    /// </summary>
    public const string ImageLogoKeyword = "IMAGE_LOGO_KEYWORD";
    public const string ImageMetadata = "IMAGE_METADATA";
    public const string OtherComments = "OTHER_COMMENTS";
    public const string OtherTrackedChanges = "OTHER_TRACKED_CHANGES";
    public const string OtherHiddenText = "OTHER_HIDDEN_TEXT";
    public const string OtherWhiteText = "OTHER_WHITE_TEXT";
    public const string OtherTinyFont = "OTHER_TINY_FONT";
    public const string OtherHyperlinks = "OTHER_HYPERLINKS";
    public const string OtherLocalPaths = "OTHER_LOCAL_PATHS";
    public const string OtherBookmarks = "OTHER_BOOKMARKS";
    public const string OtherFields = "OTHER_FIELDS";
    public const string OtherFootnotes = "OTHER_FOOTNOTES";
    public const string OtherEndnotes = "OTHER_ENDNOTES";
    public const string OtherTextBoxes = "OTHER_TEXTBOXES";
    public const string OtherSensitiveTerms = "OTHER_SENSITIVE_TERMS";
    public const string OtherEnglishPunctuation = "OTHER_ENGLISH_PUNCTUATION";
    public const string OtherArabicDigit = "OTHER_ARABIC_DIGIT";
    public const string OtherFullWidthLatinLetter = "OTHER_FULLWIDTH_LATIN_LETTER";
    public const string OtherFullWidthDigit = "OTHER_FULLWIDTH_DIGIT";
    public const string OtherArrowSymbol = "OTHER_ARROW_SYMBOL";
    public const string OtherCircledNumber = "OTHER_CIRCLED_NUMBER";
    public const string OtherRomanNumeral = "OTHER_ROMAN_NUMERAL";
    public const string OtherBulletSymbol = "OTHER_BULLET_SYMBOL";
    public const string OtherMathematicalSymbol = "OTHER_MATHEMATICAL_SYMBOL";
    public const string OtherCurrencySymbol = "OTHER_CURRENCY_SYMBOL";
    public const string OtherUnitSymbol = "OTHER_UNIT_SYMBOL";
    public const string OtherCustomSpecialCharacter = "OTHER_CUSTOM_SPECIAL_CHARACTER";
    /// <summary>
    /// These four OTHER_ ids are different strings from the IDENTITY_ document-property ids below,
    /// so the two groups are tracked as separate rules.
    /// </summary>
    public const string OtherDocumentAuthor = "OTHER_DOCUMENT_AUTHOR";
    public const string OtherDocumentCompany = "OTHER_DOCUMENT_COMPANY";
    public const string OtherLastSavedBy = "OTHER_LAST_SAVED_BY";
    public const string OtherTemplatePath = "OTHER_TEMPLATE_PATH";
    public const string DocumentCoverIdentity = "DOCUMENT_COVER_IDENTITY";
    public const string DocumentTocUpdated = "DOCUMENT_TOC_UPDATED";
    public const string DocumentTocHyperlinks = "DOCUMENT_TOC_HYPERLINKS";
    public const string DocumentTocFontName = "DOCUMENT_TOC_FONT_NAME";
    public const string DocumentTocFontSize = "DOCUMENT_TOC_FONT_SIZE";
    /// <summary>
    /// A separate id from OtherSensitiveTerms, so the two are counted independently.
    /// </summary>
    public const string IdentityCustomSensitiveTerm = "IDENTITY_CUSTOM_SENSITIVE_TERM";
    public const string IdentityCompanyFullName = "IDENTITY_COMPANY_FULL_NAME";
    public const string IdentityCompanyShortName = "IDENTITY_COMPANY_SHORT_NAME";
    public const string IdentityOrganizationName = "IDENTITY_ORGANIZATION_NAME";
    public const string IdentityPersonName = "IDENTITY_PERSON_NAME";
    /// <summary>
    /// These three values use an IDENTITY_ENTITY_ form with short suffixes instead of following
    /// their member names, so matching must use the value.
    /// </summary>
    public const string IdentityAdministrativeDivision = "IDENTITY_ENTITY_GPE";
    public const string IdentityLocation = "IDENTITY_ENTITY_LOC";
    public const string IdentityFacility = "IDENTITY_ENTITY_FAC";
    public const string IdentityPersonRole = "IDENTITY_PERSON_ROLE";
    public const string IdentityRole = "IDENTITY_ROLE";
    public const string IdentityContact = "IDENTITY_CONTACT";
    /// <summary>
    /// A separate id from the full-name and short-name ids above, so issues filed under one are not
    /// counted under another.
    /// </summary>
    public const string IdentityCompany = "IDENTITY_COMPANY";
    public const string IdentityPhoneNumber = "IDENTITY_PHONE_NUMBER";
    public const string IdentityEmailAddress = "IDENTITY_EMAIL_ADDRESS";
    public const string IdentityWebsite = "IDENTITY_WEBSITE";
    public const string IdentityPostalAddress = "IDENTITY_POSTAL_ADDRESS";
    public const string IdentityCreditCode = "IDENTITY_CREDIT_CODE";
    public const string IdentityIdCard = "IDENTITY_ID_CARD";
    public const string IdentityCertificateNumber = "IDENTITY_CERTIFICATE_NUMBER";
    public const string IdentityHonorAward = "IDENTITY_HONOR_AWARD";
    public const string IdentityEnterprisePerformance = "IDENTITY_ENTERPRISE_PERFORMANCE";
    public const string IdentityDocumentAuthor = "IDENTITY_DOCUMENT_AUTHOR";
    public const string IdentityDocumentCompany = "IDENTITY_DOCUMENT_COMPANY";
    public const string IdentityLastSavedBy = "IDENTITY_LAST_SAVED_BY";
    public const string IdentityTemplatePath = "IDENTITY_TEMPLATE_PATH";
    public const string IdentityCustomProperty = "IDENTITY_CUSTOM_PROPERTY";
    public const string IdentityRevisionAuthor = "IDENTITY_REVISION_AUTHOR";
    public const string IdentityRevisionTrace = "IDENTITY_REVISION_TRACE";
    public const string IdentityDeletedContent = "IDENTITY_DELETED_CONTENT";
    public const string IdentityExistingComment = "IDENTITY_EXISTING_COMMENT";
    public const string IdentityImageMetadata = "IDENTITY_IMAGE_METADATA";
    public const string IdentityImageLogoKeyword = "IDENTITY_IMAGE_LOGO_KEYWORD";
    public const string IdentityEmbeddedObjectName = "IDENTITY_EMBEDDED_OBJECT_NAME";
    public const string IdentitySuspectedEntity = "IDENTITY_SUSPECTED_ENTITY";
    public const string LegacyUnknown = "LEGACY_UNKNOWN";

    /// <summary>
    /// Each builder inserts level into a fixed pattern: HeadingRecognition(2) gives
    /// HEADING_2_RECOGNITION. The level goes in as is, so 10 gives HEADING_10_RECOGNITION and -1
    /// gives HEADING_-1_RECOGNITION, while HeadingParagraphClassification defines only levels 1 to
    /// 6.
    /// </summary>
    public static string HeadingRecognition(int level) => $"HEADING_{level}_RECOGNITION";
    /// <summary>
    /// Each call builds a new string that equals any other call with the same level by value, so
    /// these ids must be compared by value, as == on strings does.
    /// </summary>
    public static string HeadingFontName(int level) => $"HEADING_{level}_FONT_NAME";
    public static string HeadingFontSize(int level) => $"HEADING_{level}_FONT_SIZE";
    public static string HeadingFontColor(int level) => $"HEADING_{level}_FONT_COLOR";
    public static string HeadingBold(int level) => $"HEADING_{level}_BOLD";
    /// <summary>
    /// HeadingBoldProhibited(1) gives HEADING_1_BOLD_PROHIBITED, which starts with HeadingBold(1)'s
    /// HEADING_1_BOLD.
    /// </summary>
    public static string HeadingBoldProhibited(int level) => $"HEADING_{level}_BOLD_PROHIBITED";
    public static string HeadingLineSpacing(int level) => $"HEADING_{level}_LINE_SPACING";
    public static string HeadingAlignment(int level) => $"HEADING_{level}_ALIGNMENT";
    public static string HeadingParagraphBefore(int level) => $"HEADING_{level}_PARAGRAPH_BEFORE";
    public static string HeadingParagraphAfter(int level) => $"HEADING_{level}_PARAGRAPH_AFTER";
    public static string HeadingFirstLineIndent(int level) => $"HEADING_{level}_FIRST_LINE_INDENT";
    public static string HeadingLeftIndent(int level) => $"HEADING_{level}_LEFT_INDENT";
    public static string HeadingRightIndent(int level) => $"HEADING_{level}_RIGHT_INDENT";
    public static string HeadingItalic(int level) => $"HEADING_{level}_ITALIC";
    public static string HeadingUnderline(int level) => $"HEADING_{level}_UNDERLINE";
    public static string HeadingBorder(int level) => $"HEADING_{level}_BORDER";
    public static string HeadingShading(int level) => $"HEADING_{level}_SHADING";
    public static string HeadingTextEffects(int level) => $"HEADING_{level}_TEXT_EFFECTS";
}
