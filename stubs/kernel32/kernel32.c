/* Stand-in for the two kernel32.dll console calls that Installer.exe makes, for Mono off Windows.
 * A process here already writes to its parent's terminal, so attaching and detaching succeed. */

int AttachConsole(int processId)
{
    (void)processId;
    return 1;
}

int FreeConsole(void)
{
    return 1;
}
