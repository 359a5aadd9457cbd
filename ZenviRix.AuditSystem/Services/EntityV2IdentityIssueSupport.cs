/*
 * Turns one detected identity text (a company, contact or person name) into an AuditIssue for a
 * blind-bid check. CreateIssue stamps the rule id on the cloned locator and uses confidence to
 * choose the severity and wording. The private helpers supply the readable location, target type,
 * category and reason. Image sources are then passed to ImageOcrIdentityIssueSupport for further
 * handling.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ZenviRix.AuditSystem.Models;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services
{
    internal static class EntityV2IdentityIssueSupport
    {
        public static AuditIssue CreateIssue(
            string ruleId,
            string text,
            string entityName,
            EntityTextSourceType sourceType,
            DocumentLocator sourceLocation,
            EntityConfidence confidence)
        {
            // The rule id and issue code are set on the object Clone returns. That object then
            // serves as the issue's Locator and supplies its highlight span.
            var location = sourceLocation.Clone();
            location.RuleId = ruleId;
            location.IssueCode = ruleId;
            // Only High confidence gives Serious severity and a definite message. Any other
            // confidence gives Format severity and asks for manual review.
            var high = confidence == EntityConfidence.High;
            var issue = new AuditIssue
            {
                RuleId = ruleId,
                IssueCode = ruleId,
                Category = ResolveCategory(ruleId),
                Severity = high ? AuditIssueSeverity.Serious : AuditIssueSeverity.Format,
                Location = BuildLocation(sourceType, location),
                Message = high
                    ? $"发现可能暴露投标人身份的{entityName}“{text}”。"
                    : $"发现疑似{entityName}“{text}”，请人工复核。",
                Expected = high ? "不包含可识别投标人身份的信息" : "人工复核该身份信息是否构成暗标风险",
                Actual = text,
                SourceText = text,
                EntityText = text,
                SourceType = sourceType.ToString(),
                TargetType = GetTargetType(sourceType),
                AnchorText = text,
                HighlightText = text,
                HighlightStart = location.CharacterStart,
                HighlightLength = location.CharacterLength,
                Locator = location,
                DetectionConfidence = confidence,
                DetectionSource = "EntityV2.EntityTextSegment",
                DetectedEntityType = entityName,
                Reason = ResolveReason(ruleId, entityName)
            };

            // Apply runs only after every field above is filled, and it receives the same location
            // and confidence.
            if (ImageOcrIdentityIssueSupport.IsImage(sourceType))
            {
                ImageOcrIdentityIssueSupport.Apply(issue, location, confidence);
            }

            return issue;
        }

        private static string BuildLocation(EntityTextSourceType sourceType, DocumentLocator location)
        {
            // A table position takes precedence over the source type. The indices are zero-based
            // and shown one-based, so TableIndex 0, RowIndex 2, CellIndex 1 reads 第1表 第3行 第2列.
            if (location.TableIndex >= 0)
            {
                return $"第{location.TableIndex + 1}表 第{location.RowIndex + 1}行 第{location.CellIndex + 1}列";
            }

            // Body text falls to the default branch, which gives the paragraph number, or
            // SourcePart when BodyParagraphIndex is negative.
            return sourceType switch
            {
                EntityTextSourceType.Header => "页眉",
                EntityTextSourceType.Footer => "页脚",
                EntityTextSourceType.Comment => "批注",
                EntityTextSourceType.Image => ImageOcrIdentityIssueSupport.BuildLocation(location),
                _ => location.BodyParagraphIndex >= 0 ? $"正文第{location.BodyParagraphIndex + 1}段" : location.SourcePart
            };
        }

        private static string GetTargetType(EntityTextSourceType sourceType)
        {
            // Any source type not listed here, body text included, maps to DocumentParagraph.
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

        private static string ResolveCategory(string ruleId)
        {
            // Only the company and contact rules get the first category; every other rule id gets
            // the second.
            return ruleId is "IDENTITY_COMPANY" or "IDENTITY_CONTACT" ? "暗标身份信息" : "暗标与身份信息";
        }

        private static string ResolveReason(string ruleId, string entityName)
        {
            // Rule ids not listed here get a generic reason built from the entity name.
            return ruleId switch
            {
                "IDENTITY_COMPANY" => "暗标禁止出现投标单位身份信息。",
                "IDENTITY_CONTACT" => "暗标禁止出现可识别的联系方式。",
                "IDENTITY_PERSON_NAME" => "暗标禁止出现可识别的人员姓名信息。",
                _ => "暗标禁止出现可识别的" + entityName + "。"
            };
        }
    }
}
