using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
// args: <setupPath> <launcherPath> <oldPid>
// exit: 0 = ok, 1 = za mało argumentów, 2 = zły oldPid, 3 = brak pliku setup, 4 = inny błąd
namespace Updater {
    static class Program {
        static int Main(string[] args) {
            if (args.Length < 3)
                return 1;
            string setup = args[0];
            string launcher = args[1];
            if (!int.TryParse(args[2], out var oldPid))
                return 2;
            try {
                try {
                    // An already-exited or unknown PID throws here; swallowing it lets the update
                    // proceed instead of returning 4.
                    // Mono's WaitForExit returns at once for a process this one did not start, so
                    // HasExited is polled instead.
                    var oldProcess = Process.GetProcessById(oldPid);
                    while (!oldProcess.HasExited)
                        Thread.Sleep(100);
                }
                catch {
                }

                if (!File.Exists(setup))
                    return 3;

                // The "runas" verb only takes effect with UseShellExecute true; a declined
                // elevation prompt throws and ends in exit code 4.
                var psi = new ProcessStartInfo { UseShellExecute = true, Verb = "runas" };
                if (setup.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) {
                    psi.FileName = "msiexec.exe";
                    psi.Arguments = "/i \"" + setup + "\" /passive /norestart";
                }
                else {
                    psi.FileName = setup;
                }
                // Start can return null, so the wait is skipped then and the launcher may start
                // before installation ends.
                Process.Start(psi)?.WaitForExit();

                if (File.Exists(launcher))
                    Process.Start(new ProcessStartInfo { FileName = launcher, UseShellExecute = true });
                return 0;
            }
            catch {
                return 4;
            }
        }
    }
}
