/*
 * Runs the migration engine once, end to end, against a throwaway container under the system temp
 * folder, and reports every step to the console and to a log file. Run settles the static _logPath
 * that Print reads, builds the paths, calls Execute, and always calls Cleanup afterwards in
 * finally. Execute checks the environment, writes random source files with CreateTestSource, fills
 * a ContainerSpec and passes it to engine.Migrate with a SelftestSink. The sink turns progress
 * callbacks into numbered step headers and throttled percentages. The exit value is 0 only when
 * Execute returned 0 and cleanup also succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace VaultKeeper.Engine
{
    // 引擎自检 / 演示工具
    //
    // 只用纯逻辑引擎演示完整迁移链路:
    //   建容器 -> 挂载 -> 复制 -> 校验 -> 删除源 -> 卸载
    // 全程不碰窗体 (UI)、不写任何真实配置。
    // 所有文件操作只发生在临时目录内: <Temp>\vaultkeeper-selftest\(selftest-container.hc + source)。
    // 临时容器固定 96 MB、源数据约 19 MB。
    //
    // 自检结束(成功/失败/异常)一律尽力删除容器文件和临时目录, 并把完整过程写到终端(stdout)
    // 和同一份日志: %TEMP%\vaultkeeper-selftest.log (UTF-8, 不含口令)。
    // 返回值: 0 = 自检通过已清理, 1 = 失败(已尝试清理)。
    //
    // 自检口令为内置固定口令(临时容器, 无需保密)。
    public static class Selftest
    {
        // ---------- 固定参数 ----------
        private const string TestPassword = "test1234test";
        /// <summary>
        /// 100663296 is 96 × 1048576. StepTitle divides it by 1048576 to show 96 MB, and Run
        /// formats it for the plan line.
        /// </summary>
        private const long ContainerBytes = 100663296L;            // 96 MB
        /// <summary>
        /// 19922944 is 19 × 1048576, which matches the 7 + 6 + 6 MB that CreateTestSource writes.
        /// It is only printed; the real total comes back from CreateTestSource.
        /// </summary>
        private const long SourceTargetBytes = 19922944L;          // 源数据约 19 MB(3 个子目录)
        /// <summary>
        /// 209715200 is 200 × 1048576. Execute enforces it only when the free-space query returns a
        /// positive number.
        /// </summary>
        private const long MinimumFreeBytes = 209715200L;          // 至少 200 MB 空闲

        private const string BaseFolderName = "vaultkeeper-selftest";
        private const string LogFileName = "vaultkeeper-selftest.log";

        // 日志文件路径(Run 里拼好放进静态字段, 避免跨方法传参); null 表示日志写入不可用(退化为只写终端)。
        private static string _logPath;

        /// <summary>
        /// UTF-8 without a byte-order mark, so the truncation in Run and every append in Print
        /// write the same encoding.
        /// </summary>
        private static readonly UTF8Encoding LogEncoding = new UTF8Encoding(false);

        // ---------- 入口 ----------
        public static int Run()
        {
            // Reset first because a static field keeps its value between calls. Every Print reads
            // it, so it must be settled before the first Print below.
            _logPath = null;
            try
            {
                string tmp = Path.GetTempPath();
                if (!string.IsNullOrEmpty(tmp)) _logPath = Path.Combine(tmp, LogFileName);
            }
            catch { _logPath = null; }

            // 每次自检先清空旧日志, 保证文件里只有本次结果
            if (_logPath != null)
            {
                // Truncating to an empty file both clears the previous run and tests that the file
                // can be written. Any failure turns logging off for the whole run.
                try { File.WriteAllText(_logPath, "", LogEncoding); }
                catch { _logPath = null; }   // 文件不可写 -> 退化为只写终端
            }

            Print("============================================================");
            Print("VaultKeeper 引擎自检（无界面）");
            Print("只使用临时目录，不会删除任何真实用户数据。");
            Print("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            if (_logPath != null) Print("日志文件：" + _logPath);

            string baseDir;
            try
            {
                // If the temp path cannot be resolved, the run ends here with 1 and skips Cleanup,
                // since nothing has been created yet.
                baseDir = Path.Combine(Path.GetTempPath(), BaseFolderName);
            }
            catch
            {
                Print("[失败] 无法确定系统临时目录。");
                return 1;
            }

            string srcRoot = Path.Combine(baseDir, "source");
            string containerPath = Path.Combine(baseDir, "selftest-container.hc");

            Print("临时目录：" + baseDir);
            Print("计划：容器 " + Format.Size(ContainerBytes) + "，源数据约 " + Format.Size(SourceTargetBytes) + "。");

            var engine = new VaultEngine();
            // Starts at 1, so an exception thrown out of Execute still yields a failure result.
            int result = 1;
            try
            {
                result = Execute(engine, baseDir, srcRoot, containerPath);
            }
            catch (Exception ex)
            {
                // 各步骤都有 try/catch, 这里兜底: 绝不让异常逃逸成崩溃
                Print("[失败] 自检过程中出现未处理异常：" + ex.GetType().Name + "：" + ex.Message);
                result = 1;
            }
            finally
            {
                // 无论成功失败/异常, 都尽力清理
                Print("---- 步骤 6/6：删除容器和临时目录 ----");
                // Runs even when Execute returned before creating anything. Cleanup checks
                // existence first, so paths that are missing count as cleaned.
                bool cleanOk = Cleanup(baseDir, containerPath);
                if (!cleanOk)
                {
                    Print("[结果] 自检失败：清理未完成，请手动删除上面列出的路径。");
                    // A failed cleanup overrides a passing Execute: the run returns 0 only when
                    // both the migration checks and the cleanup succeed.
                    result = 1;
                }
                else
                {
                    Print(result == 0 ? "[结果] 自检通过。" : "[结果] 自检失败。");
                }
            }
            return result;
        }

        /// <summary>
        /// Returns 0 only after Migrate succeeds and the container file exists afterwards. Every
        /// earlier failure prints a reason and returns 1, and removing whatever was created is left
        /// to Cleanup in Run.
        /// </summary>
        private static int Execute(VaultEngine engine, string baseDir, string srcRoot, string containerPath)
        {
            // ---------- 前置检查 ----------
            if (!engine.IsVeraCryptInstalled)
            {
                Print("[失败] 未检测到 VeraCrypt。需要安装到 C:\\Program Files\\VeraCrypt，且同时存在 VeraCrypt.exe 与 VeraCrypt Format.exe。");
                return 1;
            }
            Print("[信息] VeraCrypt 目录：" + engine.VeraCryptDir);

            // Missing administrator rights only produce a warning. The run goes on and lets the
            // engine report its own failure.
            if (!IsAdministrator())
            {
                Print("[警告] 当前进程不是管理员。VeraCrypt 建容器和挂载需要管理员权限，自检预计会失败；请以管理员身份运行。");
            }

            // 清理上次残留(只清理临时目录自身)
            if (!IsSafeTempPath(baseDir))
            {
                Print("[失败] 临时目录路径校验失败，为安全起见自检中止：" + baseDir);
                return 1;
            }
            // The path check above guards this recursive delete of leftovers from an earlier run.
            // A failed delete is not fatal here; CreateDirectory then just reuses the existing
            // folder.
            if (Directory.Exists(baseDir))
            {
                Print("[准备] 发现上次自检残留目录，正在清理：" + baseDir);
                TryDeleteDirectoryTree(baseDir);
            }
            try
            {
                Directory.CreateDirectory(baseDir);
            }
            catch (Exception ex)
            {
                Print("[失败] 无法创建临时目录：" + baseDir + "（" + ex.Message + "）。");
                return 1;
            }

            // 磁盘空间检查(临时目录所在盘 200 MB)
            long free = engine.GetFreeBytes(baseDir);
            // A result of 0 or less is treated as unknown: nothing is printed, and the space check
            // is skipped rather than failing the run.
            if (free > 0) Print("[准备] 临时目录所在磁盘可用空间：" + Format.Size(free) + "。");
            if (free > 0 && free < MinimumFreeBytes)
            {
                Print("[失败] 磁盘可用空间不足 " + Format.Size(MinimumFreeBytes) + "，无法进行自检。");
                return 1;
            }

            // ---------- 准备测试数据 ----------
            Print("[准备] 生成 3 个子目录、约 " + Format.Size(SourceTargetBytes) + " 的随机数据 ...");
            long sourceBytes;
            try
            {
                // Any IO error while writing the random files aborts the run. Partly written data
                // stays under baseDir for Cleanup to remove.
                sourceBytes = CreateTestSource(srcRoot);
            }
            catch (Exception ex)
            {
                Print("[失败] 生成测试数据失败：" + ex.Message);
                return 1;
            }
            Print("[准备] 测试数据写入完成，共 " + Format.Size(sourceBytes) + "（3 个子目录）。");

            // ---------- 组装规格 ----------
            var spec = new ContainerSpec();
            spec.Id = "selftest";
            spec.Label = "自检容器";
            spec.ContainerPath = containerPath;
            spec.SizeBytes = ContainerBytes;      // 固定 96 MB
            spec.DestFolder = "VaultData";
            spec.Sources = new List<string>();
            spec.Sources.Add(srcRoot);
            // Tells the engine to remove srcRoot after it verifies the copy. The post-check below
            // reports whether that removal actually happened.
            spec.DeleteSource = true;

            // Counts engine errors for the failure message and prints each phase header once.
            var sink = new SelftestSink();

            // ---------- 执行迁移 ----------
            Print("[执行] 调用引擎 Migrate：建容器 → 挂载 → 复制 → 校验 → 删除源 → 卸载。");
            Print("[说明] 测试口令为内置固定口令（不会写入日志或文件）。");
            // The password goes only to the engine and is never passed to Print, so the log file
            // does not contain it.
            bool ok = engine.Migrate(spec, TestPassword, sink);

            if (!ok)
            {
                Print("[失败] 引擎 Migrate 返回失败，共记录 " + sink.ErrorCount + " 条错误。");
                return 1;
            }
            Print("[执行] 引擎 Migrate 返回成功。");

            // ---------- 完成后检查 ----------
            if (!File.Exists(containerPath))
            {
                Print("[失败] 迁移成功但容器文件不存在：" + containerPath);
                return 1;
            }
            // Stays 0 if the file cannot be read between the existence check and here. The value
            // is only printed.
            long size = 0;
            try { size = new FileInfo(containerPath).Length; } catch { }
            Print("[检查] 容器文件存在，大小 " + Format.Size(size) + "。");

            // A source folder that is gone or empty counts as deleted. Leftover files are only
            // reported as a warning and do not change the result of 0.
            if (Directory.Exists(srcRoot) && !Scanner.IsDirectoryEmpty(srcRoot))
            {
                Print("[警告] 源目录仍有残留文件（引擎把删除源失败记为警告，不影响迁移结果）。");
            }
            else
            {
                Print("[检查] 源数据已按 DeleteSource=true 删除。");
            }

            return 0;
        }

        // 生成约 19 MB 测试数据: 3 个子目录(docs / media / misc), 随机字节写入
        private static long CreateTestSource(string root)
        {
            string[] dirs = new string[] { "docs", "media", "misc" };
            // Each directory total is split into files of at most 3 MB. The 7 MB directory gives
            // data-1 and data-2 of 3 MB each and data-3 of 1 MB, and each 6 MB directory gives two
            // 3 MB files: seven files and 19922944 bytes in all.
            long[] filesPerDir = new long[] { 7340032, 6291456, 6291456 };  // 7 MB + 6 MB + 6 MB = 19 MB

            // The buffer is refilled with new random bytes before every write, so a 3 MB file
            // takes 3145728 / 262144 = 12 writes.
            byte[] randomBuffer = new byte[262144];   // 256 KB
            // Seeded from the tick count, so the file contents differ from run to run.
            Random rnd = new Random(Environment.TickCount);

            Directory.CreateDirectory(root);

            long written = 0;
            for (int d = 0; d < dirs.Length; d++)
            {
                string dirPath = Path.Combine(root, dirs[d]);
                Directory.CreateDirectory(dirPath);

                long remaining = filesPerDir[d];
                int fileIndex = 0;
                while (remaining > 0)
                {
                    long thisFile = remaining;
                    if (thisFile > 3145728) thisFile = 3145728;   // 单文件最大 3 MB, 便于产生多个大小不等的文件

                    string filePath = Path.Combine(dirPath, "data-" + (++fileIndex) + ".bin");
                    using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        long left = thisFile;
                        while (left > 0)
                        {
                            int want = randomBuffer.Length;
                            // The cast cannot overflow, because it happens only when left is below
                            // the 262144-byte buffer length.
                            if (want > left) want = (int)left;
                            rnd.NextBytes(randomBuffer);
                            fs.Write(randomBuffer, 0, want);
                            left -= want;
                        }
                        fs.Flush();
                    }

                    // Adds the planned size of each file. That equals the bytes actually written,
                    // because the inner loop exits only once left reaches 0.
                    written += thisFile;
                    remaining -= thisFile;
                }
            }

            return written;
        }

        // ---------- 清理 ----------
        private static bool Cleanup(string baseDir, string containerPath)
        {
            // A failing step clears this flag but the rest still runs, so removal of both the
            // container and the folder is attempted.
            bool cleaned = true;

            // The container is deleted on its own before the tree, so a failure here is reported
            // with the container's own path.
            if (File.Exists(containerPath))
            {
                if (TryDeleteFile(containerPath)) Print("[清理] 已删除容器文件。");
                else { Print("[清理] 警告：无法删除容器文件，请手动删除：" + containerPath); cleaned = false; }
            }

            if (Directory.Exists(baseDir))
            {
                // 安全校验后再递归删除
                if (!IsSafeTempPath(baseDir))
                {
                    // When the path check fails, the tree is not deleted recursively and cleanup
                    // counts as failed, which makes Run return 1.
                    Print("[清理] 警告：临时目录路径校验失败，为安全起见不递归删除：" + baseDir);
                    cleaned = false;
                }
                else if (TryDeleteDirectoryTree(baseDir)) Print("[清理] 已删除临时目录。");
                else { Print("[清理] 警告：无法删除临时目录，请手动删除：" + baseDir); cleaned = false; }
            }

            return cleaned;
        }

        // 尝试删除文件: 复位只读属性 + 重试, 必要时短暂等待句柄释放
        private static bool TryDeleteFile(string path)
        {
            // Five attempts, with a 300 ms pause after each failure, wait up to about 1.5 s for
            // handles to close. Setting FileAttributes.Normal clears a read-only flag that would
            // make Delete throw.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (!File.Exists(path)) return true;
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    if (!File.Exists(path)) return true;
                }
                catch { }
                Thread.Sleep(300);
            }
            // This final existence check decides the result, even when every attempt threw.
            return !File.Exists(path);
        }

        private static bool TryDeleteDirectoryTree(string path)
        {
            // Same five tries and 300 ms pauses as TryDeleteFile. Directory.Delete with true
            // removes the whole tree in one call.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (!Directory.Exists(path)) return true;
                    Directory.Delete(path, true);
                    if (!Directory.Exists(path)) return true;
                }
                catch { }
                Thread.Sleep(300);
            }
            return !Directory.Exists(path);
        }

        // 安全校验: 确保路径确实位于系统临时目录之内(且不是临时目录本身)
        private static bool IsSafeTempPath(string path)
        {
            try
            {
                // Both paths are made absolute and have trailing separators removed, so they can
                // be compared as plain string prefixes.
                string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(new char[] { '\\', '/' });
                string full = Path.GetFullPath(path).TrimEnd(new char[] { '\\', '/' });
                if (tempRoot.Length == 0) return false;
                if (full.Length <= tempRoot.Length) return false;          // 不能就是临时目录本身
                // Requiring a separator after the root stops a sibling folder from matching. For
                // example, \Temp\vaultkeeper-selftest passes, \Temp itself fails the length check
                // above, and \Temp2 fails here.
                if (!full.StartsWith(tempRoot + "\\", StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
            catch { return false; }
        }

        // ---------- 环境判断 ----------
        private static bool IsAdministrator()
        {
            try
            {
                // Any failure to read the current identity is reported as not administrator, which
                // only triggers the warning in Execute.
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    if (id == null) return false;
                    WindowsPrincipal p = new WindowsPrincipal(id);
                    return p.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        // ---------- 输出(终端 + 日志文件 双写) ----------
        // 两处写入都吞掉异常: 日志写不出去绝不能影响自检返回值(返回值仍由执行结果决定)。
        private static void Print(string text)
        {
            try
            {
                // Flushing after each line keeps the console output in step with the log if the
                // process ends abruptly.
                Console.WriteLine(text);
                Console.Out.Flush();
            }
            catch { }
            if (_logPath == null) return;
            try
            {
                // Each line reopens the file and appends to it, so the log holds everything
                // printed up to a crash.
                File.AppendAllText(_logPath, text + Environment.NewLine, LogEncoding);
            }
            catch { }
        }

        // ---------- 进度回调 → 终端 + 日志 ----------
        private sealed class SelftestSink : IEngineSink
        {
            /// <summary>
            /// Phases that already got a header, so each header prints once even if the engine
            /// reports that phase again later.
            /// </summary>
            private readonly HashSet<string> _seen = new HashSet<string>();
            private int _lastPercent = -1;
            private string _lastPhase;

            /// <summary>
            /// Incremented on every Error call, including calls with null text.
            /// </summary>
            public int ErrorCount { get; private set; }

            public void Log(string text)
            {
                // Empty log lines from the engine are dropped. Errors are always printed and
                // counted.
                if (text == null || text.Length == 0) return;
                Selftest.Print("   [日志] " + text);
            }

            public void Error(string text)
            {
                ErrorCount++;
                Selftest.Print("   [错误] " + (text ?? ""));
            }

            public void Progress(string phase, int percent, string detail)
            {
                if (phase == null) phase = "";
                if (!_seen.Contains(phase))
                {
                    _seen.Add(phase);
                    int n;
                    if (StepNumbers.TryGetValue(phase, out n))
                    {
                        Selftest.Print("---- 步骤 " + n + "/6：" + StepTitle(n) + " ----");
                    }
                    else if (phase == "删除源")
                    {
                        Selftest.Print("---- 附加步骤：校验通过后删除源数据 ----");
                    }
                    // Reset so that the first report of a new phase always prints.
                    _lastPercent = -1;   // 新阶段重置节流计数
                }

                // 节流: 同一阶段内相邻进度上报至少间隔 20%(避免刷屏), 但每个阶段的首次上报和 100% 完成必须输出
                bool atCompletion = percent >= 100;
                bool firstReport = _lastPercent < 0;
                bool enoughGap = percent - _lastPercent >= 20;
                bool phaseChanged = phase != _lastPhase;
                // Trace: reports of 0, 15, 25 and 100 in one phase print 0 (first report), skip 15
                // (gap of 15), print 25 (gap of 25) and print 100 (completion). The gap is
                // measured from the last printed value, not the last received one.
                if (phaseChanged || atCompletion || firstReport || enoughGap)
                {
                    string line = "   [" + phase + "] " + percent + "%";
                    if (detail != null && detail.Length > 0) line = line + " " + detail;
                    Selftest.Print(line);
                    _lastPercent = percent;
                }
                // Updated on every call, whether or not a line was printed, so phaseChanged is
                // true only on the call where the phase switches.
                _lastPhase = phase;
            }
        }

        /// <summary>
        /// Maps phases to steps 1 to 5. Step 6, the cleanup, is printed by Run itself. A phase
        /// missing from this map, other than source deletion, gets no header.
        /// </summary>
        private static readonly Dictionary<string, int> StepNumbers = CreateStepNumbers();

        private static Dictionary<string, int> CreateStepNumbers()
        {
            Dictionary<string, int> numbers = new Dictionary<string, int>();
            // 对应引擎进度阶段 ("创建容器" → "挂载" → "复制" → "校验" → "卸载") 的步骤编号
            numbers["创建容器"] = 1;
            numbers["挂载"] = 2;
            numbers["复制"] = 3;
            numbers["校验"] = 4;
            numbers["卸载"] = 5;
            return numbers;
        }

        private static string StepTitle(int step)
        {
            switch (step)
            {
                // 100663296 / 1048576 gives 96.
                case 1: return "创建容器（VeraCrypt Format，" + (ContainerBytes / 1048576L) + " MB）";
                case 2: return "挂载容器（自动选 V/W/X/Y/Z 中第一个空闲盘符）";
                case 3: return "复制数据（robocopy /E /XJ /COPY:DAT）";
                case 4: return "字节校验（递归统计文件数与总字节，必须完全相等）";
                case 5: return "卸载容器";
                default: return "自检";
            }
        }
    }
}
