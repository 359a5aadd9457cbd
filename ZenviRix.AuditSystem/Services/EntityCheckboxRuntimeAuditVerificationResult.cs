/*
 * Holds the outcome of an entity-recognition audit run: a disabled pass, one or more enabled
 * passes, and a second disabled pass after enabling, alongside source-file identity and issue
 * counts. Passed folds these checks into one verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public sealed record EntityCheckboxRuntimeAuditVerificationResult(
    string SourceFileName,
    string SourceFileHash,
    long SourceFileSize,
    DateTime SourceFileModifiedTime,
    int DisabledEntityIssueCount,
    EntityRecognitionDiagnostics DisabledDiagnostics,
    EntityRecognitionDiagnostics EnabledDiagnostics,
    IReadOnlyList<int> EnabledEntityIssueCounts,
    IReadOnlyList<string> EnabledIssueSetHashes,
    int DisabledAfterEnabledEntityIssueCount,
    EntityRecognitionDiagnostics DisabledAfterEnabledDiagnostics,
    int CommentedIssueCount,
    int MergedIssueCount,
    int FailedIssueCount,
    string CommentOutputPath,
    bool MissingResourceFailureIsExplicit,
    bool SourceHashUnchanged,
    string ReportFilePath)
{
    /// <summary>
    /// True only when every enabled pass gave the same issue count and the same set hash, compared
    /// ordinally. Counts [4,4,4] pass and [4,5] fails; an empty list yields zero distinct values,
    /// so it fails too.
    /// </summary>
    public bool IsStable =>
        EnabledEntityIssueCounts.Distinct().Count() == 1 &&
        EnabledIssueSetHashes.Distinct(StringComparer.Ordinal).Count() == 1;

    /// <summary>
    /// Both disabled passes must report no issues, be skipped, and load no model or dictionary. The
    /// enabled pass must load all three resources. CommentedIssueCount and MergedIssueCount do not
    /// affect the result.
    /// </summary>
    public bool Passed =>
        DisabledEntityIssueCount == 0 &&
        DisabledDiagnostics.Skipped &&
        DisabledDiagnostics.ModelLoadCount == 0 &&
        DisabledDiagnostics.DictionaryReadCount == 0 &&
        EnabledDiagnostics.Enabled &&
        EnabledDiagnostics.ModelLoaded &&
        EnabledDiagnostics.DictionaryLoaded &&
        EnabledDiagnostics.ContextRulesLoaded &&
        DisabledAfterEnabledEntityIssueCount == 0 &&
        DisabledAfterEnabledDiagnostics.Skipped &&
        DisabledAfterEnabledDiagnostics.ModelLoadCount == 0 &&
        DisabledAfterEnabledDiagnostics.DictionaryReadCount == 0 &&
        FailedIssueCount == 0 &&
        MissingResourceFailureIsExplicit &&
        SourceHashUnchanged &&
        IsStable;
}
