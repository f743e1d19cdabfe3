using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;

namespace Jalmetec;

/// <summary>
/// Detects .NET Framework 4.6.2 and installs it from the setup embedded in Installer.exe.
/// </summary>
public class FrameworkInstaller
{
    private const string SetupExe               = @"NDP462-KB3151800-x86-x64-AllOS-ENU.exe";
    private const int    Framework462Release    = 394802;

    private readonly ICustomLogger logger;

    public FrameworkInstaller(ICustomLogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// True when the framework's Release value in the registry is that of 4.6.2 or later.
    /// </summary>
    public static bool IsFramework462Installed()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
        {
            return key?.GetValue("Release") is int release && release >= Framework462Release;
        }
    }

    /// <summary>
    /// Runs the embedded setup, with a progress UI when <paramref name="showUi"/> and silently
    /// otherwise, and returns its exit code. It may force a reboot, which the caller has agreed to.
    /// </summary>
    public NETFrameworkInstallerReturnCode Install(bool showUi)
    {
        // A new folder under a random name, so no other process can foresee the path.
        var setupPath = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, SetupExe);
        logger.Information($".NET Framework setup: '{setupPath}'");

        try
        {
            ResourceManager.ExtractToFile(@"Installer." + SetupExe, setupPath);

            using (var process = Process.Start(new ProcessStartInfo(setupPath, showUi ? "/passive" : "/q")))
            {
                process.WaitForExit();
                logger.Information($".NET Framework setup returned with code {process.ExitCode}");
                return (NETFrameworkInstallerReturnCode)process.ExitCode;
            }
        }
        finally
        {
            FileUtils.DeleteFileIfExist(setupPath);
            Directory.Delete(Path.GetDirectoryName(setupPath));
        }
    }
}
