using System.Threading;

namespace ZenveVia.Common.Tools;

/// <summary>
/// The machine-wide mutex that lets one install of a product run at a time.
/// </summary>
public static class InstallerMutex
{
    /// <summary>
    /// Creates the named mutex owned; <paramref name="acquired"/> says whether this call created it.
    /// </summary>
    public static Mutex GetInstallMutex(string productName, out bool acquired)
    {
        return new Mutex(true, $@"Global\{productName}.InstallMutex", out acquired);
    }
}
