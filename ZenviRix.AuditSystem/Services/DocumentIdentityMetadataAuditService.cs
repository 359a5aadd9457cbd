/*
 * Scans a Word package's metadata for values that could identify the document's author or
 * organisation, and returns them as detected entities. Detect reads core properties, extended
 * properties, attached-template relationships from the settings part, and custom properties, in
 * that order. Every candidate passes through Add, which trims it, drops empty or generic values,
 * and builds the entity and its locator. Enhanced mode widens the scan to timestamps, non-generic
 * application names and unhinted custom properties, and these are flagged for manual review. The
 * two XML readers yield nothing when their part is missing or fails to parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Packaging;

namespace ZenviRix.AuditSystem.Services;

public static class DocumentIdentityMetadataAuditService
{
    /// <summary>
    /// Each value is matched whole and case-insensitively after trimming, so a value that only
    /// contains one of these names is not treated as generic.
    /// </summary>
    private static readonly HashSet<string> GenericValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft Word",
        "Microsoft Office Word",
        "WPS Office",
        "WPS 文字",
        "Microsoft Corporation",
        "Kingsoft Office"
    };

    public static IReadOnlyList<DetectedEntity> Detect(WordprocessingDocument document, MainDocumentPart mainPart, EntityRuleSettings settings)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(mainPart);
        ArgumentNullException.ThrowIfNull(settings);
        // Both switches must be on; otherwise an empty list is returned before any part is read.
        if (!settings.EnableEntityDetection || !settings.CheckDocumentProperties)
        {
            return Array.Empty<DetectedEntity>();
        }

        var result = new List<DetectedEntity>();
        Add(result, EntityCategory.DocumentAuthor, "CoreProperties.Creator",
            document.PackageProperties.Creator, "IDENTITY_DOCUMENT_AUTHOR", EntityConfidence.High);
        Add(result, EntityCategory.LastSavedBy, "CoreProperties.LastModifiedBy",
            document.PackageProperties.LastModifiedBy, "IDENTITY_LAST_SAVED_BY", EntityConfidence.High);
        if (settings.DetectionMode == EntityDetectionMode.Enhanced)
        {
            // Timestamps are written in the round-trip "O" format; a missing date becomes null and
            // is dropped inside Add.
            Add(result, EntityCategory.DocumentAuthor, "CoreProperties.Created",
                document.PackageProperties.Created?.ToString("O"), "IDENTITY_SUSPECTED_ENTITY",
                EntityConfidence.Medium, requiresManualReview: true);
            Add(result, EntityCategory.DocumentAuthor, "CoreProperties.Modified",
                document.PackageProperties.Modified?.ToString("O"), "IDENTITY_SUSPECTED_ENTITY",
                EntityConfidence.Medium, requiresManualReview: true);
        }

        // Each leaf element of the extended properties part arrives as its local name and trimmed
        // text; the name is lowercased before the switch, and unknown names map to null.
        foreach (var extendedValue in ReadXmlProperties(document.ExtendedFilePropertiesPart))
        {
            var name = extendedValue.Name;
            var value = extendedValue.Value;
            var category = name.ToLowerInvariant() switch
            {
                "company" => (EntityCategory?)EntityCategory.DocumentCompany,
                "manager" => EntityCategory.PersonName,
                "template" => EntityCategory.TemplatePath,
                "hyperlinkbase" => EntityCategory.TemplatePath,
                _ => null
            };
            if (category.HasValue)
            {
                // The rule id follows the category: Company gives IDENTITY_DOCUMENT_COMPANY,
                // Template and HyperlinkBase give IDENTITY_TEMPLATE_PATH, and Manager falls
                // through to IDENTITY_PERSON_NAME.
                Add(result, category.Value, $"ExtendedProperties.{name}", value,
                    category.Value == EntityCategory.DocumentCompany ? "IDENTITY_DOCUMENT_COMPANY" :
                    category.Value == EntityCategory.TemplatePath ? "IDENTITY_TEMPLATE_PATH" : "IDENTITY_PERSON_NAME",
                    EntityConfidence.High);
            }
            else if (name.Equals("Application", StringComparison.OrdinalIgnoreCase) &&
                     !IsGeneric(value) && settings.DetectionMode == EntityDetectionMode.Enhanced)
            {
                // The application name is reported only in Enhanced mode and only when it is not
                // in the generic list, as a medium-confidence finding that needs review.
                Add(result, EntityCategory.OtherIdentityMarker, "ExtendedProperties.Application", value,
                    "IDENTITY_SUSPECTED_ENTITY", EntityConfidence.Medium, requiresManualReview: true);
            }
        }

        // Template URIs come from the settings part's external relationships, and each one found
        // yields its own entity.
        foreach (var template in ReadAttachedTemplates(mainPart))
        {
            Add(result, EntityCategory.TemplatePath, "DocumentSettings.AttachedTemplate", template,
                "IDENTITY_TEMPLATE_PATH", EntityConfidence.High);
        }

        foreach (var custom in ReadCustomProperties(document.CustomFilePropertiesPart))
        {
            var name = custom.Name;
            var value = custom.Value;
            if (IsGeneric(value) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Hints are case-insensitive substring tests. The first runs on the property name; the
            // second runs on the value and looks for company suffixes, an email sign and web
            // prefixes.
            var identityHint = ContainsAny(name, "author", "creator", "company", "manager", "单位", "公司", "作者", "姓名", "投标人", "模板");
            var valueHint = ContainsAny(value, "有限公司", "集团", "公司", "项目经理", "@", "http://", "https://", "www.");
            // Outside Enhanced mode a property needs at least one hint. For example, a property
            // named Reviewer with the value Draft is skipped here, but it is kept in Enhanced
            // mode.
            if (!identityHint && !valueHint && settings.DetectionMode != EntityDetectionMode.Enhanced)
            {
                continue;
            }

            // A hinted property gets Medium confidence and no review flag. An unhinted one, which
            // only reaches this point in Enhanced mode, gets Low confidence and is flagged for
            // review.
            Add(result, EntityCategory.OtherIdentityMarker, $"CustomProperty.{name}", value,
                "IDENTITY_CUSTOM_PROPERTY", identityHint || valueHint ? EntityConfidence.Medium : EntityConfidence.Low,
                requiresManualReview: !identityHint && !valueHint);
        }

        return result;
    }

    /// <summary>
    /// Every finding passes through this check. The value is trimmed, null becomes empty, and empty
    /// or generic text is discarded, so callers can pass raw property values. The entity's NodeId
    /// matches the one its locator builds from the same source part.
    /// </summary>
    private static void Add(
        ICollection<DetectedEntity> result,
        EntityCategory category,
        string sourcePart,
        string? value,
        string ruleId,
        EntityConfidence confidence,
        bool requiresManualReview = false)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0 || IsGeneric(text))
        {
            return;
        }

        result.Add(new DetectedEntity
        {
            Category = category,
            OriginalText = text,
            NormalizedText = text,
            SourcePart = sourcePart,
            NodeId = $"PACKAGE|{sourcePart.ToUpperInvariant()}",
            Locator = DocumentLocator(sourcePart, ruleId),
            Confidence = confidence,
            DetectionSource = "DocumentPackageMetadata",
            MatchedRuleId = ruleId,
            ContextText = text,
            RequiresManualReview = requiresManualReview,
            DisplayText = MakePreview(text),
            TargetType = "Document"
        });
    }

    /// <summary>
    /// Builds a package-level locator with Exact confidence and an issue code made by appending
    /// _DETECTED to the rule id. It carries a fixed failure reason, because a package property has
    /// no range in the body text.
    /// </summary>
    private static DocumentLocator DocumentLocator(string sourcePart, string ruleId)
    {
        return new DocumentLocator
        {
            NodeId = $"PACKAGE|{sourcePart.ToUpperInvariant()}",
            SourcePart = sourcePart,
            ElementType = "Document",
            StructuralPath = $"/package/properties/{sourcePart}",
            RuleId = ruleId,
            IssueCode = $"{ruleId}_DETECTED",
            Confidence = LocationConfidence.Exact,
            FailureReason = "文档属性问题没有正文字符范围，不写入正文批注。"
        };
    }

    private static IEnumerable<(string Name, string Value)> ReadXmlProperties(OpenXmlPart? part)
    {
        if (part is null)
        {
            yield break;
        }

        // The load sits in its own try block ahead of the loop, because C# does not allow a yield
        // inside a try that has a catch. Any load failure ends the sequence with no items.
        XDocument document;
        try
        {
            using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
            document = XDocument.Load(stream);
        }
        catch
        {
            yield break;
        }

        // Only leaf elements are yielded, so nested vectors contribute their inner leaves under
        // those leaves' own local names. Blank leaves are skipped.
        foreach (var element in document.Descendants().Where(item => !item.HasElements))
        {
            var value = element.Value.Trim();
            if (value.Length > 0)
            {
                yield return (element.Name.LocalName, value);
            }
        }
    }

    private static IEnumerable<(string Name, string Value)> ReadCustomProperties(OpenXmlPart? part)
    {
        if (part is null)
        {
            yield break;
        }

        XDocument document;
        try
        {
            using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
            document = XDocument.Load(stream);
        }
        catch
        {
            yield break;
        }

        foreach (var property in document.Descendants().Where(item =>
                     item.Name.LocalName.Equals("property", StringComparison.OrdinalIgnoreCase)))
        {
            // The name attribute is found by local name, case-insensitively; a property without
            // one gets a fixed placeholder name.
            var name = property.Attributes().FirstOrDefault(attribute =>
                    attribute.Name.LocalName.Equals("name", StringComparison.OrdinalIgnoreCase))?.Value?.Trim()
                ?? "未命名属性";
            // Joins the text of all leaf descendants, so whatever typed child element holds the
            // value is collected; the result is then trimmed, and empty values are dropped.
            var value = string.Concat(property.Descendants().Where(item => !item.HasElements).Select(item => item.Value)).Trim();
            if (value.Length > 0)
            {
                yield return (name, value);
            }
        }
    }

    private static IEnumerable<string> ReadAttachedTemplates(MainDocumentPart mainPart)
    {
        var settingsPart = mainPart.DocumentSettingsPart;
        if (settingsPart?.Settings is null)
        {
            yield break;
        }

        const string RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        foreach (var element in settingsPart.Settings.Descendants().Where(element =>
                     element.LocalName.Equals("attachedTemplate", StringComparison.OrdinalIgnoreCase)))
        {
            // The template element points to a relationship by its r:id. Only the settings part's
            // external relationships are searched, using an ordinal id match, and elements without
            // a matching URI are skipped.
            var relationshipId = element.GetAttribute("id", RelationshipNamespace).Value ?? string.Empty;
            var relationship = settingsPart.ExternalRelationships.FirstOrDefault(item =>
                string.Equals(item.Id, relationshipId, StringComparison.Ordinal));
            if (relationship?.Uri is not null)
            {
                yield return relationship.Uri.ToString();
            }
        }
    }

    /// <summary>
    /// Trims before the lookup, so padded values still match.
    /// </summary>
    private static bool IsGeneric(string value) => GenericValues.Contains(value.Trim());

    private static bool ContainsAny(string value, params string[] terms)
    {
        return terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private static string MakePreview(string value)
    {
        // Cuts the value to 120 characters and adds an ellipsis; for example, a 150-character
        // value becomes 121 characters.
        return value.Length <= 120 ? value : value[..120] + "…";
    }
}
