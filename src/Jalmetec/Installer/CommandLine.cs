using System.Text.RegularExpressions;

namespace Jalmetec.Installer;

public static class CommandLine
{
    // The value that follows --key, -k, --jwt-payload or --config-json: one argument, where a
    // quoted part may hold spaces and escaped quotes.
    private static readonly Regex SecretValue = new Regex(
        @"(?<=(?:^|\s)(?:--key|-k|--jwt-payload|--config-json)\s+)(?:""(?:\\.|[^""\\])*""?|[^\s""])+",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the command line with the values of the options that carry keys or tokens replaced
    /// by ***.
    /// </summary>
    public static string Mask(string commandLine)
    {
        return SecretValue.Replace(commandLine, "***");
    }
}
