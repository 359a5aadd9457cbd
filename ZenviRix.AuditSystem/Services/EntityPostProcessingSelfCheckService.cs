/*
 * Runs the entity post-processing pipeline against fixed sample inputs and writes a PASS/FAIL
 * report. Run loads one rule policy and sends single candidates through a local helper that
 * returns the lone accepted item or null. Each outcome is tallied by the local Check, which
 * updates counters that Run's closures share. A Word round trip follows: it builds a small .docx,
 * indexes and scans it, runs detection five times with a stub model provider, and checks where
 * entities land and whether results repeat. Results go to a UTF-8 text file without a byte-order
 * mark and to the returned result object.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZenviRix.AuditSystem.Models;
using ZenviRix.EntityRecognition.Core;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class EntityPostProcessingSelfCheckService
{
    public static EntityPostProcessingSelfCheckResult Run(string diagnosticsDirectory)
    {
        // The diagnostics root is created if absent, and each run gets its own subfolder named
        // with a local-time stamp to the millisecond, so reports from earlier runs are kept.
        Directory.CreateDirectory(diagnosticsDirectory);
        var folder = Path.Combine(diagnosticsDirectory, "EntityPostProcess_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(folder);
        var reportFile = Path.Combine(folder, "entity-post-process-report.txt");
        var details = new List<string>();
        int passed = 0, failed = 0, falsePositive = 0, falseNegative = 0;
        // The policy is loaded once and passed to every Process call below, so all checks are
        // judged by the same rules.
        var policy = new EntityRecognitionRuleLibraryService().Load().CreatePostProcessingPolicy();
        var post = new EntityPostProcessor();

        // Wraps one candidate with Medium confidence and fixed ids, runs it through the processor
        // alone and returns its single accepted result, or null when it is rejected.
        // SingleOrDefault throws if more than one item is accepted for the one input.
        ProcessedEntityCandidate? Candidate(
            string text,
            EntityCandidateType type,
            string? raw = null,
            string nodeId = "node-1",
            bool dictionaryMatched = false,
            bool explicitRoleCheck = false)
        {
            raw ??= text;
            // When raw is a prefix of text, as with "九阡雅" inside "九阡雅苑", start is 0. If raw does
            // not occur in text, IndexOf gives -1 and that value is stored as the start.
            var start = text.IndexOf(raw, StringComparison.Ordinal);
            var item = new EntityCandidate
            {
                Id = "candidate-1",
                RawText = raw,
                Type = type,
                Confidence = EntityCandidateConfidence.Medium,
                CharacterStart = start,
                CharacterLength = raw.Length,
                SourcePart = "MainDocument",
                NodeId = nodeId,
                ContextText = text,
                DetectionSource = "SelfCheckModel",
                DictionaryMatched = dictionaryMatched,
                IsExplicitRoleCheck = explicitRoleCheck
            };
            return post.Process(new[] { item }, policy).Accepted.SingleOrDefault();
        }

        // Every administrative-division name must be accepted with High final confidence. A miss
        // counts as a false negative.
        foreach (var place in new[] { "贵州省", "安徽省", "贵阳市", "蚌埠市", "三都县", "南明区", "龙子湖区", "三合街道", "凤羽街道", "都江镇", "大河镇", "中和镇", "周覃镇", "九阡镇" })
        {
            var item = Candidate(place, EntityCandidateType.AdministrativeDivision);
            Check("行政区划正例 " + place, item != null && item.FinalConfidence == EntityFinalConfidence.High, isFalseNegative: true);
        }
        // Construction functional areas submitted as Location must be rejected outright. Any
        // acceptance counts as a false positive.
        foreach (var area in new[] { "监控分区", "安装分区", "施工分区", "办公区", "生活区", "材料堆放区", "作业区", "功能区", "施工现场", "设备检修区" })
            Check("施工功能区过滤 " + area, Candidate(area, EntityCandidateType.Location) == null, isFalsePositive: true);
        foreach (var term in new[] { "法兰", "余方", "余方清运", "台账", "沉淀", "卫生间", "管道", "阀门", "摄像头", "混凝土" })
            Check("工程普通名词过滤 " + term, Candidate(term, EntityCandidateType.Location) == null, isFalsePositive: true);
        foreach (var org in new[] { "建设单位", "环保管理小组", "居委会", "社区居委会", "政府", "派出所" })
            Check("机构泛称过滤 " + org, Candidate(org, EntityCandidateType.Organization) == null, isFalsePositive: true);
        Check("完整公司名称保留", Candidate("安徽XX建设工程有限公司", EntityCandidateType.CompanyFullName)?.FinalConfidence == EntityFinalConfidence.High, isFalseNegative: true);
        Check("具体居民委员会保留", Candidate("凤羽街道XX社区居民委员会", EntityCandidateType.Organization)?.FinalConfidence == EntityFinalConfidence.High, isFalseNegative: true);
        Check("具体派出所保留", Candidate("XX公安局XX派出所", EntityCandidateType.Organization)?.FinalConfidence == EntityFinalConfidence.High, isFalseNegative: true);
        Check("地点专名保留", Candidate("阳光花园小区", EntityCandidateType.Location)?.FinalConfidence == EntityFinalConfidence.High, isFalseNegative: true);
        Check("设施专名保留", Candidate("XX工业园", EntityCandidateType.Facility)?.Decision == EntityDecision.Accepted, isFalseNegative: true);
        Check("岗位名称过滤", Candidate("质量员", EntityCandidateType.PersonName) == null, isFalsePositive: true);
        Check("项目经理过滤", Candidate("项目经理", EntityCandidateType.PersonName) == null, isFalsePositive: true);
        // DictionaryMatched is set to true here, so these checks require generic-term filtering to
        // win over a dictionary hit.
        foreach (var term in new[] { "终端", "全程旁站", "全程监督", "项目经理", "质检报告" })
            Check("普通工程词即使词典命中也过滤 " + term, Candidate(term, EntityCandidateType.Other, dictionaryMatched: true) == null, isFalsePositive: true);
        // The role word takes three characters before the name, so the trimmed name must start at
        // offset 3 of the context.
        var withRole = Candidate("质量员张三", EntityCandidateType.PersonName);
        Check("岗位加姓名仅保留姓名", withRole is { CorrectedText: "张三", CorrectedStart: 3, FinalConfidence: EntityFinalConfidence.High }, isFalseNegative: true);
        // Here the name comes first, so after the trailing role is stripped the start stays at 0.
        var withName = Candidate("张三任质量员", EntityCandidateType.PersonName);
        Check("姓名加岗位仅保留姓名", withName is { CorrectedText: "张三", CorrectedStart: 0, FinalConfidence: EntityFinalConfidence.High }, isFalseNegative: true);
        // The raw text stops one character short of the word in the context. The processor must
        // extend it to the full word.
        var truncated = Candidate("九阡雅苑", EntityCandidateType.Location, raw: "九阡雅");
        Check("九阡雅苑截断修复", truncated is { CorrectedText: "九阡雅苑" }, isFalseNegative: true);
        var truncatedStreet = Candidate("凤羽街道", EntityCandidateType.AdministrativeDivision, raw: "凤羽街");
        Check("凤羽街道截断修复", truncatedStreet is { CorrectedText: "凤羽街道" }, isFalseNegative: true);
        var truncatedCommunity = Candidate("都江滨江社区", EntityCandidateType.Location, raw: "都江滨江社");
        Check("社区截断修复", truncatedCommunity is { CorrectedText: "都江滨江社区" }, isFalseNegative: true);
        // The whole phrase is submitted as raw, and the processor must trim it back to the
        // community name.
        var overExpanded = Candidate("都江滨江社区管理布局", EntityCandidateType.Location);
        Check("社区过度扩张修复", overExpanded is { CorrectedText: "都江滨江社区" }, isFalseNegative: true);
        Check("章节号和机构泛称过滤", Candidate("6.1.3.1与派出所", EntityCandidateType.Organization) == null, isFalsePositive: true);

        // These candidates are processed as one batch so that overlap and duplicate handling
        // across candidates can be seen. The static overload sets no dictionary or role flags.
        var processed = post.Process(new[]
        {
            EntityPostProcessingSelfCheckService.Candidate("1", "都江", 0, "都江滨江社区", EntityCandidateType.Location, "same-node"),
            EntityPostProcessingSelfCheckService.Candidate("2", "都江滨江", 0, "都江滨江社区", EntityCandidateType.Location, "same-node"),
            EntityPostProcessingSelfCheckService.Candidate("3", "都江滨江社区", 0, "都江滨江社区", EntityCandidateType.Location, "same-node"),
            EntityPostProcessingSelfCheckService.Candidate("4", "张三", 0, "张三", EntityCandidateType.PersonName, "node-a"),
            EntityPostProcessingSelfCheckService.Candidate("5", "张三", 0, "张三", EntityCandidateType.PersonName, "node-b")
        }, policy);
        // The three overlapping spans on "same-node" all start at 0. Exactly one may survive, and
        // it must be the longest.
        Check("同位置最长合法实体优先", processed.Accepted.Count(item => item.NodeId == "same-node") == 1 && processed.Accepted.Any(item => item.NodeId == "same-node" && item.CorrectedText == "都江滨江社区"), isFalseNegative: true);
        // The same text on node-a and node-b must both survive, so duplicates are told apart by
        // position, not by text alone.
        Check("同名不同位置分别保留", processed.Accepted.Count(item => item.CorrectedText == "张三") == 2, isFalseNegative: true);
        // With isFalseNegative false and no false-positive flag, a failure here adds only to the
        // failed count. The candidate must stay Medium rather than be raised to High.
        Check("低置信候选不升级", Candidate("XX路", EntityCandidateType.Location)?.FinalConfidence == EntityFinalConfidence.Medium, isFalseNegative: false);
        var diagnosticResult = post.Process(new[] { EntityPostProcessingSelfCheckService.Candidate("diagnostic", "监控分区", 0, "监控分区", EntityCandidateType.Location, "diagnostic-node") }, policy);
        // Single requires exactly one diagnostic record for the one rejected input.
        var diagnostic = diagnosticResult.Diagnostics.Single();
        // Both error flags are left unset, so a failure here counts only as a plain failure.
        Check("候选诊断证据完整", diagnostic.RawText == "监控分区" && diagnostic.CorrectedText == "监控分区" && diagnostic.GenericMatched && diagnostic.FinalConfidence == EntityFinalConfidence.Rejected && diagnostic.RejectReason == "ConstructionFunctionalArea");

        // Any exception from the Word round trip becomes one failed check plus a sanitized message
        // in details, so the report is still written.
        try
        {
            RunWordIntegration(folder, Check);
        }
        catch (Exception ex)
        {
            Check("Word跨Run/表格/标题/正文/页眉页脚集成", false, isFalseNegative: true);
            details.Add("Word integration exception: " + AppLogService.SanitizeForDisplay(ex.Message));
        }

        // The overall result passes only when nothing failed. The false-positive and
        // false-negative tallies are subsets of the failed count.
        var passedSelfCheck = failed == 0;
        // The report holds a fixed header, the counts, a blank separator, then one line per check
        // in the order the checks ran.
        File.WriteAllLines(reportFile, new[]
        {
            "Entity post-processing self-check",
            "Passed=" + passed.ToString(CultureInfo.InvariantCulture),
            "Failed=" + failed.ToString(CultureInfo.InvariantCulture),
            "FalsePositive=" + falsePositive.ToString(CultureInfo.InvariantCulture),
            "FalseNegative=" + falseNegative.ToString(CultureInfo.InvariantCulture),
            "Result=" + (passedSelfCheck ? "PASS" : "FAIL"),
            string.Empty
        }.Concat(details), new UTF8Encoding(false));
        return new EntityPostProcessingSelfCheckResult
        {
            Passed = passedSelfCheck,
            PassedCount = passed,
            FailedCount = failed,
            FalsePositiveCount = falsePositive,
            FalseNegativeCount = falseNegative,
            Details = details,
            ReportFilePath = reportFile
        };

        // Appends each check's name and verdict in call order and updates the counters captured
        // from Run. The two flags matter only on failure, and both may be set at once.
        void Check(
            string name,
            bool condition,
            bool isFalsePositive = false,
            bool isFalseNegative = false)
        {
            details.Add(name + ": " + (condition ? "PASS" : "FAIL"));
            if (condition) passed++;
            else
            {
                failed++;
                if (isFalsePositive) falsePositive++;
                if (isFalseNegative) falseNegative++;
            }
        }
    }

    /// <summary>
    /// Builds a raw candidate without running the processor, for tests that need several candidates
    /// processed together. Callers supply the start offset explicitly.
    /// </summary>
    private static EntityCandidate Candidate(
        string id,
        string raw,
        int start,
        string context,
        EntityCandidateType type,
        string nodeId) => new()
        {
            Id = id,
            RawText = raw,
            Type = type,
            Confidence = EntityCandidateConfidence.Medium,
            CharacterStart = start,
            CharacterLength = raw.Length,
            SourcePart = "MainDocument",
            NodeId = nodeId,
            ContextText = context,
            DetectionSource = "SelfCheckModel"
        };

    /// <summary>
    /// The check delegate's last two arguments are, in order, isFalsePositive and isFalseNegative,
    /// passed by position.
    /// </summary>
    private static void RunWordIntegration(string root, Action<string, bool, bool, bool> check)
    {
        var integrationPath = Path.Combine(root, "entity-post-process-integration.docx");
        CreateWordIntegrationDocument(integrationPath);
        // The generated file is opened read-only. The index is built from the whole package, so
        // header and footer text can be located as well as the body.
        using var wordDocument = WordprocessingDocument.Open(integrationPath, false);
        var index = DocumentAuditIndexBuilder.Build(wordDocument, CancellationToken.None);
        var scan = new CharacterClassificationService(null).Scan(index, new OtherRuleSettings(), CancellationToken.None);
        // Among the optional categories, only company and person-name checks are enabled, with the
        // local model used in Enhanced mode.
        var settings = new EntityRuleSettings
        {
            EnableEntityDetection = true,
            EnableLocalModel = true,
            DetectionMode = EntityDetectionMode.Enhanced,
            CheckCompanyNames = true,
            CheckPersonNames = true,
            CheckPersonRoles = false,
            CheckContactInformation = false,
            CheckIdentityNumbers = false,
            CheckHonorAndPerformance = false
        };
        // Each of the five iterations creates a fresh service and provider. Its snapshot joins
        // node, offset and text sorted by node and start, so equal strings mean the same entities
        // at the same places.
        var serializationSnapshots = new string[5];
        EntityDetectionResult firstResult = new();
        for (var iteration = 0; iteration < serializationSnapshots.Length; iteration++)
        {
            using var service = new EntityDetectionService(null, null, new IntegrationModelProvider());
            var result = service.DetectAsync(scan, settings, null, CancellationToken.None).GetAwaiter().GetResult();
            if (iteration == 0)
                firstResult = result;
            serializationSnapshots[iteration] = string.Join("|", result.Entities
                .OrderBy(item => item.NodeId)
                .ThenBy(item => item.CharacterStart)
                .Select(item => item.NodeId + ":" + item.CharacterStart + ":" + item.OriginalText));
        }
        // The generic term must appear among the candidates and among the filtered items with
        // reason CommonEngineeringNoun, while the name must appear as effective.
        check("实体结果区分候选、有效和过滤项",
            firstResult.CandidateEntities.Any(item => item.OriginalText == "终端")
            && firstResult.EffectiveEntities.Any(item => item.OriginalText == "张三")
            && firstResult.FilteredEntities.Any(item => item.Candidate.OriginalText == "终端" && item.Reason == "CommonEngineeringNoun"),
            false, true);
        var auditResult = new AuditRunResult { IsCompleted = true };
        // The detection result is turned into audit issues, and none of the generic terms may show
        // up as an issue's actual text.
        EntityDetectionService.AppendIssues(firstResult, auditResult, settings);
        check("普通工程词不会进入问题或Word批注来源",
            !auditResult.Issues.Any(item => new[] { "终端", "全程旁站", "全程监督", "项目经理", "质检报告" }.Contains(item.Actual, StringComparer.Ordinal)),
            true, false);
        check("行政区划和地点候选不进入身份问题列表",
            !auditResult.Issues.Any(item => item.RuleId is "IDENTITY_ENTITY_GPE" or "IDENTITY_ENTITY_LOC" or "IDENTITY_ENTITY_FAC"),
            true, false);
        // In the document "九阡雅苑" is split across two runs. The locator must cover all four
        // characters even though the model reported only three.
        check("Word跨Run定位", firstResult.Entities.Any(item => item.OriginalText == "九阡雅苑" && item.Locator?.CharacterLength == "九阡雅苑".Length), false, true);
        check("Word表格实体", firstResult.Entities.Any(item => item.OriginalText == "都江滨江社区" && item.TargetType == nameof(DocumentNodeKind.TableCellParagraph)), false, true);
        check("Word标题实体", firstResult.Entities.Any(item => item.OriginalText == "三都县" && item.Locator?.HeadingLevel == 1), false, true);
        // The body paragraph puts the role word before the name, so the trimmed name must start at
        // offset 3.
        check("Word正文岗位姓名", firstResult.Entities.Any(item => item.OriginalText == "张三" && item.CharacterStart == 3), false, true);
        check("Word页眉实体", firstResult.Entities.Any(item => item.OriginalText == "凤羽街道" && item.TargetType == nameof(DocumentNodeKind.HeaderParagraph)), false, true);
        check("Word页脚实体", firstResult.Entities.Any(item => item.OriginalText == "安徽XX建设工程有限公司" && item.TargetType == nameof(DocumentNodeKind.FooterParagraph)), false, true);
        // The functional-area term is reported by the stub model in the body paragraph but must
        // not survive detection.
        check("Word施工功能区未报告", !firstResult.Entities.Any(item => item.OriginalText.Contains("监控分区", StringComparison.Ordinal)), true, false);
        // Stability counts only as a plain failure, since neither error flag is set.
        check("Word连续5次稳定", serializationSnapshots.Distinct(StringComparer.Ordinal).Count() == 1, false, false);
    }

    /// <summary>
    /// Builds the test document: a heading paragraph, a body sentence with a role, a name and a
    /// functional area, a word split over two runs, a one-cell table, and a paragraph of generic
    /// terms. A header and a footer part are linked through the section properties.
    /// </summary>
    private static void CreateWordIntegrationDocument(string path)
    {
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
        var body = main.Document.AppendChild(new Body());
        body.Append(
            new Paragraph(new Run(new Text("三都县")))
            {
                // The Heading1 style and outline level 0 give this paragraph its heading status,
                // and RunWordIntegration expects level 1 for it.
                ParagraphProperties = new ParagraphProperties(
                    new ParagraphStyleId { Val = "Heading1" },
                    new OutlineLevel { Val = 0 })
            },
            new Paragraph(new Run(new Text("质量员张三在监控分区工作。"))),
            new Paragraph(new Run(new Text("九阡雅")), new Run(new Text("苑"))),
            new Table(new TableRow(new TableCell(new Paragraph(new Run(new Text("都江滨江社区")))))),
            new Paragraph(new Run(new Text("终端全程旁站全程监督项目经理质检报告。"))));

        var headerPart = main.AddNewPart<HeaderPart>();
        headerPart.Header = new Header(new Paragraph(new Run(new Text("凤羽街道"))));
        headerPart.Header.Save();
        var footerPart = main.AddNewPart<FooterPart>();
        footerPart.Footer = new Footer(new Paragraph(new Run(new Text("安徽XX建设工程有限公司"))));
        footerPart.Footer.Save();
        // Section properties are appended last in the body, and the header and footer references
        // point to their parts by relationship id.
        body.Append(new SectionProperties(
            new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(headerPart) },
            new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footerPart) }));
        main.Document.Save();
    }

    /// <summary>
    /// A stub model that ignores settings and finds fixed terms by plain substring search in each
    /// paragraph node. Several terms are reported with truncated raw text so that the
    /// post-processor's repair step is exercised.
    /// </summary>
    private sealed class IntegrationModelProvider : ILocalNerModelProvider
    {
        public EntityModelInfo GetModelInfo(EntityRuleSettings settings) => new()
        {
            IsAvailable = true,
            Status = "专项集成模型"
        };

        public Task<IReadOnlyList<DetectedEntity>> DetectAsync(
            CharacterScanResult scan,
            EntityRuleSettings settings,
            CancellationToken cancellationToken)
        {
            var output = new List<DetectedEntity>();
            // A null document index yields no nodes, so the provider returns an empty list.
            foreach (var node in scan.DocumentIndex?.ParagraphNodes ?? Array.Empty<DocumentIndexNode>())
            {
                Add(node, "三都县", "三都县", EntityCategory.AdministrativeDivision);
                Add(node, "质量员张三", "质量员张三", EntityCategory.PersonName);
                Add(node, "监控分区", "监控分区", EntityCategory.Location);
                Add(node, "九阡雅苑", "九阡雅", EntityCategory.Location);
                Add(node, "都江滨江社区", "都江滨江社", EntityCategory.Location);
                Add(node, "凤羽街道", "凤羽街", EntityCategory.AdministrativeDivision);
                Add(node, "安徽XX建设工程有限公司", "安徽XX建设工程有限公司", EntityCategory.CompanyFullName);
            }

            // The generic terms are added in a second pass, so the output lists all named terms
            // for every node before any generic term.
            foreach (var node in scan.DocumentIndex?.ParagraphNodes ?? Array.Empty<DocumentIndexNode>())
            {
                Add(node, "终端", "终端", EntityCategory.OtherIdentityMarker);
                Add(node, "全程旁站", "全程旁站", EntityCategory.PersonName);
                Add(node, "全程监督", "全程监督", EntityCategory.PersonName);
                Add(node, "项目经理", "项目经理", EntityCategory.PersonName);
                Add(node, "质检报告", "质检报告", EntityCategory.OtherIdentityMarker);
            }
            return Task.FromResult<IReadOnlyList<DetectedEntity>>(output);

            void Add(
                DocumentIndexNode node,
                string contextTerm,
                string raw,
                EntityCategory category)
            {
                // The position comes from contextTerm, but the span length comes from raw. For
                // "九阡雅苑" found at 0 with raw "九阡雅", the span is 0 to 3. Only the first occurrence
                // in each node is reported, and a node without the term adds nothing.
                var start = node.OriginalText.IndexOf(contextTerm, StringComparison.Ordinal);
                if (start < 0) return;
                output.Add(new DetectedEntity
                {
                    Category = category,
                    OriginalText = raw,
                    NormalizedText = raw,
                    CharacterStart = start,
                    CharacterLength = raw.Length,
                    SourcePart = node.SourcePart,
                    NodeId = node.NodeId,
                    Locator = scan.DocumentIndex!.CreateLocator(
                        node,
                        start,
                        raw.Length,
                        confidence: LocationConfidence.Exact),
                    Confidence = EntityConfidence.High,
                    DetectionSource = "IntegrationModel",
                    MatchedRuleId = EntityDetectionService.ResolveRuleId(category),
                    ContextText = node.OriginalText,
                    TargetType = EntityDetectionService.GetTargetType(node)
                });
            }
        }
    }
}
