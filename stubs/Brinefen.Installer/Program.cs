// Stand-in for the next-stage installer Brinefen.Installer.exe, which is not on these machines:
// it prints each argument it received on a line of its own and exits 0, or N for --exit-code N.
using System;

namespace Brinefen.Installer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var exitCode = 0;

            for (var i = 0; i < args.Length; i++)
            {
                Console.WriteLine(args[i]);

                if (args[i] == "--exit-code" && i + 1 < args.Length)
                {
                    exitCode = int.Parse(args[i + 1]);
                }
            }

            return exitCode;
        }
    }
}
