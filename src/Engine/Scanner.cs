/*
 * Lists a folder's direct children with their sizes, and walks folder trees to count files and
 * bytes, all without changing anything on disk. Scan is the entry point: it sorts the top-level
 * entries, then uses CountTree for each folder. CountTree uses EnumerateFilesTree, an iterative
 * walk that other callers can also use to get per-file relative paths and collect read errors.
 * Every listing step drops reparse points through IsReparsePoint, so counts and enumeration cover
 * the same files. Read failures never stop a walk: they turn into 0 sizes, skipped entries, or
 * error lines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VaultKeeper.Engine
{
    // 扫描 / 统计：只读，不改任何文件。
    // 统计和枚举看到的是同一批文件：两者都跳过交接点和符号链接（与 robocopy /XJ、选文件夹窗口一致）。
    public static class Scanner
    {
        /// <summary>One file found by EnumerateFilesTree.</summary>
        public sealed class TreeFile
        {
            /// <summary>
            /// Path relative to the walked root, built from the folder chain, e.g. "sub\a.txt"; a
            /// file directly in the root gets just its name.
            /// </summary>
            public string RelativePath;
            /// <summary>
            /// Full path exactly as Directory.GetFiles returned it.
            /// </summary>
            public string DisplayPath;
            public long Size;
        }

        // 列出 path 的直接子项：文件夹带整棵子树的字节数与文件数，文件带自身长度。
        public static List<ScanItem> Scan(string path, IEngineSink sink)
        {
            // A null sink is replaced, so callers may pass null and still get the same calls.
            if (sink == null) { sink = NullSink.Instance; }
            List<ScanItem> items = new List<ScanItem>();
            // An unreadable root throws here; the callers report it for that root.
            string[] dirs = Directory.GetDirectories(path);
            string[] files = Directory.GetFiles(path);
            // Case-insensitive ordinal sorting gives the list a stable, name-ordered layout
            // independent of how the file system returns entries.
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            int total = dirs.Length + files.Length;

            for (int i = 0; i < dirs.Length; i++)
            {
                // Skipped folders are neither listed nor counted, so the result can hold fewer
                // items than total.
                if (IsReparsePoint(dirs[i])) { continue; }
                // Percent covers only the folder phase: with 3 folders and 1 file, total is 4 and
                // the reports are 0, 25 and 50, then 100 after the loop. total is non-zero
                // whenever this loop runs.
                sink.Progress("扫描", (i * 100) / total, "正在统计：" + dirs[i]);
                ScanItem it = NewItem(dirs[i], true);
                long bytes;
                int count;
                // Unreadable parts of the subtree are silently left out of bytes and count.
                CountTree(dirs[i], out bytes, out count);
                it.Bytes = bytes;
                it.Files = count;
                items.Add(it);
            }
            for (int i = 0; i < files.Length; i++)
            {
                if (IsReparsePoint(files[i])) { continue; }
                ScanItem it = NewItem(files[i], false);
                // An unreadable file is listed with 0 bytes rather than dropped.
                it.Bytes = SafeFileLength(files[i]);
                it.Files = 1;
                items.Add(it);
            }
            sink.Progress("扫描", 100, "扫描完成：" + path);
            return items;
        }

        private static ScanItem NewItem(string path, bool isDir)
        {
            ScanItem it = new ScanItem();
            it.Path = path;
            it.Name = Path.GetFileName(path);
            it.IsDir = isDir;
            return it;
        }

        // path 所在卷的可用字节数；取不到返回 -1。
        public static long GetFreeBytes(string path)
        {
            try
            {
                // Turns a relative path into an absolute one so it can be matched against drive
                // roots.
                string full = Path.GetFullPath(path);
                DriveInfo best = null;
                // The drive with the longest root that starts the path holds it.
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    string root = d.RootDirectory.FullName;
                    // Example: with a volume mounted at C:\Mount\, the path C:\Mount\data matches
                    // both C:\ and C:\Mount\, and the longer root wins.
                    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (best == null || root.Length > best.RootDirectory.FullName.Length) { best = d; }
                }
                // A matching drive that is not ready gives -1, the same as no match.
                if (best != null && best.IsReady) { return best.AvailableFreeSpace; }
            }
            catch { }
            return -1;
        }

        // 文件：自身长度、1 个文件；文件夹：整棵子树；都不是：0。
        public static void CountPath(string path, out long bytes, out int files)
        {
            // Zeroed first so a path that is neither file nor folder reports 0 bytes and 0 files.
            bytes = 0;
            files = 0;
            if (File.Exists(path))
            {
                bytes = SafeFileLength(path);
                files = 1;
            }
            else if (Directory.Exists(path))
            {
                CountTree(path, out bytes, out files);
            }
        }

        // 递归统计文件夹：读不了的部分不计入。
        public static void CountTree(string dir, out long bytes, out int files)
        {
            // A throwaway error list is passed, so read errors are dropped instead of reported.
            List<TreeFile> list = EnumerateFilesTree(dir, new List<string>());
            bytes = 0;
            files = list.Count;
            for (int i = 0; i < list.Count; i++) { bytes += list[i].Size; }
        }

        // 递归列出文件（相对路径 + 完整路径 + 大小）；读不了的目录/文件记进 errors。
        public static List<TreeFile> EnumerateFilesTree(string root, List<string> errors)
        {
            List<TreeFile> result = new List<TreeFile>();
            Stack<string> pending = new Stack<string>();
            // The empty relative path stands for the root itself.
            pending.Push("");
            // A stack instead of recursion keeps deep trees off the call stack; the walk is
            // depth-first and the result is not sorted.
            while (pending.Count > 0)
            {
                string rel = pending.Pop();
                string dir = rel.Length == 0 ? root : Path.Combine(root, rel);
                string[] subs;
                string[] files;
                try
                {
                    subs = Directory.GetDirectories(dir);
                    files = Directory.GetFiles(dir);
                }
                catch (Exception ex)
                {
                    // A folder that cannot be listed is skipped together with its whole subtree;
                    // errors may be null, in which case nothing is recorded.
                    if (errors != null) { errors.Add(dir + "：" + ex.Message); }
                    continue;
                }
                for (int i = 0; i < files.Length; i++)
                {
                    if (IsReparsePoint(files[i])) { continue; }
                    TreeFile f = new TreeFile();
                    f.RelativePath = Path.Combine(rel, Path.GetFileName(files[i]));
                    f.DisplayPath = files[i];
                    try { f.Size = new FileInfo(files[i]).Length; }
                    catch (Exception ex)
                    {
                        if (errors != null) { errors.Add(files[i] + "：" + ex.Message); }
                        // A file whose length cannot be read is left out of the result and
                        // therefore out of every count.
                        continue;
                    }
                    result.Add(f);
                }
                for (int i = 0; i < subs.Length; i++)
                {
                    // Linked folders are never descended into, which also keeps junction loops
                    // from being walked.
                    if (IsReparsePoint(subs[i])) { continue; }
                    pending.Push(Path.Combine(rel, Path.GetFileName(subs[i])));
                }
            }
            return result;
        }

        public static long SafeFileLength(string path)
        {
            // 0 on failure, so an unreadable file looks like an empty one.
            try { return new FileInfo(path).Length; }
            catch { return 0; }
        }

        public static bool TryGetAttributes(string path, out FileAttributes attrs)
        {
            try
            {
                attrs = File.GetAttributes(path);
                return true;
            }
            catch
            {
                attrs = 0;
                return false;
            }
        }

        // 读不了的文件夹不算空（删除源时宁可报残留，也不误判为已清空）。
        public static bool IsDirectoryEmpty(string path)
        {
            try
            {
                // Only the first entry is requested, so a huge folder is not listed in full just
                // to test emptiness.
                using (IEnumerator<string> e = Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                {
                    return !e.MoveNext();
                }
            }
            catch { return false; }
        }

        // 长路径形式：C:\x -> \\?\C:\x；\\server\share -> \\?\UNC\server\share。
        public static string ToExtendedPath(string path)
        {
            // The \\?\ test must come first because such paths also start with \\ and would
            // otherwise be turned into \\?\UNC\?\...
            if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\")) { return path; }
            if (path.StartsWith(@"\\")) { return @"\\?\UNC\" + path.Substring(2); }
            return @"\\?\" + path;
        }

        private static bool IsReparsePoint(string path)
        {
            FileAttributes a;
            // If the attributes cannot be read, the entry is treated as an ordinary file or folder
            // and kept.
            return TryGetAttributes(path, out a) && (a & FileAttributes.ReparsePoint) != 0;
        }
    }
}
