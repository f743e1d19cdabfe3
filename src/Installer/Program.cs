/*
 * Bootstraps a second-stage installer. Main parses command-line switches into an InstallerOptions
 * object and a list of pass-through arguments, fills missing credentials and config from content
 * embedded in its own executable, and stops if they are still absent. A named mutex is held for
 * the whole run, so a second instance exits with -2, and everything is logged to a dated file
 * under the common application data folder. If .NET Framework 4.6.2 is missing, the user is asked
 * about a possible forced reboot and the framework installer runs. Then an embedded executable is
 * extracted to a fresh random temp folder, started with the rebuilt arguments and awaited, and its
 * exit code is returned. Errors go to the log and to either the console or a message box,
 * depending on --console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Installer
{
    public static class Program
    {
        /// <summary>
        /// Messages for the three framework installer results that stop the run; Main then returns
        /// that installer's code as its own exit code.
        /// </summary>
        private const string ErrorFrameworkInstallationFailed               = ".NET Framework installer has failed with fatal error. Try to run this installer again to see if error remains";
        private const string ErrorFrameworkInstallationCancelled            = ".NET Framework setup has been cancelled, the installation cannot continue.";
        private const string ErrorFrameworkInstallationRequirementsNotMet   = ".NET Framework installer has reported that your computer doesn't meet system requirements. This can be due to missing updates or there's not enough space left on disk. At least 2 GB is required. Please check free disk space, Windows Update and try again";

        /// <summary>
        /// STAThread keeps the main thread in a single-threaded apartment, which the Windows Forms
        /// message boxes used here expect.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Runs before anything else so a debugger can attach before argument parsing; it
            // returns at once unless BRINEFEN_DEBUG is set.
            DebugHook();

            // installerArguments starts with the switches and values the parser did not claim.
            // Credential values are added later by AppendArg, so command-line and embedded values
            // take the same path.
            ParseArgs(args, out var installerOptions, out var installerArguments);

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName();
            var assemblyLocation = assembly.Location;

            // Adds the key and then the quoted value, or nothing at all when IsNoe is true for the
            // value, so the next stage never gets a switch without its value.
            void AppendArg(string? value, string key)
            {
                if (!value.IsNoe())
                {
                    installerArguments.Add(key);
                    installerArguments.Add(QuoteArgument(value));
                }
            }

            // The mutex is disposed only when Main leaves this block, after the child process has
            // exited. mutexAcquired is checked after logging is set up, so a refusal can still be
            // logged and shown.
            using (var mutex = ZenveVia.Common.Tools.InstallerMutex.GetInstallMutex("Brinefen", out var mutexAcquired))
            {
                // The log name carries only the date, so repeated runs on the same day write to
                // the same file.
                var logger = new ZenveVia.Common.Tools.Logging.SimpleCustomLogger(MakeLogFilePath("Brinefen"));

                // Wraps ShowError so that a failure to display a message is written to stdout and
                // never replaces the exit code Main is about to return.
                void ShowErrorMessage(string text)
                {
                    try
                    {
                        ShowError(installerOptions.ConsoleMode, logger, text);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }

                // Fills only options that are still null, so command-line values win over embedded
                // ones. If no embedded tokens are found, nothing changes and the check below
                // decides.
                void AssignDefaultArguments()
                {
                    var defaultContent = new Installer.EmbeddedContentResolver(logger);
                    if (defaultContent.TryGetEmbeddedTokens(assemblyLocation, out var tokens))
                    {
                        installerOptions.ApiKey     ??= tokens.ApiKey;
                        installerOptions.PolicyId   ??= tokens.PolicyId;
                        installerOptions.CustomerId ??= tokens.CustomerId;
				        installerOptions.JwtPayload ??= tokens.JwtPayload;
				        installerOptions.ConfigJson ??= tokens.ConfigJson;
                    }
                }

                try
                {                
                    // A console failure is only logged with the Win32 error code; the run
                    // continues.
                    if (installerOptions.ConsoleMode && !Installer.ConsoleUtils.EnableConsole())
                    {
                        logger.Error(string.Format("Failed to initialize console, error: {0}", Marshal.GetLastWin32Error()));
                    }

                    // check if the other instance is running
                    if (!mutexAcquired)
                    {
                        ShowErrorMessage(@"Error starting the installer because another instance is running at the moment. Please try again later or contact support for assistance");
                        return -2;
                    }

                    // The command line is passed through Mask before logging, and the raw
                    // Environment.CommandLine is never written.
                    var cmdLine = Jalmetec.Installer.CommandLine.Mask(Environment.CommandLine);
                    logger.Information($"Starting Brinefen {assemblyName.Name ?? "?"}, version {assemblyName.Version}");
                    logger.Information("    Product: 'Brinefen'");
                    logger.Information($"    ImageName: '{assemblyLocation}'");
                    logger.Information($"    Arguments: '{cmdLine}'");
                    logger.Information($"    OS Version: '{Environment.OSVersion}'");
                    logger.Information($"    OS Is64Bit: '{Environment.Is64BitOperatingSystem}' / '{Environment.Is64BitProcess}'");
                    logger.Information($"    Interactive: '{Environment.UserInteractive}'");
                    logger.Information($"    ConsoleMode: '{installerOptions.ConsoleMode}'");
                    logger.Information($"    AllowForceReboot: '{installerOptions.AllowForceReboot}'");

                    // Must run after parsing and before the required-data check, so that embedded
                    // values count toward it.
                    AssignDefaultArguments();

                    // Requires ConfigJson plus at least one credential form, an ApiKey or a
                    // JwtPayload. For example, an ApiKey without ConfigJson fails here with exit
                    // code 1.
                    if ((installerOptions.ApiKey.IsNoe() && installerOptions.JwtPayload.IsNoe()) || installerOptions.ConfigJson.IsNoe())
                    {
                        ShowErrorMessage(@"There was an error locating the configuration data. Please check your account and try again.");
                        return 1;
                    }

                    // Logs only whether each value is present, never the value itself.
                    logger.Information($"    Auth payload v0: {!installerOptions.ApiKey.IsNoe()} {!installerOptions.CustomerId.IsNoe()} {!installerOptions.PolicyId.IsNoe()}");
                    logger.Information($"    Auth payload v1: {!installerOptions.JwtPayload.IsNoe()}");

                    // Credentials are appended after the pass-through arguments in this fixed
                    // order. A value given with -k is forwarded as --key.
                    AppendArg(installerOptions.ApiKey,       @"--key");
                    AppendArg(installerOptions.PolicyId,     @"--policyid");
                    AppendArg(installerOptions.FolderId,     @"--folderid");
                    AppendArg(installerOptions.CustomerId,   @"--customerid");
			        AppendArg(installerOptions.JwtPayload,   @"--jwt-payload");
			        AppendArg(installerOptions.ConfigJson,   @"--config-json");
                    
                    if (Jalmetec.FrameworkInstaller.IsFramework462Installed())
                    {
                        logger.Information(".NET Framework 4.6.2 is already installed, proceeding...");
                    }
                    else
                    {
                        logger.Information(".NET Framework 4.6.2 is not installed, trying to install it...");

                        // Declining the possible forced reboot exits with 1 before anything is
                        // installed.
                        if (!AllowForceReboot(installerOptions.ConsoleMode, installerOptions.AllowForceReboot))
                        {
                            logger.Information("User disallowed force reboot, exiting...");
                            return 1;
                        }

                        try
                        {
                            var installer = new Jalmetec.FrameworkInstaller(logger);
                            // Install receives true for a GUI run and false in console mode.
                            var ret = installer.Install(!installerOptions.ConsoleMode);

                            // Cancelled, fatal and unmet-requirements results stop the run with
                            // that code, e.g. 1603 for a fatal error. Success and both restart
                            // codes fall through to the next stage; an unknown code is shown but
                            // does not stop the run either.
                            switch (ret)
                            {
                                case Jalmetec.NETFrameworkInstallerReturnCode.DoesNotMeetSystemRequirements:
                                    ShowErrorMessage(ErrorFrameworkInstallationRequirementsNotMet);
                                    return (int) ret;
                                case Jalmetec.NETFrameworkInstallerReturnCode.FatalError:
                                    ShowErrorMessage(ErrorFrameworkInstallationFailed);
                                    return (int) ret;
                                case Jalmetec.NETFrameworkInstallerReturnCode.InstallationCancelled:
                                    ShowErrorMessage(ErrorFrameworkInstallationCancelled);
                                    return (int) ret;
                                case Jalmetec.NETFrameworkInstallerReturnCode.CompletedCorrectly:
                                case Jalmetec.NETFrameworkInstallerReturnCode.RestartInitiated:
                                case Jalmetec.NETFrameworkInstallerReturnCode.RestartRequired:
                                    break;
                                default:
                                    ShowErrorMessage($"Unknown return code: {ret}");
                                    break;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // An OperationCanceledException is handled like the cancelled code but
                            // exits with 1; any other exception shows its message and exits with
                            // -1.
                            ShowErrorMessage(ErrorFrameworkInstallationCancelled);
                            return 1;
                        }
                        catch (Exception ex)
                        {
                            ShowErrorMessage(ex.Message);
                            return -1;
                        }

                        // Tells the next stage the framework was installed in this run; only
                        // reached when it was missing and Install did not stop the run.
                        installerArguments.Add("--net462");
                    }

                    const string innerInstallerExe = @"Brinefen.Installer.exe";
                    // Creates a new folder with a random name under the temp path and puts the
                    // executable inside; the folder itself is removed in the finally below.
                    var innerInstallerPath = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, innerInstallerExe);
                    logger.Information($"Next stage installer: `{innerInstallerExe}`, '{innerInstallerPath}'");

                    try
                    {
                        // Extraction writes a fresh copy into a new folder of its own, under a
                        // random name in the temp folder, so no other process can foresee the path.
                        ZenveVia.Common.Tools.FileUtils.DeleteFileIfExist(innerInstallerPath);
                        // The resource name is the executable name with an "Installer." prefix, so
                        // changing innerInstallerExe also changes which resource is extracted.
                        Jalmetec.ResourceManager.ExtractToFile(@"Installer."+innerInstallerExe, innerInstallerPath);

                        var psi = new ProcessStartInfo();
                        psi.FileName                    = innerInstallerPath;
                        // Arguments are joined with single spaces. Values were already quoted by
                        // QuoteArgument; switch names such as --console, --allow-force-reboot, the
                        // credential keys and --net462 are added unquoted.
                        psi.Arguments                   = string.Join(" ", installerArguments);
                        // The working directory is the temp root, not the random folder that holds
                        // the executable.
                        psi.WorkingDirectory            = Path.GetTempPath();

                        logger.Information("Next stage installer is starting.");
                        var process                     = Process.Start(psi);
                        // Blocks until the next stage exits, so cleanup and the mutex release
                        // happen only after it finishes.
                        process.WaitForExit();

                        logger.Information($"Next stage installer returned with code {process.ExitCode}");
                        return process.ExitCode;
                    }
                    finally
                    {
                        // Runs whether extraction, start or waiting fails. The file goes first
                        // because Directory.Delete without recursion removes only an empty folder.
                        ZenveVia.Common.Tools.FileUtils.DeleteFileIfExist(innerInstallerPath);
                        Directory.Delete(Path.GetDirectoryName(innerInstallerPath));
                    }
                }
                finally
                {
                    // Console cleanup runs on every exit path, including the early returns above.
                    if (installerOptions.ConsoleMode)
                    {
                        Installer.ConsoleUtils.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for Windows command-line parsing. Backslashes are counted
        /// and doubled only where they precede a quote or the closing quote, and each embedded
        /// quote gets one extra backslash.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder     = new StringBuilder("\"");
            var backslashes = 0;

            foreach (var ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Example: a"b gives "a\"b" (zero pending backslashes, so 0*2+1 = 1 before the
                // quote), and C:\dir\ gives "C:\dir\\" because the trailing single backslash is
                // doubled by the append after the loop.
                builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(ch);
                backslashes = 0;
            }

            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Makes a single pass with case-insensitive matching. --console and --allow-force-reboot
        /// set flags and are also forwarded; a value switch arms nextArgSetter; any other argument
        /// is quoted and forwarded.
        /// </summary>
        private static void ParseArgs(string[] args,
            out InstallerOptions                            installerOptions,
            out List<string>                                installerArguments)
        {
            var comparer                    = StringComparer.OrdinalIgnoreCase;

            installerOptions                = new();
            installerArguments              = new();
            Action<InstallerOptions, string>?   nextArgSetter       = null;

            foreach (var arg in args)
            {
                // Any argument starting with '-' counts as a switch. After a value switch, such an
                // argument is forwarded, and the pending setter stays armed for the next argument
                // without a dash.
                if (arg.Length > 0 && arg[0] == '-')
                {
                    if (comparer.Equals(arg, @"--console"))
                    {
                        installerOptions.ConsoleMode = true;
                        installerArguments.Add(arg);
                    }
                    else if (comparer.Equals(arg, @"--allow-force-reboot"))
                    {
                        installerOptions.AllowForceReboot = true;
                        installerArguments.Add(arg);
                    }
                    else if (comparer.Equals(arg, @"--key") || comparer.Equals(@"-k", arg))
                    {
                        // A repeated value switch just replaces the pending setter, and a later
                        // value for the same option overwrites the earlier one.
                        nextArgSetter = static (o, v) => o.ApiKey = v;
                    }
                    else if (comparer.Equals(arg, @"--customerid"))
                    {
                        nextArgSetter = static (o, v) => o.CustomerId = v;
                    }
                    else if (comparer.Equals(arg, @"--policyid"))
                    {
                        nextArgSetter = static (o, v) => o.PolicyId = v;
                    }
                    else if (comparer.Equals(arg, @"--folderid"))
                    {
                        nextArgSetter = static (o, v) => o.FolderId = v;
                    }
                    else if (comparer.Equals(arg, @"--jwt-payload"))
                    {
                        nextArgSetter = static (o, v) => o.JwtPayload = v;
                    }
                    else if (comparer.Equals(arg, @"--config-json"))
                    {
                        nextArgSetter = static (o, v) => o.ConfigJson = v;
                    }
                    else
                    {
                        installerArguments.Add(QuoteArgument(arg));
                    }
                }
                else if (nextArgSetter is not null)
                {
                    nextArgSetter(installerOptions, arg);
                    // Clearing the setter means only the first following argument is taken as the
                    // value.
                    nextArgSetter = null;
                }
                else
                {
                    installerArguments.Add(QuoteArgument(arg));
                }
            }
        }

        /// <summary>
        /// In console mode nothing is asked: the run proceeds only with --allow-force-reboot,
        /// otherwise a yellow hint is printed and false returned. In GUI mode a Yes/No box decides;
        /// if showing it throws, the result stays null and counts as No.
        /// </summary>
        private static bool AllowForceReboot(bool consoleMode, bool allowForceReboot)
        {
            if (consoleMode)
            {
                if (!allowForceReboot)
                {
                    using (Installer.ConsoleUtils.UsingForeground(ConsoleColor.Yellow))
                    {
                        Installer.ConsoleUtils.WriteLine(@"We have to update .NET Framework, that can cause a forced reboot. If you really want to install silently, add --allow-force-reboot.");
                        return false;
                    }
                }

                return true;
            }
            else
            {
                DialogResult? dialogResult = null;
                
                try
                {
                    dialogResult        = MessageBox.Show(
                        "We have to update .NET Framework, that can cause a forced reboot. Do you agree with it? If not, click No and try later when you are ready.",
                        "Warning",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                
                return dialogResult == DialogResult.Yes;
            }
        }

        /// <summary>
        /// Creates &lt;CommonApplicationData&gt;\productName\logs if needed and names the file
        /// MasterInstaller followed by the local date as yyyyMMdd.
        /// </summary>
        private static string MakeLogFilePath(string productName)
        {
            var persistentDataFolderPath                = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), productName, "logs");

            if (!Directory.Exists(persistentDataFolderPath))
            {
                Directory.CreateDirectory(persistentDataFolderPath);
            }

            return Path.Combine(persistentDataFolderPath, $@"MasterInstaller{DateTime.Now:yyyyMMdd}.log");
        }

        /// <summary>
        /// Always logs first, then shows the text in red on the console or in a modal error box,
        /// which blocks until the user closes it.
        /// </summary>
        private static void ShowError(bool consoleMode, ZenveVia.Common.Tools.Logging.SimpleCustomLogger logger, string text)
        {
            logger.Error(text);

            if (consoleMode)
            {
                using (Installer.ConsoleUtils.UsingForeground(ConsoleColor.Red))
                {
                    Installer.ConsoleUtils.WriteLine(text);
                }
            }
            else
            {
                MessageBox.Show(text, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Waits about 20 seconds (200 sleeps of 100 ms) so a debugger can attach, then triggers a
        /// breakpoint.
        /// </summary>
        private static void DebugHook()
        {
            // Does nothing unless BRINEFEN_DEBUG is set to a non-empty value.
            if (Environment.GetEnvironmentVariable(@"BRINEFEN_DEBUG") is null or "")
            {
                return;
            }

            for (int i = 0; i < 200; i++)
            {
                Thread.Sleep(100);
            }

            Debugger.Break();
        }
    }
}
