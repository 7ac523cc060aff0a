/*
 * Gives each test its own temp run folder and points the process at the stubs/ folder. The
 * constructor changes the working folder, SystemRoot and PATH, and can install VeraCrypt; Dispose
 * restores the working folder and deletes the run folder. These are process-wide settings, which
 * is why parallel test runs are turned off. NewTempDir, Link and Run are helpers the other test
 * classes call too.
 */
using System;
using System.Diagnostics;
using System.IO;
using VaultKeeper.Engine;
using Xunit;

// The tests change the working folder and the environment, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VaultKeeper.Tests
{
    // A run folder that plays the machine for the stand-ins of stubs/: it is the working folder
    // while the test runs, SystemRoot points at stubs/ and stubs/System32 is on PATH.
    internal sealed class StubMachine : IDisposable
    {
        /// <summary>
        /// Found once per run, as the nearest stubs folder containing a start file, searching
        /// upward from the test's base directory.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        public readonly string Root = NewTempDir();
        private readonly string oldDir = Environment.CurrentDirectory;

        public StubMachine(bool installVeraCrypt)
        {
            Environment.CurrentDirectory = Root;
            Environment.SetEnvironmentVariable("SystemRoot", Stubs);
            string path = Environment.GetEnvironmentVariable("PATH");
            // The StartsWith check stops later constructions from prepending System32 again; ':'
            // joins the entries, as in a Unix PATH.
            if (!path.StartsWith(Stubs)) Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "System32") + ":" + path);
            // Installation runs only after the environment is set, and it must return exit code 0.
            if (installVeraCrypt) Assert.Equal(0, VeraCryptInstaller.Install(VeraCryptInstaller.FindMsi(), null));
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            // The working folder is restored before the run folder is removed. rm goes through
            // Run, so a failed delete fails the test.
            Run("rm", "-rf '" + Root + "'");
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vk-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Link(string target, string link)
        {
            Run("ln", "-s '" + target + "' '" + link + "'");
        }

        public static string Run(string file, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before waiting. A nonzero exit fails the test with the
                // command, the exit code and the output.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + arguments + " exited " + p.ExitCode + ": " + output);
                return output;
            }
        }

        private static string FindStubs()
        {
            // Walks up one directory at a time until GetDirectoryName returns null at the root,
            // and throws if no level has stubs/start.
            for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            {
                string stubs = Path.Combine(dir, "stubs");
                if (File.Exists(Path.Combine(stubs, "start"))) return stubs;
            }
            throw new InvalidOperationException("stubs/ not found");
        }
    }
}
