/*
 * Drives VaultEngine end to end inside a StubMachine run folder. Each test builds a ContainerSpec
 * with Spec and MakeFolder and runs Migrate on it. It then mounts, verifies or unmounts, and
 * checks two things: the text the engine writes to a TextSink, and the drive letters V: to Z: that
 * MountedLetters finds. The mount and verify tests migrate first, since they need a container to
 * open. The last test checks Proc.Run on its own, without a run folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using VaultKeeper.Engine;
using Xunit;

namespace VaultKeeper.Tests
{
    // The engine as the program joins it, driving the stand-ins of stubs/ in a run folder.
    public class EngineTests
    {
        internal const string Password = "correct horse \"1\"";

        /// <summary>
        /// Builds a spec whose Id and Label are the file names of the container path and the source
        /// path. SizeBytes is fixed at 40 × 1048576 = 41943040 bytes and the destination is
        /// VaultData. The migrate test later compares the container file's length with SizeBytes.
        /// </summary>
        internal static ContainerSpec Spec(string source, string container, bool deleteSource)
        {
            ContainerSpec spec = new ContainerSpec();
            spec.Id = Path.GetFileName(container);
            spec.Label = Path.GetFileName(source);
            spec.ContainerPath = container;
            spec.SizeBytes = 40L * 1048576L;
            spec.DestFolder = "VaultData";
            spec.Sources = new List<string> { source };
            spec.DeleteSource = deleteSource;
            return spec;
        }

        // A folder with a sub-folder.
        internal static string MakeFolder(string root, string name)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha " + name);
            // b.bin is 70000 zero bytes and a.txt holds "alpha " plus the folder name; the mount
            // test reads both back by text and by size.
            File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), new byte[70000]);
            return folder;
        }

        /// <summary>
        /// Lists which of V: to Z: currently exist as drive roots; an empty result is how the tests
        /// show that no volume was left mounted.
        /// </summary>
        internal static string[] MountedLetters()
        {
            List<string> letters = new List<string>();
            for (char c = 'V'; c <= 'Z'; c++) if (Directory.Exists(c + @":\")) letters.Add(c + ":");
            return letters.ToArray();
        }

        // A container of the folder "docs", whose source stays.
        private static ContainerSpec MigrateKeepingSource(VaultEngine engine, StubMachine m)
        {
            // DeleteSource is false, so the source folder stays in place for VerifyOnly to compare
            // against.
            ContainerSpec spec = Spec(MakeFolder(m.Root, "docs"), Path.Combine(m.Root, "docs.hc"), false);
            Assert.True(engine.Migrate(spec, Password, null));
            return spec;
        }

        [Fact]
        public void Migrate_moves_a_folder_and_a_single_file_into_containers_that_mount_again()
        {
            using (StubMachine m = new StubMachine(true))
            {
                string file = Path.Combine(m.Root, "note.txt");
                File.WriteAllText(file, "a single file");
                ContainerSpec folderSpec = Spec(MakeFolder(m.Root, "docs"), Path.Combine(m.Root, "docs.hc"), true);
                ContainerSpec fileSpec = Spec(file, Path.Combine(m.Root, "note.hc"), true);
                VaultEngine engine = new VaultEngine();

                // Both specs go through the same checks: Migrate succeeds and reports the per-file
                // SHA-256 pass, the container is exactly SizeBytes long, the source is gone
                // because DeleteSource is true, and no letter stays mounted.
                foreach (ContainerSpec spec in new[] { folderSpec, fileSpec })
                {
                    TextSink sink = new TextSink();
                    Assert.True(engine.Migrate(spec, Password, sink), sink.Text);
                    Assert.Contains("逐文件 SHA-256 校验通过", sink.Text);
                    Assert.Equal(spec.SizeBytes, new FileInfo(spec.ContainerPath).Length);
                    Assert.False(Directory.Exists(spec.Sources[0]) || File.Exists(spec.Sources[0]));
                    Assert.Empty(MountedLetters());
                }

                // Mounting after the migration expects V for the first container and W for the
                // second. Contents appear under VaultData plus the source's own name, so the
                // single file sits directly at VaultData\note.txt.
                Assert.Equal('V', engine.Mount(folderSpec, Password, null));
                Assert.Equal('W', engine.Mount(fileSpec, Password, null));
                Assert.Equal("alpha docs", File.ReadAllText(Path.Combine(@"V:\", @"VaultData\docs", "a.txt")));
                Assert.Equal(70000, new FileInfo(Path.Combine(@"V:\", @"VaultData\docs", "sub", "b.bin")).Length);
                Assert.Equal("a single file", File.ReadAllText(Path.Combine(@"W:\", @"VaultData\note.txt")));
                engine.UnmountAll(null);
                Assert.Empty(MountedLetters());
            }
        }

        [Fact]
        public void VerifyOnly_passes_on_the_copied_sources_and_catches_a_changed_byte()
        {
            using (StubMachine m = new StubMachine(true))
            {
                VaultEngine engine = new VaultEngine();
                ContainerSpec spec = MigrateKeepingSource(engine, m);

                TextSink sink = new TextSink();
                Assert.True(engine.VerifyOnly(spec, Password, sink), sink.Text);
                // "alpha" becomes "alphA": the length is the same and one byte differs, so only a
                // content comparison can catch it, not a size check.
                File.WriteAllText(Path.Combine(spec.Sources[0], "a.txt"), "alphA docs");
                sink = new TextSink();
                // VerifyOnly must fail with the content-mismatch message and still leave no letter
                // mounted.
                Assert.False(engine.VerifyOnly(spec, Password, sink));
                Assert.Contains("内容不一致", sink.Text);
                Assert.Empty(MountedLetters());
            }
        }

        [Fact]
        public void Mount_refuses_a_wrong_password_with_the_engines_error()
        {
            using (StubMachine m = new StubMachine(true))
            {
                VaultEngine engine = new VaultEngine();
                ContainerSpec spec = MigrateKeepingSource(engine, m);

                TextSink sink = new TextSink();
                // The wrong password is a prefix of the right one. Mount reports failure by
                // returning '\0' instead of a drive letter, and the sink must carry both the
                // mount-failed text and the password hint.
                Assert.Equal('\0', engine.Mount(spec, "correct horse", sink));
                Assert.Contains("挂载失败", sink.Text);
                Assert.Contains("请检查口令是否正确", sink.Text);
                Assert.Empty(MountedLetters());
            }
        }

        [Fact]
        public void Migrate_refuses_a_container_too_small_for_its_sources_and_keeps_them()
        {
            using (StubMachine m = new StubMachine(true))
            {
                ContainerSpec spec = Spec(MakeFolder(m.Root, "docs"), Path.Combine(m.Root, "docs.hc"), true);
                // This file alone is as large as SizeBytes, so the sources cannot fit. Migrate
                // must fail, leave no container file behind and keep the sources even though
                // DeleteSource is true.
                File.WriteAllBytes(Path.Combine(spec.Sources[0], "big.bin"), new byte[40 * 1048576]);
                TextSink sink = new TextSink();

                Assert.False(new VaultEngine().Migrate(spec, Password, sink));
                Assert.Contains("容器大小不足", sink.Text);
                Assert.False(File.Exists(spec.ContainerPath));
                Assert.True(File.Exists(Path.Combine(spec.Sources[0], "big.bin")));
            }
        }

        [Fact]
        public void InstallNamed_registers_the_open_and_close_tasks()
        {
            // No VeraCrypt install is needed here; only the task files matter.
            using (StubMachine m = new StubMachine(false))
            {
                string exe = typeof(Program).Assembly.Location;
                new ShortcutInstaller().InstallNamed(exe, Path.Combine(m.Root, "cfg", "vaults.json"), "工作资料", new TextSink());

                // Each registered task is read back as a file under tasks/, named VaultOpen_ or
                // VaultClose_ plus the vault name. Its first line is the quoted exe with its
                // switch, and the second space-separated field of its second line is the start
                // time.
                Assert.Equal("\"" + exe + "\" --open", File.ReadAllLines(Path.Combine(m.Root, "tasks", "VaultOpen_工作资料"))[0]);
                Assert.Equal("\"" + exe + "\" --close", File.ReadAllLines(Path.Combine(m.Root, "tasks", "VaultClose_工作资料"))[0]);
                // The tasks start through /Run only: their one start time has already passed today.
                foreach (string task in Directory.GetFiles(Path.Combine(m.Root, "tasks")))
                    Assert.True(TimeSpan.Parse(File.ReadAllLines(task)[1].Split(' ')[1]) <= DateTime.Now.TimeOfDay);
            }
        }

        [Fact]
        public void Run_returns_at_its_timeout_while_a_child_of_the_killed_tool_holds_its_output()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // bash puts "sleep 60" in the background, where it keeps the output pipe open, then
            // runs "sleep 30". With a 500 ms timeout, Run must report TimedOut and return in under
            // 20 seconds, long before either sleep ends.
            ProcResult r = Proc.Run("bash", "-c \"sleep 60 & sleep 30\"", 500);
            Assert.True(r.TimedOut);
            Assert.True(watch.Elapsed.TotalSeconds < 20, watch.Elapsed.ToString());
        }
    }
}
