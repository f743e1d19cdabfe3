/*
 * Deletes a file only when it is present, so a missing path is not an error.
 */
using System.IO;

namespace ZenveVia.Common.Tools;

public static class FileUtils
{
    public static void DeleteFileIfExist(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
