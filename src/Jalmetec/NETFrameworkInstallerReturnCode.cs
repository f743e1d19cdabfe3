/*
 * Names the framework installer result codes that Program.Main branches on; Main returns the three
 * failure values as its own exit code.
 */
namespace Jalmetec;

public enum NETFrameworkInstallerReturnCode
{
    CompletedCorrectly                      = 0,
    InstallationCancelled                   = 1602, // user pressed Cancel
    FatalError                              = 1603,
    RestartInitiated                        = 1641,
    RestartRequired                         = 3010,
    DoesNotMeetSystemRequirements           = 5100,
}
