/*
 * Checks the scanning helpers and the config store on plain temp folders, without a StubMachine.
 * It covers Scan's per-child totals, the ConfigStore save and load round trip, and Scanner's
 * free-space, empty-folder, tree-walk and size-format rules. Symbolic links are made with ln -s to
 * show that scans skip them.
 */
using System.Collections.Generic;
using System.IO;
using VaultKeeper.Engine;
using Xunit;

namespace VaultKeeper.Tests
{
    public class ScannerTests
    {
        [Fact]
        public void Scan_lists_children_with_subtree_totals_and_skips_a_symlinked_folder()
        {
            string root = StubMachine.NewTempDir();
            Directory.CreateDirectory(Path.Combine(root, "docs", "sub"));
            File.WriteAllText(Path.Combine(root, "docs", "a.txt"), new string('a', 10));
            File.WriteAllText(Path.Combine(root, "docs", "sub", "b.txt"), new string('b', 20));
            File.WriteAllText(Path.Combine(root, "note.txt"), "12345");
            // "link" points at docs; Scan must not list it, which leaves only docs and note.txt.
            StubMachine.Link(Path.Combine(root, "docs"), Path.Combine(root, "link"));

            List<ScanItem> items = new VaultEngine().Scan(root, new TextSink());

            // Expected: docs first, with 10 + 20 = 30 bytes in 2 files across its whole subtree,
            // then note.txt with 5 bytes in 1 file.
            Assert.Equal(2, items.Count);
            Assert.Equal("docs", items[0].Name);
            Assert.True(items[0].IsDir);
            Assert.Equal(30, items[0].Bytes);
            Assert.Equal(2, items[0].Files);
            Assert.Equal(Path.Combine(root, "note.txt"), items[1].Path);
            Assert.False(items[1].IsDir);
            Assert.Equal(5, items[1].Bytes);
            Assert.Equal(1, items[1].Files);
        }

        [Fact]
        public void ConfigStore_round_trips_two_specs_and_reads_no_file_as_empty()
        {
            string path = Path.Combine(StubMachine.NewTempDir(), "VaultKeeper", "vaults.json");
            // Loading a path whose file and folder don't exist yet gives an empty list rather than
            // an error.
            Assert.Empty(ConfigStore.Load(path));
            List<ContainerSpec> specs = new List<ContainerSpec>();
            for (int i = 0; i < 2; i++)
            {
                ContainerSpec s = new ContainerSpec();
                s.Id = "id" + i;
                s.Label = "工作资料" + i;
                s.ContainerPath = @"D:\保险箱\work" + i + ".hc";
                // 5000000000 is beyond int range, so SizeBytes must survive the round trip as a
                // long.
                s.SizeBytes = 5000000000L + i;
                s.DestFolder = "VaultData";
                s.Sources = new List<string> { @"D:\Work" + i, @"D:\Notes" + i };
                // DeleteSource is true for the first spec and false for the second, so both values
                // are round-tripped.
                s.DeleteSource = i == 0;
                specs.Add(s);
            }

            ConfigStore.Save(path, specs);
            List<ContainerSpec> loaded = ConfigStore.Load(path);

            Assert.Equal(2, loaded.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(specs[i].Id, loaded[i].Id);
                Assert.Equal(specs[i].Label, loaded[i].Label);
                Assert.Equal(specs[i].ContainerPath, loaded[i].ContainerPath);
                Assert.Equal(specs[i].SizeBytes, loaded[i].SizeBytes);
                Assert.Equal(specs[i].DestFolder, loaded[i].DestFolder);
                // Assert.Equal compares the lists element by element, so the order of the sources
                // must be kept.
                Assert.Equal(specs[i].Sources, loaded[i].Sources);
                Assert.Equal(specs[i].DeleteSource, loaded[i].DeleteSource);
            }
        }

        [Fact]
        public void Scanner_rules_unknown_free_space_unreadable_folder_and_counts_that_agree()
        {
            string root = StubMachine.NewTempDir();
            // A path with a NUL character can't be queried; GetFreeBytes must return -1 for it
            // instead of throwing.
            Assert.Equal(-1, Scanner.GetFreeBytes("bad\0path"));
            Assert.True(Scanner.GetFreeBytes(root) > 0);
            // A fresh temp folder counts as empty, while a missing folder does not.
            Assert.True(Scanner.IsDirectoryEmpty(root));
            Assert.False(Scanner.IsDirectoryEmpty(Path.Combine(root, "missing")));

            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            File.WriteAllText(Path.Combine(root, "a", "one.txt"), "1");
            File.WriteAllText(Path.Combine(root, "a", "b", "two.txt"), "22");
            // One link goes to a file and one to a folder, and neither may add files. The tree
            // under a therefore holds only one.txt (1 byte) and b/two.txt (2 bytes).
            StubMachine.Link(Path.Combine(root, "a", "one.txt"), Path.Combine(root, "a", "file-link"));
            StubMachine.Link(Path.Combine(root, "a", "b"), Path.Combine(root, "a", "dir-link"));
            List<string> errors = new List<string>();

            List<Scanner.TreeFile> files = Scanner.EnumerateFilesTree(Path.Combine(root, "a"), errors);
            long bytes;
            int count;
            Scanner.CountTree(Path.Combine(root, "a"), out bytes, out count);

            Assert.Empty(errors);
            Assert.Equal(2, files.Count);
            // EnumerateFilesTree and CountTree must agree: 2 files, 1 + 2 = 3 bytes, and no errors
            // recorded.
            Assert.Equal(count, files.Count);
            Assert.Equal(3, bytes);
            Assert.Contains(files, f => f.RelativePath == Path.Combine("b", "two.txt") && f.Size == 2);
            // 1610612736 is 1.5 × 1024³, which must print as "1.5 GB".
            Assert.Equal("1.5 GB", Format.Size(1610612736L));
        }
    }
}
