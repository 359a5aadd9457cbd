/*
 * Serves as the WPF startup entry. The constructor hooks three global exception handlers.
 * OnStartup merges the command-line arguments and checks them for several headless verification
 * switches, in a fixed order. Each switch runs one service, logs the result or writes a report,
 * and shuts down with its own pair of exit codes. If no switch matches, startup prepares local
 * data directories, logs the build, runs a self-check, and enforces the unified gate and the
 * optional offline license. It then loads rules, the rule profile and enablement, shows the main
 * window and, if enabled, queues an update check at idle priority. The first matching switch wins
 * and returns, so with two switches only the earlier one runs.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using ZenviRix.AuditSystem.Dialogs;
using ZenviRix.AuditSystem.ViewModels;
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.Models;

using System.Text;
using ZenviRix.UnifiedLicense;

namespace ZenviRix.AuditSystem;

public partial class App : Application
{
    /// <summary>
    /// The handlers are subscribed in the constructor, before OnStartup runs, so exceptions raised
    /// while a verification mode or the main window is running reach them too.
    /// </summary>
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Arguments come from e.Args and from the process command line, whose first entry (the
        // executable) is skipped. They are merged and de-duplicated case-insensitively, so
        // "--Self-Test" given in both sources appears once. Every switch test below also compares
        // case-insensitively.
        string[] startupArguments = e.Args
            .Concat(Environment.GetCommandLineArgs().Skip(1))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Runtime font audit mode. Unlike most other modes, it creates the local directories and
        // writes the startup log first. The document and rule profile paths come from environment
        // variables and become empty strings when those are unset.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--runtime-font-audit-console", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                LocalDataPathService.EnsureDirectories();
                RuntimeBuildInfoService.WriteStartupLog();
                string documentPath = Environment.GetEnvironmentVariable("ZENVIRIX_RUNTIME_FONT_DOCUMENT")
                    ?? string.Empty;
                string ruleProfilePath = Environment.GetEnvironmentVariable("ZENVIRIX_RUNTIME_RULE_PROFILE")
                    ?? string.Empty;
                // A missing or non-numeric ZENVIRIX_RUNTIME_REPEAT falls back to 1. Zero and
                // negative values parse and are passed through unchanged.
                int repeatCount = int.TryParse(
                    Environment.GetEnvironmentVariable("ZENVIRIX_RUNTIME_REPEAT"),
                    out int parsedRepeatCount)
                    ? parsedRepeatCount
                    : 1;
                // The diagnostics directory is resolved here and passed in. The log records only
                // the file name and a path hash, not the full path. The count list is joined with
                // commas, e.g. "3,3,3".
                var result = RuntimeDocumentAuditVerificationService.Run(
                    documentPath,
                    ruleProfilePath,
                    repeatCount,
                    AuditRegressionTestService.GetWritableDiagnosticsDirectory());
                AppLogService.WriteInfo(
                    $"真实文档运行验证完成：File={result.SourceFileName};" +
                    $"PathHash={result.SourcePathHash};" +
                    $"Counts={string.Join(",", result.SuperscriptCalibriCounts)};" +
                    $"Stable={result.IsStable}");
                // An unstable result and an exception both exit with -9, so only the log tells
                // them apart.
                Shutdown(result.IsStable ? 0 : -9);
            }
            catch (Exception ex)
            {
                AppLogService.WriteError("真实文档运行路径验证失败。", ex);
                Shutdown(-9);
            }

            // Shutdown only requests the application to end and does not leave OnStartup, so this
            // return is what keeps control from falling through to the interactive startup below.
            // The same holds for every return after a Shutdown call.
            return;
        }



        // Local character format check. The service locates its own sample document. The
        // diagnostics directory comes from an environment variable, or falls back to the writable
        // diagnostics directory. The exit code is 0 on pass, -10 on failure and -11 on exception.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--local-character-123-self-test-console", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                string documentPath = LocalCharacterFormat123SelfCheckService.FindDefaultDocumentPath();
                string diagnosticsDirectory = Environment.GetEnvironmentVariable("ZENVIRIX_LOCAL_CHARACTER_DIAGNOSTICS")
                    ?? AuditRegressionTestService.GetWritableDiagnosticsDirectory();
                var result = LocalCharacterFormat123SelfCheckService.Run(documentPath, diagnosticsDirectory);
                AppLogService.WriteInfo(
                    $"123.docx局部格式专项验证完成：File={Path.GetFileName(documentPath)};" +
                    $"PathHash={RuntimeBuildInfoService.HashPath(documentPath)};" +
                    $"Detected={result.DetectedIssueCount}/{result.ExpectedIssueCount};" +
                    $"Missed={result.MissedIssueCount};WrongLocation={result.WrongLocationCount};" +
                    $"WholeParagraph={result.WholeParagraphHighlightCount};" +
                    $"Stable={result.RepeatedResultsAreStable}");
                Shutdown(result.Passed ? 0 : -10);
            }
            catch (Exception ex)
            {
                AppLogService.WriteError("123.docx局部格式专项验证失败。", ex);
                Shutdown(-11);
            }

            return;
        }

        // Export self-check. The report path is built before the try block, so the catch block
        // writes to the same file. Its name carries a timestamp down to the second. The exit code
        // is 0, -6 on failure or -7 on exception.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--export-self-test-console", StringComparison.OrdinalIgnoreCase)))
        {
            string diagnosticsDirectory = AuditRegressionTestService.GetWritableDiagnosticsDirectory();
            string reportPath = Path.Combine(
                diagnosticsDirectory,
                $"ExportSelfCheck_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            try
            {
                ExportSelfCheckResult result = ExportSelfCheckService.Run(diagnosticsDirectory);
                // The report is written as UTF-8 without a byte order mark. It starts with a
                // pass-count line such as "5/6", then the overall verdict and a blank line,
                // followed by the service's detail lines.
                File.WriteAllLines(
                    reportPath,
                    new[]
                    {
                        $"第六阶段输出自检：{result.PassedCount}/{result.TotalCount}通过",
                        "总体结果：" + (result.Passed ? "通过" : "失败"),
                        string.Empty
                    }.Concat(result.Details),
                    new UTF8Encoding(false));
                Shutdown(result.Passed ? 0 : -6);
            }
            catch (Exception ex)
            {
                File.WriteAllText(
                    reportPath,
                    "第六阶段输出自检异常：" + AppLogService.SanitizeForDisplay(ex.ToString()),
                    new UTF8Encoding(false));
                Shutdown(-7);
            }

            return;
        }

        if (startupArguments.Any(argument =>
            string.Equals(argument, "--formatting-self-test-console", StringComparison.OrdinalIgnoreCase)))
        {
            // Formatting resolver check. It writes a fixed file name in the application base
            // directory and overwrites that file on each run, unlike the timestamped reports in
            // the diagnostics directory. The exit code is 0, -4 on failure or -5 on exception.
            string reportPath = Path.Combine(AppContext.BaseDirectory, "EffectiveFormattingSelfCheck.txt");
            try
            {
                var result = EffectiveFormattingResolverSelfCheckService.Run();
                File.WriteAllLines(
                    reportPath,
                    new[]
                    {
                        $"有效格式解析器自检：{result.PassedCount}/{result.TotalCount}通过",
                        "总体结果：" + (result.Passed ? "通过" : "失败"),
                        string.Empty
                    }.Concat(result.Details),
                    new UTF8Encoding(false));
                Shutdown(result.Passed ? 0 : -4);
            }
            catch (Exception ex)
            {
                // Writing the exception report is itself guarded. If the base directory cannot be
                // written for I/O or access reasons, the original exception goes to the log
                // instead. Other write errors still propagate, and the exit code is -5 either way.
                try
                {
                    File.WriteAllText(
                        reportPath,
                        "有效格式解析器自检异常：" + ex,
                        new UTF8Encoding(false));
                }
                catch (Exception writeEx) when (writeEx is IOException || writeEx is UnauthorizedAccessException)
                {
                    AppLogService.WriteError("有效格式解析器自检异常。", ex);
                }
                Shutdown(-5);
            }

            return;
        }

        // Entity checkbox linkage check, run against the writable diagnostics directory. It logs
        // the pass count and report path and exits with 0, -12 on failure or -13 on exception.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--entity-checkbox-linkage-self-test-console", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                EntityCheckboxLibraryLinkageSelfCheckResult result =
                    EntityCheckboxLibraryLinkageSelfCheckService.Run(
                        AuditRegressionTestService.GetWritableDiagnosticsDirectory());
                AppLogService.WriteInfo(
                    $"实体名称复选框资料库联动自检：{result.PassedCount}/{result.TotalCount};" +
                    $"Report={result.ReportFilePath}");
                Shutdown(result.Passed ? 0 : -12);
            }
            catch (Exception ex)
            {
                AppLogService.WriteError("实体名称复选框资料库联动自检失败。", ex);
                Shutdown(-13);
            }

            return;
        }

        // Entity post-processing check. It logs passed and failed counts plus false positive and
        // false negative counts, then exits with 0, -18 on failure or -19 on exception.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--entity-post-process-self-test-console", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                EntityPostProcessingSelfCheckResult result =
                    EntityPostProcessingSelfCheckService.Run(
                        AuditRegressionTestService.GetWritableDiagnosticsDirectory());
                AppLogService.WriteInfo(
                    $"实体候选后处理专项自检：{result.PassedCount}通过，{result.FailedCount}失败；" +
                    $"FalsePositive={result.FalsePositiveCount};FalseNegative={result.FalseNegativeCount};" +
                    $"Report={result.ReportFilePath}");
                Shutdown(result.Passed ? 0 : -18);
            }
            catch (Exception ex)
            {
                AppLogService.WriteError("实体候选后处理专项自检失败。", ex);
                Shutdown(-19);
            }

            return;
        }

        // Entity checkbox check against a real document. The document path comes from an
        // environment variable and is empty when unset. The exit code depends on Passed, which is
        // logged separately from Stable. It is -14 on failure and -15 on exception.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--entity-checkbox-runtime-audit-console", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                EntityCheckboxRuntimeAuditVerificationResult result =
                    EntityCheckboxRuntimeAuditVerificationService.Run(
                        Environment.GetEnvironmentVariable("ZENVIRIX_ENTITY_DOCUMENT") ?? string.Empty,
                        AuditRegressionTestService.GetWritableDiagnosticsDirectory(),
                        5);
                AppLogService.WriteInfo(
                    $"实体名称复选框真实文档验证：File={result.SourceFileName};" +
                    $"DisabledIssues={result.DisabledEntityIssueCount};" +
                    $"EnabledCounts={string.Join(",", result.EnabledEntityIssueCounts)};" +
                    $"Stable={result.IsStable};Passed={result.Passed};" +
                    $"Report={result.ReportFilePath}");
                Shutdown(result.Passed ? 0 : -14);
            }
            catch (Exception ex)
            {
                AppLogService.WriteError("实体名称复选框真实文档验证失败。", ex);
                Shutdown(-15);
            }

            return;
        }


        // EastAsia font slot check. The diagnostics directory is resolved before the try block, so
        // the catch block can write the exception text there. That file's name has a millisecond
        // timestamp, so repeated failures get distinct files. The exit code is 0, -16 or -17.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--eastasia-font-slot-self-test-console", StringComparison.OrdinalIgnoreCase)))
        {
            string diagnosticsDirectory = AuditRegressionTestService.GetWritableDiagnosticsDirectory();
            try
            {
                var result = EastAsiaFontSlotSelfCheckService.Run(diagnosticsDirectory);
                AppLogService.WriteInfo(
                    $"EastAsia font slot self-check: {result.PassedCount}/{result.TotalCount};" +
                    $"Counts={string.Join(",", result.RepeatedIssueCounts)};" +
                    $"Report={result.ReportFilePath}");
                Shutdown(result.Passed ? 0 : -16);
            }
            catch (Exception ex)
            {
                File.WriteAllText(
                    Path.Combine(diagnosticsDirectory, $"EastAsiaFontSlotFailure_{DateTime.Now:yyyyMMdd_HHmmssfff}.txt"),
                    ex.ToString(),
                    new UTF8Encoding(false));
                AppLogService.WriteError("EastAsia font slot self-check failed.", ex);
                Shutdown(-17);
            }

            return;
        }

        // Run-level formatting regression. It logs the sample document path and report path, then
        // exits with 0, -20 on failure or -21 on exception.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--run-level-format-self-test-console", StringComparison.OrdinalIgnoreCase)))
        {
            string diagnosticsDirectory = AuditRegressionTestService.GetWritableDiagnosticsDirectory();
            try
            {
                var result = RunLevelFormattingRegressionSelfCheckService.Run(diagnosticsDirectory);
                AppLogService.WriteInfo(
                    $"Run-level formatting self-check: {result.PassedCount}/{result.TotalCount};" +
                    $"Sample={result.SampleDocumentPath};Report={result.ReportFilePath}");
                Shutdown(result.Passed ? 0 : -20);
            }
            catch (Exception ex)
            {
                AppLogService.WriteError("Run-level formatting self-check failed.", ex);
                Shutdown(-21);
            }

            return;
        }

        // Table alignment and first-line indent regression. It exits with 0, -22 on failure or -23
        // on exception.
        if (startupArguments.Any(argument =>
            string.Equals(argument, "--table-alignment-indent-self-test-console", StringComparison.OrdinalIgnoreCase)))
        {
            string diagnosticsDirectory = AuditRegressionTestService.GetWritableDiagnosticsDirectory();
            try
            {
                var result = TableAlignmentAndIndentRegressionSelfCheckService.Run(diagnosticsDirectory);
                AppLogService.WriteInfo(
                    $"表格整体对齐与首行缩进回归：{result.PassedCount}/{result.TotalCount};" +
                    $"Report={result.ReportFilePath}");
                Shutdown(result.Passed ? 0 : -22);
            }
            catch (Exception ex)
            {
                AppLogService.WriteError("表格整体对齐与首行缩进回归失败。", ex);
                Shutdown(-23);
            }

            return;
        }

        // Both "--self-test-console" and "--self-test" run the base regression, and both exit with
        // 0 or -3. Only the non-console form shows a message box, which blocks until it is
        // dismissed. These switches are checked after all the specialised ones.
        bool consoleMode = startupArguments.Any(argument =>
            string.Equals(argument, "--self-test-console", StringComparison.OrdinalIgnoreCase));
        if (consoleMode ||
            startupArguments.Any(argument =>
                string.Equals(argument, "--self-test", StringComparison.OrdinalIgnoreCase)))
        {
            var testResult = AuditRegressionTestService.Run();
            if (!consoleMode)
            {
                MessageBox.Show(
                    testResult.Summary + "\n\n报告：" + testResult.ReportFilePath,
                    testResult.Passed ? "底层回归自检通过" : "底层回归自检失败",
                    MessageBoxButton.OK,
                    testResult.Passed ? MessageBoxImage.Information : MessageBoxImage.Error);
            }
            Shutdown(testResult.Passed ? 0 : -3);
            return;
        }

        // The interactive startup begins here. If directory creation fails for I/O or access
        // reasons, a message box is shown and the exit code is -8. Any other exception propagates
        // out of OnStartup.
        try
        {
            LocalDataPathService.EnsureDirectories();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            MessageBox.Show(
                "无法创建本地数据目录。请确认当前Windows账户可以写入本地应用数据后重试。",
                "无法启动",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-8);
            return;
        }

        // The assembly version can be null, and the log then shows a placeholder instead.
        string? currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        AppLogService.WriteInfo($"程序启动。版本：{currentVersion ?? "未知"}");
        RuntimeBuildInfoService.WriteStartupLog();

        AuditSystemSelfCheckService.Run();

        // Settings are loaded before the unified gate, but the gate itself does not depend on
        // them. A gate failure always exits with -2, whatever the license setting is.
        var applicationOptions = ApplicationSettingsService.Load();
        if (!UnifiedLicenseGate.EnsureAuthorized())
        {
            AppLogService.WriteWarning("统一授权校验未通过，程序退出。");
            Shutdown(-2);
            return;
        }

        // The offline license is checked only when the settings enable it. If it is invalid, the
        // activation dialog is shown modally and validation runs again from scratch. The app
        // continues only if the dialog returned true and the fresh validation is valid, and
        // otherwise exits with -2. Both success and failure are logged.
        if (applicationOptions.EnableLicenseCheck)
        {
            var license = OfflineLicenseService.ValidateCurrentLicense();
            if (!license.IsValid)
            {
                AppLogService.WriteWarning($"授权校验失败：{license.Message}");
                var activationWindow = new LicenseActivationWindow(license);
                bool? result = activationWindow.ShowDialog();
                license = OfflineLicenseService.ValidateCurrentLicense();
                if (result != true || !license.IsValid)
                {
                    Shutdown(-2);
                    return;
                }
            }
            AppLogService.WriteInfo($"授权有效；版本：{license.Edition}。");
        }

        // The rule store is filled before the rule profile and the view models are created, so the
        // rules are already in place when those objects are built.
        var ruleLoad = AuditRuleFileService.LoadCurrentOrDefault();
        AuditRuleStore.Replace(ruleLoad.Rules);

        // Initialize returns a message string, and a non-blank message means a warning. Enablement
        // warnings are only logged, while rule-load and profile warnings also show message boxes.
        var ruleProfile = new RuleProfileViewModel();
        string profileMessage = ruleProfile.Initialize();
        var enablementLoad = RuleEnablementService.Initialize();

        // These warnings appear as modal boxes before the main window exists: first the rule-load
        // warning, then the profile warning. Each one blocks until it is dismissed.
        if (!string.IsNullOrWhiteSpace(ruleLoad.WarningMessage))
        {
            AppLogService.WriteWarning(ruleLoad.WarningMessage);
            MessageBox.Show(
                ruleLoad.WarningMessage,
                "云帆技术方案审核系统",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        if (!string.IsNullOrWhiteSpace(profileMessage))
        {
            AppLogService.WriteWarning(profileMessage);
            MessageBox.Show(
                profileMessage,
                "规则方案读取提示",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        if (!string.IsNullOrWhiteSpace(enablementLoad.WarningMessage))
        {
            AppLogService.WriteWarning(enablementLoad.WarningMessage);
        }

        // The view model and the window receive the same RuleProfileViewModel instance.
        var workflowViewModel = new MainWorkflowViewModel(ruleProfile);
        var mainWindow = new MainWindow(workflowViewModel, ruleProfile);
        MainWindow = mainWindow;
        mainWindow.Show();
        // The shutdown mode is set only after the window is shown. From then on, closing the main
        // window ends the application, and the dispatcher exception handler stops forcing an exit.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        if (applicationOptions.EnableUpdateCheck)
        {
            // The update check is queued at ApplicationIdle, so it starts once the dispatcher is
            // idle after the window has appeared. The lambda is an async void delegate, so an
            // exception inside it is raised on the dispatcher and reaches the UI-thread handler.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(async () =>
            {
                var update = await AppUpdateService.CheckAsync(applicationOptions);
                // No prompt is shown when there is no update or no version was reported.
                if (!update.HasUpdate || update.Version is null)
                {
                    return;
                }

                // The service message is added only when it is not blank, e.g. "New version
                // 2.1\n\n<message>\n\nOpen?" instead of just the question.
                var promptResult = MessageBox.Show(
                    $"发现新版本 {update.Version}。\n\n" +
                    (string.IsNullOrWhiteSpace(update.Message)
                        ? "是否打开更新位置？"
                        : $"{update.Message}\n\n是否打开更新位置？"),
                    "软件更新",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // The download location is opened only when the user answers Yes.
                if (promptResult == MessageBoxResult.Yes)
                {
                    AppUpdateService.OpenDownloadLocation(update.DownloadLocation);
                }
            }));
        }
    }

    /// <summary>
    /// Logs the code passed to Shutdown, e.g. -3 after a failed base self-test or -2 after a
    /// refused license.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        AppLogService.WriteInfo($"程序退出。退出代码：{e.ApplicationExitCode}");
        base.OnExit(e);
    }

    /// <summary>
    /// Logs the UI-thread exception with its details and shows the user only a generic notice that
    /// points to the local log.
    /// </summary>
    private static void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLogService.WriteError("界面线程发生未处理异常。", e.Exception);
        MessageBox.Show(
            "程序发生异常，详细信息已经保存到本机日志。\n\n请保留当前操作文件，并联系技术支持。",
            "程序异常",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message box
        // instead of terminating. Before the main window is shown (ShutdownMode is still
        // OnExplicitShutdown from App.xaml) nothing else would end the process, so it exits.
        e.Handled = true;
        if (Current.ShutdownMode == ShutdownMode.OnExplicitShutdown)
        {
            Current.Shutdown(-1);
        }
    }

    /// <summary>
    /// ExceptionObject is not always an Exception, and the "as" cast then passes null to the log.
    /// This handler only logs and does not mark anything handled.
    /// </summary>
    private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        AppLogService.WriteError("程序域发生未处理异常。", e.ExceptionObject as Exception);
    }

    /// <summary>
    /// The task exception is logged first and then marked observed, so the runtime treats it as
    /// handled.
    /// </summary>
    private static void OnUnobservedTaskException(
        object? sender,
        System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        AppLogService.WriteError("后台任务发生未观察异常。", e.Exception);
        e.SetObserved();
    }
}
