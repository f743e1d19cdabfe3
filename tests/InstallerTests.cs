/*
 * Runs the built installer as a separate process inside a per-test sandbox that has its own
 * registry path and temp folder. Each test then checks the exit code, the console output, the
 * arguments the next stage prints, and the day's log file. Run builds the start info for Windows,
 * or for mono, optionally under script so a terminal is present. InstallerWithTokens makes a copy
 * of the installer with JSON payloads appended. AssertForwarded reads the tail of the output. Runs
 * in one test share the sandbox, so registry state written by an earlier run is seen by a later
 * one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Installer.Tests;

/// <summary>
/// Starts Installer.exe as a user does, in a sandbox of its own: a fresh registry (no .NET
/// Framework 4.6.2 until the setup stand-in writes it) and a fresh temp folder.
/// </summary>
public class InstallerTests
{
    /// <summary>
    /// Chooses how Run starts the installer: directly on Windows, through mono elsewhere.
    /// </summary>
    private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    private static readonly string BuiltInstaller = typeof(Program).Assembly.Location;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own random folder, with
    /// the registry and tmp paths beneath it.
    /// </summary>
    private readonly string sandbox = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "installer-tests", Path.GetRandomFileName())).FullName;
    /// <summary>
    /// Creating the folder on each read makes sure it exists before the child starts and before a
    /// test lists it.
    /// </summary>
    private string TempFolder => Directory.CreateDirectory(Path.Combine(sandbox, "tmp")).FullName;

    /// <summary>
    /// Returns the exit code, the raw output, and that output split into non-empty lines. A null
    /// installer means the built one, and setupExitCode is passed only when given. The terminal
    /// flag matters only off Windows.
    /// </summary>
    private (int ExitCode, string Output, string[] Lines) Run(string arguments, string? installer = null, string? setupExitCode = null, bool terminal = false)
    {
        installer ??= BuiltInstaller;
        // With terminal, script -qec runs mono under a pseudo-terminal with TERM=xterm and sends
        // its typescript to /dev/null, so the child sees a console while its output is still
        // captured.
        var psi = OnWindows ? new ProcessStartInfo(installer, arguments)
            : terminal ? new ProcessStartInfo("script", $"-qec 'TERM=xterm mono \"{installer}\" {arguments}' /dev/null")
            : new ProcessStartInfo("mono", $"\"{installer}\" {arguments}");
        // Output redirection and the EnvironmentVariables changes below need UseShellExecute off.
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(sandbox, "registry");
        // All three names point at the sandbox tmp, whichever of them the runtime reads; the first
        // test checks this folder is left empty.
        psi.EnvironmentVariables["TMPDIR"] = psi.EnvironmentVariables["TMP"] = psi.EnvironmentVariables["TEMP"] = TempFolder;
        // Removed first so that a value inherited from the runner's environment never reaches runs
        // that pass no setupExitCode.
        psi.EnvironmentVariables.Remove("NDP462_SETUP_EXIT_CODE");
        if (setupExitCode is not null)
        {
            psi.EnvironmentVariables["NDP462_SETUP_EXIT_CODE"] = setupExitCode;
        }

        using var process = Process.Start(psi);
        // Reading to the end before WaitForExit keeps the child from blocking on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Splitting on both CR and LF with RemoveEmptyEntries gives the same lines for either line
        // ending: "a\r\nb\n" gives ["a", "b"].
        return (process.ExitCode, output, output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>The last lines of the output: what the next-stage stand-in received, one a line.</summary>
    private static void AssertForwarded((int ExitCode, string Output, string[] Lines) run, params string[] expected)
    {
        // Compares only the tail. With 3 expected values and 10 lines, Skip(7) keeps the last
        // three, so earlier messages are ignored.
        Assert.Equal(expected, run.Lines.Skip(run.Lines.Length - expected.Length));
    }

    /// <summary>A copy of Installer.exe, with the files it needs beside it, and the tokens appended.</summary>
    private string InstallerWithTokens(params string[] payloads)
    {
        // Always the same app folder, and File.Copy does not overwrite, so a second call in one
        // test needs the folder deleted first.
        var folder = Directory.CreateDirectory(Path.Combine(sandbox, "app")).FullName;
        // Copies Installer.exe, the files whose names start with it, and the .so libraries, so the
        // copy can run from its own folder.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(BuiltInstaller)!, "Installer.exe*").Concat(Directory.GetFiles(Path.GetDirectoryName(BuiltInstaller)!, "*.so")))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        var installer = Path.Combine(folder, "Installer.exe");
        // Payloads go after the end of the executable, each one prefixed with the same marker and
        // with no separator or length between them.
        using var stream = File.Open(installer, FileMode.Append);
        foreach (var payload in payloads)
        {
            var bytes = Encoding.UTF8.GetBytes("BRINEFEN-TOKENS" + payload);
            stream.Write(bytes, 0, bytes.Length);
        }

        return installer;
    }

    /// <summary>
    /// The log is shared by every run and test on the machine, so callers search it for their own
    /// entry.
    /// </summary>
    private static string TodaysLog() => File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Brinefen", "logs", $"MasterInstaller{DateTime.Now:yyyyMMdd}.log"));

    [Fact]
    public void NextStage_RunsWithForwardedArgumentsAndItsExitCodeIsReturned()
    {
        var run = Run(@"--console --allow-force-reboot ""my folder/extra"" --key K --config-json ""{\""a\"":1}"" --exit-code 7");

        Assert.Equal(7, run.ExitCode);
        // Unrecognised arguments keep their order and come first, then the rebuilt --key and
        // --config-json options, then --net462.
        AssertForwarded(run, "--console", "--allow-force-reboot", "my folder/extra", "--exit-code", "7", "--key", "K", "--config-json", @"{""a"":1}", "--net462");
        Assert.Empty(Directory.GetFileSystemEntries(TempFolder));
    }

    [Fact]
    public void EmbeddedTokens_FillTheOptionsThatTheCommandLineLeavesOut()
    {
        // The token's ApiKey T is not forwarded because the command line already gives --key K;
        // PolicyId and ConfigJson fill the options it leaves out.
        var installer = InstallerWithTokens(@"{""ApiKey"":""T"",""PolicyId"":""P"",""ConfigJson"":""C""}");

        var run = Run("--console --allow-force-reboot --key K", installer);

        Assert.Equal(0, run.ExitCode);
        AssertForwarded(run, "--key", "K", "--policyid", "P", "--config-json", "C", "--net462");
    }

    [Fact]
    public void MissingConfiguration_IsReportedAndExitsOne()
    {
        const string error = "There was an error locating the configuration data. Please check your account and try again.";

        var noConfigJson = Run(@"--console --key K --config-json """"");
        // A customer id without --key or --jwt-payload counts as missing configuration as well.
        var noKeyNorJwt = Run("--console --customerid C --config-json C");

        Assert.Equal((1, error), (noConfigJson.ExitCode, noConfigJson.Output.Trim()));
        Assert.Equal((1, error), (noKeyNorJwt.ExitCode, noKeyNorJwt.Output.Trim()));
    }

    [Fact]
    public void SecondInstance_IsRefusedWithMinusTwo()
    {
        // Holding the install mutex here makes Program.Main, called in this same process, see
        // another instance.
        using var mutex = ZenveVia.Common.Tools.InstallerMutex.GetInstallMutex("Brinefen", out var acquired);
        Assert.True(acquired);

        Assert.Equal(-2, Program.Main(new[] { "--console", "--key", "K", "--config-json", "C" }));
    }

    [Fact]
    public void Framework462_IsInstalledOnlyWithConsentAndOnlyWhenMissing()
    {
        // Order matters: the first run is refused without consent, the second writes the framework
        // entry into the sandbox registry, and the third finds it.
        var refused = Run("--console --key K --config-json C");
        var installed = Run("--console --allow-force-reboot --key K --config-json C");
        var alreadyThere = Run("--console --key K --config-json C");

        Assert.Equal(1, refused.ExitCode);
        Assert.Equal("We have to update .NET Framework, that can cause a forced reboot. If you really want to install silently, add --allow-force-reboot.", refused.Output.Trim());
        Assert.Equal(0, installed.ExitCode);
        Assert.Contains(".NET Framework 4.6.2 setup stand-in, arguments: '/q'", installed.Lines);
        AssertForwarded(installed, "--config-json", "C", "--net462");
        // Once the framework is present, no consent is needed, and the next stage receives exactly
        // the original arguments with no --net462.
        Assert.Equal(new[] { "--console", "--key", "K", "--config-json", "C" }, alreadyThere.Lines);
    }

    [Fact]
    public void Framework462_UnknownSetupCodeIsReportedAndTheRunGoesOn()
    {
        // 42 is a setup exit code the installer does not recognise, so it reports it and
        // continues.
        var run = Run("--console --allow-force-reboot --key K --config-json C", setupExitCode: "42");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Unknown return code: 42", run.Lines);
        AssertForwarded(run, "--config-json", "C", "--net462");
    }

    [Fact]
    public void ConsoleMode_PrintsErrorsInRedAndTheRebootWarningInYellow()
    {
        // Colours are checked only off Windows, where script supplies a terminal.
        if (OnWindows)
        {
            return;
        }

        var error = Run("--console --key K", terminal: true);
        var warning = Run("--console --key K --config-json C", terminal: true);

        // ESC[31m selects red and ESC[33m selects yellow.
        Assert.Contains("\u001b[31mThere was an error locating the configuration data.", error.Output);
        Assert.Contains("\u001b[33mWe have to update .NET Framework", warning.Output);
    }

    [Fact]
    public void Log_HoldsTheStartDetailsWithSecretsMaskedAndTheError()
    {
        // The unique marker finds this run's entry in the shared daily log.
        var marker = Guid.NewGuid().ToString();

        Run($@"--console -K SECRET1 --jwt-payload ""SECRET 2"" {marker}");

        var log = TodaysLog();
        // LastIndexOf takes the latest matching start entry, and the checks below look only from
        // there.
        var start = log.LastIndexOf($"Arguments: '{BuiltInstaller} --console -K *** --jwt-payload *** {marker}'", StringComparison.Ordinal);
        Assert.True(start >= 0, log);
        Assert.Contains("[Error] There was an error locating the configuration data.", log.Substring(start));
        Assert.DoesNotContain("SECRET", log.Substring(start));
    }

    [Fact]
    public void ParseArgs_ForwardsUnknownArgumentsInOrderAndMatchesOptionsWithoutCase()
    {
        // A value option followed by another value option is dropped: --customerid gets no value.
        var run = Run("--CONSOLE a -K K --Allow-Force-Reboot b --customerid --Config-Json C c");

        Assert.Equal(0, run.ExitCode);
        AssertForwarded(run, "--CONSOLE", "a", "--Allow-Force-Reboot", "b", "c", "--key", "K", "--config-json", "C", "--net462");
    }

    [Fact]
    public void QuoteArgument_NextStageReceivesQuotesAndBackslashesUnchanged()
    {
        // Under Windows rules, \" is a literal quote, \\ before a quote is one backslash, and a
        // lone \b stays as it is. The installer must re-quote the value so the next stage parses
        // the same string.
        var run = Run(@"--console --allow-force-reboot --key ""K 1"" --config-json ""q\""\b\\\""c\\""");

        AssertForwarded(run, "--key", "K 1", "--config-json", @"q""\b\""c\", "--net462");
    }

    [Fact]
    public void Mask_HidesQuotedAndUnquotedSecretValues()
    {
        // The values after --KEY, -k, --jwt-payload and --config-json become ***, whether they are
        // quoted with escaped quotes or a bare JSON word. --policyid keeps its value.
        Assert.Equal(@"I.exe --KEY *** a -k *** --jwt-payload *** --config-json *** --policyid P",
            Jalmetec.Installer.CommandLine.Mask(@"I.exe --KEY s1 a -k ""s 2"" --jwt-payload ""s\"" 3"" --config-json {""s"":4} --policyid P"));
    }

    [Fact]
    public void EmbeddedTokens_UnreadablePayloadIsLoggedAndTheLastMarkerWins()
    {
        var unreadable = Run("--console", InstallerWithTokens("{not json"));
        var log = TodaysLog();

        Assert.Equal(1, unreadable.ExitCode);
        Assert.Contains($"[Error] Failed to read the tokens embedded in '{Path.Combine(sandbox, "app", "Installer.exe")}'", log);

        // Removes the first copy so that InstallerWithTokens can copy into app again.
        Directory.Delete(Path.Combine(sandbox, "app"), true);
        // The unreadable payload is followed by a valid one, and only the payload after the last
        // marker is read.
        var lastWins = Run("--console --allow-force-reboot", InstallerWithTokens("{not json", @"{""JwtPayload"":""J"",""ConfigJson"":""C""}"));

        Assert.Equal(0, lastWins.ExitCode);
        AssertForwarded(lastWins, "--jwt-payload", "J", "--config-json", "C", "--net462");
    }
}
