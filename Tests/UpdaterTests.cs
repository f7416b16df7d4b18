/*
 * Runs Updater.exe under Mono as a child process with a setup path, a launcher path and the old
 * process id, then checks its exit code and side effects. PATH starts with the stubs folder, so an
 * msiexec found there is used. MSIEXEC_LOG names the file from which the Msi test reads msiexec's
 * arguments back. Each test instance works in its own temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Etykieta.Tests
{
    /// <summary>
    /// Updater.exe uruchamiany pod Mono tak jak przez program: &lt;setup&gt; &lt;launcher&gt; &lt;oldPid&gt;.
    /// </summary>
    public class UpdaterTests
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid())).FullName;

        private static string Stubs => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        private static int Uruchom(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe") + " " + string.Join(" ", args))
            {
                UseShellExecute = false
            };
            // The colon separator follows the Unix PATH format used under Mono.
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MSIEXEC_LOG"] = args.Length > 0 ? args[0] + ".log" : "";
            using var p = Process.Start(psi);
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }

        private string Skrypt(string nazwa, string tresc)
        {
            string path = Path.Combine(_dir, nazwa);
            File.WriteAllText(path, "#!/bin/sh\n" + tresc + "\n");
            // The scripts need the execute bit before the updater can start them as setup or
            // launcher.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void ZleArgumenty_Kody123()
        {
            // Exit code 1 means too few arguments, 2 means a pid that is not a number, and 3 means
            // a setup file that does not exist.
            Assert.Equal(1, Uruchom("a", "b"));
            Assert.Equal(2, Uruchom("a", "b", "x12"));
            Assert.Equal(3, Uruchom(Path.Combine(_dir, "brak.exe"), "b", "999999"));
        }

        [Fact]
        public void CzekaNaStaryProces_PotemSetupILauncher()
        {
            string log = Path.Combine(_dir, "kolejnosc.txt");
            // The old process is a shell that sleeps one second before writing. "stary" appearing
            // first shows the updater waited for it to exit before running setup and then the
            // launcher.
            var stary = Process.Start("sh", $"-c \"sleep 1; echo stary >> {log}\"");
            string setup = Skrypt("setup.sh", $"echo setup >> {log}");
            string launcher = Skrypt("launcher.sh", $"echo launcher >> {log}");

            Assert.Equal(0, Uruchom(setup, launcher, stary.Id.ToString()));

            // The updater may exit before the launcher script has finished writing, so the file is
            // polled.
            Baza.Czekaj(() => File.Exists(log) && File.ReadAllLines(log).Length == 3);
            Assert.Equal(new[] { "stary", "setup", "launcher" }, File.ReadAllLines(log));
        }

        [Fact]
        public void Msi_PrzezMsiexec()
        {
            string msi = Path.Combine(_dir, "Etykieta.msi");
            File.WriteAllText(msi, "");

            // A .msi setup is installed through msiexec with the passive and no-restart options.
            // The exit code is still 0 although the launcher file does not exist.
            Assert.Equal(0, Uruchom(msi, Path.Combine(_dir, "brak-launchera.exe"), "999999"));

            Assert.Equal($"/i {msi} /passive /norestart", File.ReadAllText(msi + ".log").Trim());
        }
    }
}
