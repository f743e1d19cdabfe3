using System.IO;
using System.Reflection;

namespace Jalmetec;

/// <summary>
/// Reads the manifest resources embedded in Installer.exe.
/// </summary>
public static class ResourceManager
{
    /// <summary>
    /// Writes the named manifest resource to the file; a missing resource throws.
    /// </summary>
    public static void ExtractToFile(string resourceName, string filePath)
    {
        using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException($"Embedded resource '{resourceName}' was not found.", resourceName))
        using (var file = File.Create(filePath))
        {
            resource.CopyTo(file);
        }
    }
}
