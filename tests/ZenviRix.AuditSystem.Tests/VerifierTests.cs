/*
 * Runs the verification console as a child process and checks its exit codes, its standard error
 * and its output file. A dotnet host runs the verification DLL copied beside the tests, with the
 * working directory and arguments each test gives. The tests cover a full verify-document run that
 * writes stable counts, an unknown action and a value passed without its option name.
 */
using System.Diagnostics;

namespace ZenviRix.AuditSystem.Tests;

public class VerifierTests
{
    private static (int ExitCode, string Error) RunVerifier(string workingDirectory, params string[] arguments)
    {
        // Uses the host in DOTNET_HOST_PATH when it is set, otherwise "dotnet" found on PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZenviRix.AuditSystem.Verification.dll"));
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        // Standard error is read in the background while standard output is drained, so a full
        // pipe cannot block the child; the output text itself is discarded.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Result);
    }

    [Fact]
    public void VerifyDocument_WithShippedProfile_WritesStableCountsToBareOutputName()
    {
        var directory = Path.Combine(Path.GetTempPath(), "zenvirix-verifier-" + Guid.NewGuid().ToString("N"));
        var document = AuditRunTests.CreateSampleDocument(directory);

        var (exitCode, error) = RunVerifier(
            directory,
            "verify-document",
            "--document", document,
            "--profile-directory", Path.Combine(AppContext.BaseDirectory, "Data", "RuleProfiles"),
            "--diagnostics-directory", Path.Combine(directory, "diagnostics"),
            "--repeat", "2",
            "--output", "result.txt");

        // The child's standard error becomes the failure message.
        Assert.True(exitCode == 0, error);
        // The bare name "result.txt" is resolved against the working directory, which is why it is
        // read from the same folder.
        var lines = File.ReadAllLines(Path.Combine(directory, "result.txt"));
        Assert.Contains("SuperscriptCalibriCounts=1,1", lines);
        Assert.Contains("Stable=True", lines);
    }

    [Fact]
    public void UnknownAction_ExitsWithTwo()
    {
        // An action the verifier does not know ends with exit code 2.
        Assert.Equal(2, RunVerifier(Path.GetTempPath(), "verify-nothing").ExitCode);
    }

    [Fact]
    public void ValueWithoutOptionName_ExitsWithOneAndSaysWhy()
    {
        // A positional value with no option name before it gives exit code 1 and a message on
        // standard error.
        var (exitCode, error) = RunVerifier(Path.GetTempPath(), "verify-document", "document.docx");

        Assert.Equal(1, exitCode);
        Assert.Contains("参数 document.docx 缺少选项名。", error);
    }
}
