// Stand-in for the .NET Framework 4.6.2 setup (NDP462-KB3151800-x86-x64-AllOS-ENU.exe), which is
// not on these machines: it records the framework as installed the way the setup does, in the
// registry (Mono keeps it in files, under MONO_REGISTRY_PATH when that is set), and exits 0.
// NDP462_SETUP_EXIT_CODE makes it answer with another code; the key is written only for 0, 1641
// and 3010, the codes of a successful setup.
using System;
using Microsoft.Win32;

namespace NDP462
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine($".NET Framework 4.6.2 setup stand-in, arguments: '{string.Join(" ", args)}'");

            var exitCode = int.TryParse(Environment.GetEnvironmentVariable("NDP462_SETUP_EXIT_CODE"), out var code) ? code : 0;

            if (exitCode == 0 || exitCode == 1641 || exitCode == 3010)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    key.SetValue("Release", 394802, RegistryValueKind.DWord);
                }

                Console.WriteLine(@"Wrote Release = 394802 under HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            }

            Console.WriteLine($"Exiting with code {exitCode}");
            return exitCode;
        }
    }
}
