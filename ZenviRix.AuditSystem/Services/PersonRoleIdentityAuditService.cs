/*
 * Turns person-role relations from entity recognition into identity issues on an audit result.
 * AppendIssues skips relations that have a blank name or role, or whose role is a generic role
 * word. For each remaining relation it picks severity and wording from the relation's confidence
 * and stamps rule ids on a cloned role locator. It also derives a readable location and a target
 * type from the source type. Image sources also go through ImageOcrIdentityIssueSupport before
 * each issue is appended, and the return value counts the appended issues.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 人员岗位身份问题点转换。
/// </summary>
public static class PersonRoleIdentityAuditService
{
    /// <summary>
    /// Generic role words that name no specific post. A relation whose trimmed role equals one of
    /// them, by exact ordinal match, produces no issue.
    /// </summary>
    private static readonly HashSet<string> FilteredRoles = new(StringComparer.Ordinal)
    {
        "施工人员",
        "管理人员",
        "工作人员",
        "负责人"
    };

    /// <summary>
    /// 将人物-岗位实体转换为暗标身份信息问题。
    /// </summary>
    /// <param name="relations">实体识别阶段产出的人物岗位关系。关系中的原始 DOM 对象会被忽略，只使用其结构化位置和文本结果。</param>
    /// <param name="result">审核结果收集器。问题会追加到 <see cref="AuditRunResult.Issues"/>。</param>
    /// <returns>本次追加的身份问题数量。</returns>
    public static int AppendIssues(IEnumerable<PersonRoleEntity> relations, AuditRunResult result)
    {
        ArgumentNullException.ThrowIfNull(relations);
        ArgumentNullException.ThrowIfNull(result);

        var addedCount = 0;
        foreach (var relation in relations)
        {
            if (!IsIssueEligible(relation))
            {
                continue;
            }

            // Person and role are joined by a single space, and the result is reused as Actual,
            // SourceText, EntityText and inside the message.
            var entityText = relation.PersonName + " " + relation.Role;
            var (severity, message, expected) = ResolvePresentation(relation, entityText);
            // Rule ids are written onto the object returned by Clone rather than onto
            // relation.RoleLocation, and the highlight start and length are read from this same
            // object.
            var location = relation.RoleLocation.Clone();
            location.RuleId = "IDENTITY_ROLE";
            location.IssueCode = "IDENTITY_ROLE";

            var issue = new AuditIssue
            {
                RuleId = "IDENTITY_ROLE",
                IssueCode = "IDENTITY_ROLE",
                Category = "暗标身份信息",
                Severity = severity,
                Location = BuildLocation(relation.SourceType, location),
                Message = message,
                Expected = expected,
                Actual = entityText,
                SourceText = entityText,
                EntityText = entityText,
                Person = relation.PersonName,
                Role = relation.Role,
                SourceType = relation.SourceType.ToString(),
                TargetType = GetTargetType(relation.SourceType),
                AnchorText = relation.Role,
                HighlightText = relation.Role,
                HighlightStart = location.CharacterStart,
                HighlightLength = location.CharacterLength,
                Locator = location,
                DetectionConfidence = relation.Confidence,
                DetectionSource = "EntityV2.PersonRoleEntity",
                DetectedEntityType = "人员岗位关联",
                Reason = "暗标禁止出现可识别的人员与岗位身份信息。"
            };

            if (ImageOcrIdentityIssueSupport.IsImage(relation.SourceType))
            {
                ImageOcrIdentityIssueSupport.Apply(issue, location, relation.Confidence);
            }

            result.Issues.Add(issue);
            addedCount++;
        }

        return addedCount;
    }

    private static bool IsIssueEligible(PersonRoleEntity relation)
    {
        return !string.IsNullOrWhiteSpace(relation.PersonName)
            && !string.IsNullOrWhiteSpace(relation.Role)
            && !FilteredRoles.Contains(relation.Role.Trim());
    }

    private static (AuditIssueSeverity Severity, string Message, string Expected) ResolvePresentation(
        PersonRoleEntity relation,
        string entityText)
    {
        // High confidence gives a Serious issue. Medium and every other value give a Tip that asks
        // for manual review, and the fallback arm uses its own low-confidence wording.
        return relation.Confidence switch
        {
            EntityConfidence.High => (
                AuditIssueSeverity.Serious,
                $"发现明确的人员岗位身份信息“{entityText}”。",
                "不包含可识别的人员与岗位身份关联信息"),
            EntityConfidence.Medium => (
                AuditIssueSeverity.Tip,
                $"发现人员岗位身份信息“{entityText}”，请人工复核。",
                "人工复核人员与岗位身份关联是否构成暗标信息"),
            _ => (
                AuditIssueSeverity.Tip,
                $"发现低置信度人员岗位信息“{entityText}”，请人工复核。",
                "人工复核低置信度人员与岗位身份关联")
        };
    }

    private static string BuildLocation(EntityTextSourceType sourceType, DocumentLocator location)
    {
        // A table position takes precedence over the source type. Indices are zero-based, so
        // TableIndex 0, RowIndex 2 and CellIndex 1 render as 第1表 第3行 第2列.
        if (location.TableIndex >= 0)
        {
            return $"第{location.TableIndex + 1}表 第{location.RowIndex + 1}行 第{location.CellIndex + 1}列";
        }

        // Without a table position, header, footer and comment sources get fixed labels and images
        // use the image helper. Other sources use a one-based body paragraph number when
        // BodyParagraphIndex is non-negative, and otherwise the locator's SourcePart.
        return sourceType switch
        {
            EntityTextSourceType.Header => "页眉",
            EntityTextSourceType.Footer => "页脚",
            EntityTextSourceType.Comment => "批注",
            EntityTextSourceType.Image => ImageOcrIdentityIssueSupport.BuildLocation(location),
            _ when location.BodyParagraphIndex >= 0 => $"正文第{location.BodyParagraphIndex + 1}段",
            _ => location.SourcePart
        };
    }

    private static string GetTargetType(EntityTextSourceType sourceType)
    {
        // Any source outside the five listed kinds, including body text, maps to
        // DocumentParagraph.
        return sourceType switch
        {
            EntityTextSourceType.TableCell => "TableCellParagraph",
            EntityTextSourceType.Header => "HeaderParagraph",
            EntityTextSourceType.Footer => "FooterParagraph",
            EntityTextSourceType.Comment => "CommentParagraph",
            EntityTextSourceType.Image => "ImageOcrText",
            _ => "DocumentParagraph"
        };
    }
}
