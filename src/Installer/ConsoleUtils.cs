using System;
using System.Runtime.InteropServices;

namespace Installer;

/// <summary>
/// Console output for --console runs, which attach to the console of the process that started them.
/// </summary>
public static class ConsoleUtils
{
    private const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    public static bool EnableConsole()
    {
        return AttachConsole(ATTACH_PARENT_PROCESS);
    }

    public static void Exit()
    {
        FreeConsole();
    }

    /// <summary>
    /// Sets the foreground colour until the returned object is disposed, which puts the previous
    /// colour back.
    /// </summary>
    public static IDisposable UsingForeground(ConsoleColor color)
    {
        var previous            = Console.ForegroundColor;
        Console.ForegroundColor = color;
        return new ForegroundRestorer(previous);
    }

    public static void WriteLine(string text)
    {
        Console.WriteLine(text);
    }

    private sealed class ForegroundRestorer : IDisposable
    {
        private readonly ConsoleColor previous;

        public ForegroundRestorer(ConsoleColor previous)
        {
            this.previous = previous;
        }

        public void Dispose()
        {
            Console.ForegroundColor = previous;
        }
    }
}
