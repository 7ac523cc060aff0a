/*
 * Drives VeraCrypt and robocopy as child processes to move folders and files into an encrypted
 * container file, and to mount, check or unmount such containers. Migrate runs a fixed pipeline:
 * validate inputs and build a plan of CopyJob entries, create the container if it is absent, mount
 * it on the first free letter from V to Z, copy, compare counts and byte totals, compare SHA-256
 * per file, optionally delete sources, then unmount. Job targets stay relative until
 * ApplyMountRoot joins them to the mounted letter, so that call must follow a successful mount and
 * come before copying or verifying. Every step reports through the sink, and progress is mapped
 * into fixed bands of one 0–100 bar. Mount and VerifyOnly reuse the same validation, mounting and
 * checking helpers, while UnmountAll sweeps V through Z.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VaultKeeper.Engine
{
    // 引擎实现：独立的迁移执行器。
    // 安全不变量：在目标容器内全部数据被校验无误之前，绝不删除任何源数据；
    //   任一步骤失败都只删垃圾容器，从不动本该保留的原文件或旧箱。
    public class VaultEngine : IVaultEngine
    {
        // ---------- VeraCrypt 探测（固定安装位置，安全 + 确定性）----------
        private const string VeraCryptDir64 = @"C:\Program Files\VeraCrypt";
        /// <summary>
        /// Checked after the 64-bit location; FindVeraCryptDir accepts a folder only if both
        /// executables named below exist in it.
        /// </summary>
        private const string VeraCryptDir32 = @"C:\Program Files (x86)\VeraCrypt";
        private const string VeraCryptExeName = "VeraCrypt.exe";          // 挂载/卸载用
        private const string VeraCryptFormatName = "VeraCrypt Format.exe"; // 创建容器用

        /// <summary>
        /// Upper bound for the whole mount wait in MountProcess, including the time VeraCrypt
        /// itself spends; polled in 250 ms steps, so roughly 240 polls.
        /// </summary>
        private const int MountTimeoutSeconds = 60;
        // 挂载进程退出但盘符尚未出现时，额外等待盘符的时间。
        private const int MountProcessGraceMs = 15000;
        // robocopy 等长时间操作的兜底超时（12 小时）。
        private const int LongRunningTimeoutMs = 12 * 60 * 60 * 1000;
        // VeraCrypt.exe /d、/u 这种快速命令的超时（2 分钟）。
        private const int SmallProcessTimeoutMs = 2 * 60 * 1000;
        // 创建容器需要的额外空间开销（VeraCrypt 头 + 文件系统元数据余量）。
        private const long ContainerOverheadBytes = 32L * 1024 * 1024; // 32 MiB

        // 迁移阶段在总体进度条上的起止百分比（与 UI 那一套 0/18/22/82/… 一致）。
        // 卸载完成即 100：UI 的进度条只在 >= 100 时显示成绿色「完成」。
        private const int ProgressCreateStart = 0;
        /// <summary>
        /// Each phase ends where the next starts, so the bands tile 0 to 100 without gaps: create
        /// 0–18, mount 18–22, copy 22–82, count check 82–88, hash check 88–93, delete 93–97,
        /// unmount 97–100.
        /// </summary>
        private const int ProgressCreateEnd = 18;
        private const int ProgressMountStart = 18;
        private const int ProgressMountEnd = 22;
        private const int ProgressCopyStart = 22;
        /// <summary>
        /// Copying gets the widest band, 60 points; PhasePercent maps 50% of the copy phase to 22 +
        /// 60*50/100 = 52.
        /// </summary>
        private const int ProgressCopyEnd = 82;
        private const int ProgressVerifyStart = 82;
        private const int ProgressVerifyEnd = 88;
        /// <summary>
        /// The count check finishes at 88 and the hash pass then maps into 88–93, so the bar
        /// continues without a jump.
        /// </summary>
        private const int ProgressHashStart = 88;
        private const int ProgressHashEnd = 93;
        /// <summary>
        /// Used only when DeleteSource is set; otherwise the bar moves from the hash band straight
        /// to the unmount band.
        /// </summary>
        private const int ProgressDeleteStart = 93;
        private const int ProgressDeleteEnd = 97;
        private const int ProgressUnmountStart = 97;
        private const int ProgressUnmountEnd = 100;

        // 仅校验（VerifyOnly）阶段的百分比。
        private const int VerifyProgressMountEnd = 10;
        private const int VerifyProgressVerifyEnd = 70;
        private const int VerifyProgressHashEnd = 90;
        private const int VerifyProgressUnmountStart = 92;

        /// <summary>
        /// Win32 call used only by IsVolumeReadOnly to read the file-system flags of a mounted
        /// volume root; the caller treats a failed call as not read-only.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int fileSystemNameSize);

        // ---------- IVaultEngine 成员 ----------

        public bool IsVeraCryptInstalled
        {
            // Recomputed on every read, so installing or removing VeraCrypt while the program runs
            // changes the answer.
            get { return FindVeraCryptDir() != null; }
        }

        public string VeraCryptDir
        {
            // Null when neither fixed folder holds both executables.
            get { return FindVeraCryptDir(); }
        }

        /// <summary>
        /// Thin pass-through; the engine keeps no instance fields, so calls do not depend on each
        /// other.
        /// </summary>
        public List<ScanItem> Scan(string path, IEngineSink sink)
        {
            // Scanner 是非实例（静态）类，直接调用。
            return Scanner.Scan(path, sink);
        }

        public long GetFreeBytes(string driveOrPath)
        {
            // Also used before creating a container and after mounting; a result of 0 or less is
            // treated there as unknown and skips the space check.
            return Scanner.GetFreeBytes(driveOrPath);
        }

        public bool Migrate(ContainerSpec spec, string password, IEngineSink sink)
        {
            // A null sink is swapped for a no-op sink so every later report can be made without
            // null checks.
            if (sink == null) { sink = NullSink.Instance; }
            if (spec == null)
            {
                sink.Error("参数错误：容器配置为空。");
                return false;
            }
            if (string.IsNullOrEmpty(password))
            {
                sink.Error("口令不能为空。");
                return false;
            }

            // 1) 校验容器路径 / 大小 / 目标文件夹。
            string containerFull;
            try
            {
                // A null path becomes an empty string, which GetFullPath rejects with an
                // exception, so it ends in the same invalid-path error as any malformed path.
                containerFull = Path.GetFullPath(spec.ContainerPath == null ? "" : spec.ContainerPath);
            }
            catch (Exception ex)
            {
                sink.Error("容器路径无效（" + ex.Message + "）。");
                return false;
            }
            // Second guard for paths that resolve to blank text.
            if (containerFull.Trim().Length == 0)
            {
                sink.Error("容器路径为空。");
                return false;
            }
            if (spec.SizeBytes <= 0)
            {
                sink.Error("容器大小必须大于 0。");
                return false;
            }
            string destFolder;
            string destErr;
            // Runs before any VeraCrypt work, so a bad in-container folder such as one containing
            // '..' fails without touching the disk.
            if (!TryNormalizeDestFolder(spec.DestFolder, out destFolder, out destErr))
            {
                sink.Error(destErr);
                return false;
            }

            // 2) 校验源。
            List<CopyJob> jobs;
            string planError;
            // Builds jobs whose sizes and file counts are measured now; these numbers later drive
            // the capacity check, copy progress and both verification passes.
            if (!BuildCopyPlan(spec, destFolder, out jobs, out planError))
            {
                sink.Error(planError);
                return false;
            }
            if (jobs.Count == 0)
            {
                sink.Error("没有可迁移的源目录。");
                return false;
            }

            long totalSrcBytes = 0;
            for (int j = 0; j < jobs.Count; j++) { totalSrcBytes += jobs[j].SourceBytes; }
            // Headroom is 2% of the data or 32 MiB, whichever is larger: 10 GiB of sources needs
            // about 10.2 GiB, while 100 MiB of sources needs 132 MiB.
            long requiredBytes = totalSrcBytes + Math.Max(totalSrcBytes / 50, ContainerOverheadBytes);
            // Empty sources (total 0) skip the size check entirely, so any positive container size
            // is accepted.
            if (totalSrcBytes > 0 && spec.SizeBytes < requiredBytes)
            {
                sink.Error("容器大小不足：源数据共 " + Format.Size(totalSrcBytes)
                           + "，容器至少需要 " + Format.Size(requiredBytes)
                           + "，当前设置 " + Format.Size(spec.SizeBytes) + "。");
                return false;
            }

            // 3) 检测 VeraCrypt。
            string vcDir = FindVeraCryptDir();
            if (vcDir == null)
            {
                sink.Error("未检测到 VeraCrypt：需要安装到 " + VeraCryptDir64
                           + "，并同时存在 " + VeraCryptExeName + " 和 " + VeraCryptFormatName + "。");
                return false;
            }

            // ---------- 执行 ----------
            char mountedLetter = '\0';
            // mountedLetter stays '\0' until a mount succeeds, and unmounted becomes true only
            // after the normal unmount; the finally block uses both to decide whether a fallback
            // unmount is needed on every early return or exception.
            bool unmounted = false;
            try
            {
                // 4) 准备容器：不删旧容器，直接使用；不存在则创建。
                if (File.Exists(containerFull))
                {
                    // An existing file is reused as it is; if the password does not open it, the
                    // mount step fails and nothing is created or deleted.
                    sink.Log("容器已存在，跳过创建，直接挂载现有容器：" + containerFull);
                    sink.Progress("创建容器", ProgressCreateEnd, "使用已有容器");
                }
                else
                {
                    string parentDir = null;
                    try { parentDir = Path.GetDirectoryName(containerFull); } catch { parentDir = null; }
                    // Creates missing parent folders so VeraCrypt Format receives a path it can
                    // write to.
                    if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                    {
                        try { Directory.CreateDirectory(parentDir); }
                        catch (Exception dirEx)
                        {
                            sink.Error("无法创建容器所在目录：" + parentDir + "（" + dirEx.Message + "）。");
                            return false;
                        }
                    }
                    long free = Scanner.GetFreeBytes(containerFull);
                    // Needs room for the requested size plus 32 MiB, so a 10 GiB request fails
                    // with 10.01 GiB free; a free-space result of 0 or less is taken as unknown
                    // and the check is skipped.
                    if (free > 0 && free < spec.SizeBytes + ContainerOverheadBytes)
                    {
                        sink.Error("磁盘空间不足：创建容器需要约 "
                                   + Format.Size(spec.SizeBytes + ContainerOverheadBytes)
                                   + "，目标位置仅剩 " + Format.Size(free) + "。");
                        return false;
                    }

                    sink.Progress("创建容器", ProgressCreateStart,
                                  "正在创建 " + Format.Size(spec.SizeBytes) + " 的容器，需要一些时间 ...");
                    string createError;
                    // CreateContainer moves the bar from 0 toward 18 by watching the file grow.
                    if (!CreateContainer(vcDir, containerFull, spec.SizeBytes, password, sink,
                                         out createError, ProgressCreateStart, ProgressCreateEnd))
                    {
                        sink.Error(createError);
                        // 清理失败时创建残留的那个垃圾容器（只可能是刚创建的，不会是用户已有文件）。
                        if (File.Exists(containerFull))
                        {
                            // Attributes are reset before deleting so a read-only flag cannot
                            // block removal; a failed delete is only logged and the creation error
                            // stays the result.
                            try
                            {
                                File.SetAttributes(containerFull, FileAttributes.Normal);
                                File.Delete(containerFull);
                                sink.Log("已清理创建失败的容器文件。");
                            }
                            catch (Exception cleanEx)
                            {
                                sink.Log("提示：创建失败的容器文件无法删除，请稍后手动删除："
                                         + containerFull + "（" + cleanEx.Message + "）");
                            }
                        }
                        return false;
                    }
                    sink.Progress("创建容器", ProgressCreateEnd, "容器创建完成。");
                }

                // 5) 挂载：自动选择 V/W/X/Y/Z 中未占用的盘符。
                sink.Progress("挂载", ProgressMountStart, "正在选择空闲盘符并挂载容器 ...");
                // MountContainer returns '\0' on any failure after it has already reported the
                // reason through the sink, so only a log line is added here.
                mountedLetter = MountContainer(vcDir, containerFull, password, sink);
                if (mountedLetter == '\0')
                {
                    sink.Log("容器已保留：" + containerFull + "（源数据未做任何删除）。");
                    return false;
                }
                sink.Progress("挂载", ProgressMountEnd,
                              "已挂载到 " + mountedLetter + ": 盘。");

                string mountRoot = mountedLetter + @":\";

                // 把目标路径落到真实挂载盘符上，并做容器可用空间预检。
                ApplyMountRoot(jobs, mountRoot);
                // Checks free space inside the mounted volume, which is smaller than the container
                // file because of file-system overhead; 0 or less skips the check.
                long freeInContainer = Scanner.GetFreeBytes(mountRoot);
                if (freeInContainer > 0 && freeInContainer < totalSrcBytes)
                {
                    sink.Error("容器内可用空间不足：需要 " + Format.Size(totalSrcBytes)
                               + "，容器内只剩 " + Format.Size(freeInContainer)
                               + "。请把容器建大一些后重试（源数据未做任何删除）。");
                    sink.Log("容器已保留：" + containerFull + "（源数据未做任何删除）。");
                    return false;
                }

                string preError;
                // Refuses to copy onto an existing target file or a non-empty target folder, so
                // content already in a reused container is not overwritten or merged into.
                if (!PreflightTargets(jobs, out preError))
                {
                    sink.Error(preError);
                    sink.Log("容器已保留：" + containerFull + "（源数据未做任何删除）。");
                    return false;
                }

                // 6) 复制全部源。复制失败一律保留容器并停止（从不删除源）。
                sink.Progress("复制", ProgressCopyStart,
                              "开始复制 " + jobs.Count + " 个源，共 " + Format.Size(totalSrcBytes) + " ...");
                // A copy failure returns before verification; the finally block then unmounts
                // while the container and sources stay in place.
                if (!CopySources(jobs, sink, ProgressCopyStart, ProgressCopyEnd))
                {
                    sink.Error("复制未完成。容器已保留：" + containerFull + "；源数据未做任何删除。");
                    return false;
                }

                // 7) 校验：文件数量 + 总字节都必须匹配，否则一律不进入删除阶段。
                sink.Progress("校验", ProgressVerifyStart, "正在比对源与容器的文件数与总字节 ...");
                // Counts and byte totals are measured again from disk on both sides rather than
                // taken from the plan.
                if (!VerifyCopiedData(jobs, sink, ProgressVerifyStart, ProgressVerifyEnd))
                {
                    sink.Error("校验未通过，已停止迁移。容器已保留：" + containerFull + "；源数据未做任何删除。");
                    return false;
                }

                // 7b) 严格逐文件 SHA-256 校验（只读）：必须全部通过才允许删除源数据。
                //     这一步和文件数、总字节校验互不替代——它能发现大小相同、内容不同的损坏。
                sink.Log("文件数与总字节一致，继续逐文件 SHA-256 内容校验（这一步能发现大小相同但内容不同的损坏）...");
                // Runs only after counts and totals matched; a hash mismatch or an unreadable file
                // also stops before any deletion.
                if (!VerifyContentHashes(jobs, sink, ProgressHashStart, ProgressHashEnd))
                {
                    sink.Error("内容校验未通过（有文件内容不一致），已停止迁移。容器已保留："
                               + containerFull + "；源数据未做任何删除。");
                    return false;
                }

                // 8) 删除源数据（仅在上面到这一行、校验已通过之后）。
                if (spec.DeleteSource)
                {
                    sink.Progress("删除源", ProgressDeleteStart, "校验通过，正在清理源数据 ...");
                    // Each source is deleted on its own; a failure is counted and the loop goes
                    // on, since all data is already verified in the container.
                    int failures = 0;
                    List<string> failedSources = new List<string>();
                    for (int d = 0; d < jobs.Count; d++)
                    {
                        bool ok = DeleteSourceData(jobs[d].SourcePath, sink);
                        if (!ok) { failures++; failedSources.Add(jobs[d].SourcePath); }
                        // Example: after the second of four sources, 50% of the 93–97 band gives
                        // 93 + 4*50/100 = 95.
                        sink.Progress("删除源",
                                      PhasePercent(ProgressDeleteStart, ProgressDeleteEnd, PercentOf(d + 1, jobs.Count)),
                                      "已处理 " + (d + 1) + "/" + jobs.Count + " 个源。");
                    }
                    // Deletion failures are only logged; Migrate still goes on to unmount and can
                    // return true.
                    if (failures > 0)
                    {
                        sink.Log("警告：有 " + failures + " 个源未能完全删除（数据已安全复制进容器）："
                                 + string.Join("；", failedSources.ToArray()));
                        sink.Log("多半是这些文件正被程序占用。请先关闭相关程序，再手动删除原文件夹；保险箱里的数据不受影响。");
                    }
                }
                else
                {
                    sink.Log("已按设置保留源数据（删除源选项为关闭）。");
                }

                // 9) 卸载本次挂载的盘符。
                sink.Progress("卸载", ProgressUnmountStart, "正在卸载 " + mountedLetter + ": 盘 ...");
                // A failed unmount returns false even though the data is in place; unmounted stays
                // false, so the finally block tries UnmountLetter once more.
                if (!UnmountLetter(vcDir, mountedLetter, sink))
                {
                    sink.Error("数据已迁移成功，但卸载 " + mountedLetter + ": 盘失败，请手动卸载后再使用。");
                    return false;
                }
                // Set before the last report so the finally block does not unmount a second time.
                unmounted = true;
                sink.Progress("卸载", ProgressUnmountEnd, "已安全卸载 " + mountedLetter + ": 盘。");
                sink.Log("迁移完成：数据已保存到容器 " + containerFull + "。");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from any step end here, and the finally block below still unmounts a
                // letter this run mounted.
                sink.Error("迁移过程中发生未预期错误：" + ex.Message);
                return false;
            }
            finally
            {
                // Covers every return after a successful mount (space, preflight, copy or verify
                // failure) and unexpected exceptions; a throw from this fallback is swallowed so
                // it cannot replace the result already chosen.
                if (mountedLetter != '\0' && !unmounted)
                {
                    try { UnmountLetter(vcDir, mountedLetter, sink); }
                    catch { /* 兜底卸载，忽略二次异常 */ }
                }
            }
        }

        // 挂载一个已存在的容器供用户使用：不复制、不删除、不卸载（只挂载）。
        public char Mount(ContainerSpec spec, string password, IEngineSink sink)
        {
            // Same input checks as Migrate, but the volume is left mounted and the letter returned
            // for the caller; '\0' means failure after an error has been reported.
            if (sink == null) { sink = NullSink.Instance; }
            if (spec == null) { sink.Error("参数错误：容器配置为空。"); return '\0'; }
            if (string.IsNullOrEmpty(password)) { sink.Error("口令不能为空。"); return '\0'; }

            string containerFull;
            try { containerFull = Path.GetFullPath(spec.ContainerPath == null ? "" : spec.ContainerPath); }
            catch (Exception ex) { sink.Error("容器路径无效（" + ex.Message + "）。"); return '\0'; }
            if (containerFull.Trim().Length == 0) { sink.Error("容器路径为空。"); return '\0'; }

            string vcDir = FindVeraCryptDir();
            if (vcDir == null)
            {
                sink.Error("未检测到 VeraCrypt：需要安装到 " + VeraCryptDir64 + "。");
                return '\0';
            }
            if (!File.Exists(containerFull))
            {
                sink.Error("容器文件不存在：" + containerFull);
                return '\0';
            }

            // Reuses the band ends 0 and 100 because mounting is the whole operation here.
            sink.Progress("挂载", ProgressCreateStart, "正在选择空闲盘符并挂载容器 ...");
            char letter = MountContainer(vcDir, containerFull, password, sink);
            if (letter == '\0') { return '\0'; }
            sink.Progress("挂载", ProgressUnmountEnd, "已挂载到 " + letter + ": 盘。");
            return letter;
        }

        // 只校验已有容器里是否还在（全新挂载、内部校验后立刻卸载）。
        public bool VerifyOnly(ContainerSpec spec, string password, IEngineSink sink)
        {
            // Mounts on a free letter, rebuilds the copy plan from the current sources, and runs
            // both verification passes against what is inside the container; nothing is copied or
            // deleted.
            if (sink == null) { sink = NullSink.Instance; }
            if (spec == null) { sink.Error("参数错误：容器配置为空。"); return false; }
            if (string.IsNullOrEmpty(password)) { sink.Error("口令不能为空。"); return false; }

            string containerFull;
            try { containerFull = Path.GetFullPath(spec.ContainerPath == null ? "" : spec.ContainerPath); }
            catch (Exception ex) { sink.Error("容器路径无效（" + ex.Message + "）。"); return false; }
            if (containerFull.Trim().Length == 0) { sink.Error("容器路径为空。"); return false; }

            string vcDir = FindVeraCryptDir();
            if (vcDir == null)
            {
                sink.Error("未检测到 VeraCrypt：需要安装到 " + VeraCryptDir64 + "。");
                return false;
            }
            if (!File.Exists(containerFull))
            {
                sink.Error("容器文件不存在：" + containerFull);
                return false;
            }

            // 挂载 → 校验 → 卸载（不解密、不删除，始终只读取）。
            sink.Progress("挂载", ProgressCreateStart, "正在选择空闲盘符并挂载容器 ...");
            char mountedLetter = MountContainer(vcDir, containerFull, password, sink);
            if (mountedLetter == '\0') { return false; }
            // From here on every path out passes through the finally block, which unmounts the
            // letter mounted above.
            sink.Progress("挂载", VerifyProgressMountEnd, "已挂载到 " + mountedLetter + ": 盘。");

            try
            {
                string destFolder;
                string destErr;
                // Destination and plan are validated after mounting, so a bad configuration still
                // ends with the unmount in finally.
                if (!TryNormalizeDestFolder(spec.DestFolder, out destFolder, out destErr))
                {
                    sink.Error(destErr);
                    return false;
                }
                List<CopyJob> jobs;
                string planError;
                if (!BuildCopyPlan(spec, destFolder, out jobs, out planError))
                {
                    sink.Error(planError);
                    return false;
                }
                // Joins each job's relative target to this run's letter, which may differ from the
                // letter used during migration; that is why the plan keeps targets relative.
                ApplyMountRoot(jobs, mountedLetter + @":\");
                sink.Progress("校验", VerifyProgressMountEnd, "正在比对源与容器的文件数与总字节 ...");
                // Source sizes in the plan are measured now, so this compares the sources as they
                // are today against the container.
                bool ok = VerifyCopiedData(jobs, sink, VerifyProgressMountEnd, VerifyProgressVerifyEnd);
                if (ok)
                {
                    sink.Log("文件数与总字节一致，继续逐文件 SHA-256 内容校验 ...");
                    ok = VerifyContentHashes(jobs, sink, VerifyProgressVerifyEnd, VerifyProgressHashEnd);
                }
                if (ok) { sink.Log("校验通过：容器内容与源数据逐文件 SHA-256 一致。"); }
                return ok;
            }
            catch (Exception ex)
            {
                sink.Error("校验过程中发生未预期错误：" + ex.Message);
                return false;
            }
            finally
            {
                // Runs even when validation failed after mounting; the final 100 is reported only
                // when the unmount command succeeded.
                sink.Progress("卸载", VerifyProgressUnmountStart,
                              "正在卸载 " + mountedLetter + ": 盘 ...");
                try
                {
                    if (UnmountLetter(vcDir, mountedLetter, sink))
                    {
                        sink.Progress("卸载", ProgressUnmountEnd,
                                      "已安全卸载 " + mountedLetter + ": 盘。");
                    }
                }
                catch { /* 兜底 */ }
            }
        }

        // 卸载本工具可能挂载的所有盘符（V–Z）。
        public void UnmountAll(IEngineSink sink)
        {
            // Walks V through Z and asks VeraCrypt to unmount each letter that currently exists,
            // whether or not this program mounted it.
            if (sink == null) { sink = NullSink.Instance; }
            string vcDir = FindVeraCryptDir();
            if (vcDir == null)
            {
                sink.Error("未检测到 VeraCrypt，无法卸载。");
                return;
            }
            int done = 0;
            // 只检查 V–Z 盘符。
            for (char letter = 'V'; letter <= 'Z'; letter++)
            {
                string root = letter + @":\";
                bool exists;
                // An exception while probing counts as absent, so that letter is skipped.
                try { exists = Directory.Exists(root); } catch { exists = false; }
                if (!exists) { continue; }
                sink.Log("正在卸载 " + letter + ": 盘 ...");
                // UnmountLetter reports its own failures; only successes are counted for the
                // summary.
                if (UnmountLetter(vcDir, letter, sink)) { done++; }
            }
            if (done == 0) { sink.Log("V - Z 盘符上没有需要卸载的卷。"); }
            else { sink.Log("已卸载 " + done + " 个卷。"); }
        }

        // ---------- VeraCrypt 探测 ----------
        // 同时存在 VeraCrypt.exe（挂载/卸载）和 VeraCrypt Format.exe（创建容器）时
        // 才认为 VeraCrypt 已正确安装。只使用固定安装目录，不搜索 PATH。
        private static string FindVeraCryptDir()
        {
            // Order matters: the 64-bit folder wins when both hold a full install, and a folder
            // with only one of the two executables is skipped.
            string[] roots = new string[] { VeraCryptDir64, VeraCryptDir32 };
            for (int i = 0; i < roots.Length; i++)
            {
                string dir = roots[i];
                if (File.Exists(Path.Combine(dir, VeraCryptExeName))
                    && File.Exists(Path.Combine(dir, VeraCryptFormatName)))
                {
                    return dir;
                }
            }
            return null;
        }

        // 机制探针：在卷根写一个探针文件再删除，确认「VeraCrypt 挂卷读写模式是否可用 + 卷根权限是否正常」。
        // 写入失败时把卷属性、ACL 与只读标志记进日志，据实报出原因。
        private static bool ProbeWritable(string vol, IEngineSink sink)
        {
            // FileMode.Create overwrites a probe file left by an earlier run instead of failing; a
            // failed delete is ignored because the write already proved access.
            string tmp = Path.Combine(vol, ".vaultkeeper-write-test.tmp");
            try
            {
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.WriteByte(0x56);
                    fs.Flush();
                }
                try { File.Delete(tmp); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                if (sink != null)
                {
                    // Each diagnostic below either catches its own errors or is wrapped, so a
                    // second failure while explaining the first never throws out of the probe.
                    sink.Log("写入探针失败：" + ex.GetType().Name + " - " + ex.Message);
                    // 再记一次卷属性/ACL，帮助定位 VeraCrypt 挂载下被拒的真实层次。
                    try
                    {
                        FileAttributes a = File.GetAttributes(vol);
                        sink.Log("卷根属性：" + a.ToString() + ((a & FileAttributes.ReadOnly) == FileAttributes.ReadOnly ? "（含只读位）" : "（无只读位）"));
                    }
                    catch { }
                    sink.Log("卷根 ACL（icacls）：" + DescribeAcl(vol));
                    // A volume flagged read-only points to how VeraCrypt mounted it; otherwise the
                    // denial came from a layer above the volume.
                    if (IsVolumeReadOnly(vol)) { sink.Log("卷只读标志：是（卷被挂成只读，属挂载问题）"); }
                    else { sink.Log("卷只读标志：否（卷本身可写，拒绝来自上层策略：安全软件/受限运行环境/权限，不是挂载问题）"); }
                }
                return false;
            }
        }

        // 读取卷文件系统标志里的 FILE_READ_ONLY_VOLUME 位（0x00080000）。
        // 这是区分「挂载层面的只读」和「上层拒绝（安全软件/权限）」的最直接证据。
        private static bool IsVolumeReadOnly(string vol)
        {
            // Returns false on any failure, so a volume whose flags cannot be read is reported as
            // not read-only.
            try
            {
                // GetVolumeInformation is given a root with a trailing backslash, so V: becomes
                // V:\.
                string root = vol.EndsWith(@"\") ? vol : vol + @"\";
                // 261 characters covers MAX_PATH plus the terminator; each buffer's capacity is
                // passed as its size.
                StringBuilder volName = new StringBuilder(261);
                StringBuilder fsName = new StringBuilder(261);
                uint serial;
                uint maxComp;
                uint flags;
                bool ok = GetVolumeInformation(root, volName, volName.Capacity, out serial, out maxComp, out flags, fsName, fsName.Capacity);
                if (!ok) { return false; }
                const uint FILE_READ_ONLY_VOLUME = 0x00080000;
                return (flags & FILE_READ_ONLY_VOLUME) != 0;
            }
            catch { return false; }
        }

        // 读卷根 ACL（icacls），返回经去掉换行/多余空白后的文本，写进日志以便排查。
        private static string DescribeAcl(string vol)
        {
            // Runs icacls on the volume root and returns its output as one line; stderr is
            // redirected but not read, and the wait after reading stdout is capped at 10 seconds.
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("icacls.exe", QuoteArg(vol));
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) { return "（icacls 启动失败）"; }
                    // Standard output is read to the end before waiting, so the child cannot block
                    // on a full pipe while this thread waits for it.
                    string outText = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(10000);
                    outText = outText.Replace("\r", " ").Replace("\n", " ");
                    // Repeats until no double space remains; a run of four spaces between a and b
                    // takes two passes to become a single space.
                    while (outText.IndexOf("  ") >= 0) { outText = outText.Replace("  ", " "); }
                    return outText.Trim();
                }
            }
            catch (Exception ex) { return "（读 ACL 失败：" + ex.Message + "）"; }
        }

        // ---------- 创建容器 ----------
        private bool CreateContainer(string vcDir, string container, long sizeBytes, string password,
                                      IEngineSink sink, out string error, int progressStart, int progressEnd)
        {
            // Launches VeraCrypt Format with fixed SHA-512, AES and NTFS choices, polls it until
            // it exits or 12 hours pass, and estimates progress from the container file's growing
            // length.
            error = null;
            string exe = Path.Combine(vcDir, VeraCryptFormatName);
            if (!File.Exists(exe))
            {
                error = "找不到 VeraCrypt Format.exe：" + exe;
                return false;
            }

            StringBuilder args = new StringBuilder();
            args.Append("/create ").Append(QuoteArg(container));
            args.Append(" /size ").Append(sizeBytes.ToString(CultureInfo.InvariantCulture));
            // The password is always quoted and escaped; any output tail shown to the user goes
            // through Redact first.
            args.Append(" /password ").Append(QuoteArgForce(password));
            args.Append(" /hash sha512 /encryption AES /filesystem NTFS /force /silent");

            ProcSession sess;
            try { sess = new ProcSession(exe, args.ToString()); }
            catch (Exception ex) { error = "无法启动 VeraCrypt Format.exe：" + ex.Message; return false; }

            // The deadline is absolute, so slow progress does not extend it.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(LongRunningTimeoutMs);
            DateTime lastSizePoll = DateTime.MinValue;
            DateTime lastEcho = DateTime.MinValue;
            int suppressed = 0;
            int lastPct = -1;
            List<string> buf = new List<string>();
            try
            {
                bool exited;
                while (true)
                {
                    // Waits up to 700 ms per turn; output is drained and echoed on every turn so
                    // the pipes do not fill while Format runs.
                    exited = sess.WaitForExitMs(700);
                    sess.DrainLines(buf);
                    EchoLines(buf, sink, "创建输出：", ref lastEcho, ref suppressed);
                    if (exited) { break; }
                    if (DateTime.UtcNow > deadline)
                    {
                        // On timeout the process is killed and given 5 seconds to exit; the partly
                        // written file is left for Migrate to remove.
                        sess.Kill();
                        sess.WaitForExitMs(5000);
                        error = "创建容器超时（超过 " + (LongRunningTimeoutMs / 3600000) + " 小时），已终止。";
                        return false;
                    }

                    // 用容器文件当前大小估算进度（VeraCrypt Format 没有可解析的进度输出）。
                    if ((DateTime.UtcNow - lastSizePoll).TotalMilliseconds >= 800)
                    {
                        lastSizePoll = DateTime.UtcNow;
                        long curBytes = 0;
                        try
                        {
                            FileInfo fi = new FileInfo(container);
                            if (fi.Exists) { curBytes = fi.Length; }
                        }
                        catch { curBytes = 0; }
                        // Example: 3 GiB written of 12 GiB is 25%, mapped into 0–18 as 0 +
                        // 18*25/100 = 4. The cap at 99 keeps the phase from looking finished
                        // before the process exits.
                        int pct = sizeBytes > 0 ? PercentOf(curBytes, sizeBytes) : 0;
                        if (pct > 99) { pct = 99; }
                        // Only changed percentages are reported, so a file that stops growing
                        // produces no repeated messages.
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            sink.Progress("创建容器",
                                          PhasePercent(progressStart, progressEnd, pct),
                                          "正在生成加密容器 " + Format.Size(curBytes) + " / " + Format.Size(sizeBytes));
                        }
                    }
                }

                sess.WaitForExit();        // 确保异步输出已经冲刷
                sess.DrainLines(buf);
                EchoLines(buf, sink, "创建输出：", ref lastEcho, ref suppressed);

                // Success needs exit code 0, the file present and a positive length; output text
                // is not parsed.
                int exit = sess.ExitCode;
                // 以「进程成功退出 + 容器文件真实存在且非空」判定成功，而不是只看字符串输出。
                bool fileOk = File.Exists(container);
                long containerBytes = 0;
                if (fileOk)
                {
                    try { containerBytes = new FileInfo(container).Length; }
                    catch { containerBytes = 0; }
                }
                if (exit != 0 || !fileOk || containerBytes <= 0)
                {
                    // The tail is redacted before it is cut to four lines, so an echoed password
                    // is masked before it reaches the error text.
                    string tail = LastLines(Redact(sess.CombinedTail(2000), password), 4);
                    error = "创建容器失败（VeraCrypt Format 退出码 " + exit + "）。"
                            + (tail.Length > 0 ? " 详细信息：" + tail
                                               : " 请确认程序以管理员身份运行、口令合法且目标磁盘可写。");
                    return false;
                }
                // A file smaller than requested is logged but still accepted.
                if (containerBytes < sizeBytes)
                {
                    sink.Log("提示：容器实际大小 " + Format.Size(containerBytes)
                             + "，小于请求的 " + Format.Size(sizeBytes) + "。");
                }
                return true;
            }
            finally
            {
                sess.Dispose();
            }
        }

        // ---------- 挂载 / 卸载 ----------
        private char MountContainer(string vcDir, string container, string password, IEngineSink sink)
        {
            // Tries V, W, X, Y, Z in that order and takes the first letter whose root does not
            // exist.
            char letter = PickFreeDriveLetter();
            if (letter == '\0')
            {
                sink.Error("盘符 V、W、X、Y、Z 都已被占用，无法挂载。请先卸载其他加密卷。");
                return '\0';
            }

            string exe = Path.Combine(vcDir, VeraCryptExeName);
            // /l passes the chosen letter and the password is force-quoted; the hash is fixed to
            // sha512, the same value CreateContainer uses.
            string args = "/v " + QuoteArg(container) + " /l " + letter
                          + " /p " + QuoteArgForce(password) + " /hash sha512 /q /s";
            if (MountProcess(exe, args, letter, password, sink)) { return letter; }
            return '\0';
        }

        // 启动 VeraCrypt 挂载进程，并一直等到：进程退出且盘符存在；或盘符出现（进程多等片刻）；
        // 或超时。只要盘符可访问即视为成功（与 VeraCrypt 的退出码无关），
        // 这样可处理「挂载成功但退出慢」的情况，同时避免把 UI 长时间阻塞在启动/等待进程上。
        private bool MountProcess(string exe, string args, char letter, string password, IEngineSink sink)
        {
            string root = letter + @":\";
            ProcSession sess;
            try { sess = new ProcSession(exe, args); }
            catch (Exception ex) { sink.Error("无法启动 VeraCrypt.exe：" + ex.Message); return false; }
            try
            {
                // 挂载自身耗费的时间也全部计入 MountTimeoutSeconds。
                DateTime deadline = DateTime.UtcNow.AddSeconds(MountTimeoutSeconds);
                // mounted means the root directory was seen; exited and exitCode record whether
                // and how the process finished, for the messages below.
                bool mounted = false;
                bool exited = false;
                int exitCode = 0;
                List<string> buf = new List<string>();
                do
                {
                    exited = sess.WaitForExitMs(250);   // 最小粒度 250ms，避免忙等
                    sess.DrainLines(buf);               // 周期性读走输出，始终不缓冲整个进程输出，也防止管道写满死锁
                    // Checked before the exit status, so a visible drive counts as success even
                    // while VeraCrypt is still running.
                    if (Directory.Exists(root)) { mounted = true; break; }
                    if (exited)
                    {
                        exitCode = sess.ExitCode;
                        if (exitCode != 0)
                        {
                            // VeraCrypt 以非 0 退出码返回（密码/路径错误或权限问题）→ 即可判失败；
                            // 仅当盘符可见时才视为成功，避免因退出码本身不为 0 而失败。
                            Thread.Sleep(800);
                            if (!Directory.Exists(root)) { break; }
                            mounted = true;
                            break;
                        }
                    }
                } while (DateTime.UtcNow <= deadline);

                // After success, a process still running gets up to 15 more seconds to exit before
                // the drive is checked again.
                if (mounted)
                {
                    if (!exited) { exited = sess.WaitForExitMs(MountProcessGraceMs); }
                    sess.WaitForExit();             // 确保异步输出已经冲刷
                    sess.DrainLines(buf);
                    // This second check catches a drive that appeared briefly and vanished while
                    // the process finished.
                    if (Directory.Exists(root))
                    {
                        if (!exited)
                        {
                            sink.Log("提示：VeraCrypt 进程尚未退出，但盘符已出现，继续执行。");
                        }
                        // 盘符可见后再做一次写入探针；写不了就卸载并如实报错。
                        if (!ProbeWritable(root, sink))
                        {
                            // The VeraCrypt folder is recovered from the executable path because
                            // this method receives only the exe, and UnmountLetter needs the
                            // folder.
                            string vcDir = null;
                            try { vcDir = Path.GetDirectoryName(exe); } catch { vcDir = null; }
                            if (!string.IsNullOrEmpty(vcDir)) { UnmountLetter(vcDir, letter, sink); }
                            sink.Error("加密卷 " + letter + ": 已经挂上，但系统拒绝写入，已自动卸载。这不是口令错误，数据也没有损坏。常见原因有两类："
                                        + "① VeraCrypt 驱动与当前 Windows 版本不兼容（升级 VeraCrypt 到最新版通常能解决）；"
                                        + "② 杀毒/安全软件拦截了对新加密卷的写入（暂时退出安全软件后重试）。");
                            return false;
                        }
                        return true;
                    }
                    sink.Error("挂载命令执行后 " + letter + ": 盘又消失了，挂载失败。");
                    return false;
                }

                // 到这里：既没出盘符，整个 MountTimeoutSeconds 也已用尽→超时判定。
                if (!exited)
                {
                    // Only a process still running at the deadline is killed; in this branch the
                    // drive letter never appeared.
                    sess.Kill();
                    sess.WaitForExitMs(5000);
                }
                // A killed VeraCrypt is not waited for: a child it started can still hold the pipes.
                if (exited) { sess.WaitForExit(); }
                sess.DrainLines(buf);

                string reason;
                // Three cases: clean exit with no drive, nonzero exit, and still running at the
                // deadline. Exit code 0 after 60 s without V: gives the first message.
                if (exited && exitCode == 0)
                {
                    reason = "VeraCrypt 进程已退出（退出码 0），但 " + MountTimeoutSeconds + " 秒内没有出现 " + letter + ": 盘。";
                }
                else if (exited)
                {
                    reason = "VeraCrypt 返回退出码 " + exitCode + "，未能挂载到 " + letter + ": 盘（请检查口令是否正确、容器是否损坏）。";
                }
                else
                {
                    reason = "等待 " + MountTimeoutSeconds + " 秒仍未出现 " + letter + ": 盘（可能被安全软件拦截）。";
                }

                // Output is redacted before the last four lines are taken, so an echoed password
                // is masked.
                string tail = LastLines(Redact(sess.CombinedTail(1600), password), 4);
                if (tail.Length > 0) { reason = reason + " 详细信息：" + tail; }
                sink.Error("挂载失败：" + reason);
                return false;
            }
            finally
            {
                sess.Dispose();
            }
        }

        /// <summary>
        /// Tries a normal unmount, then a forced one with /f if the first fails to start, times out
        /// or exits nonzero. Exit code 0 counts as success; it then waits up to 20 × 250 ms = 5 s
        /// for the root to vanish and returns true even if it is still there.
        /// </summary>
        private bool UnmountLetter(string vcDir, char letter, IEngineSink sink)
        {
            string exe = Path.Combine(vcDir, VeraCryptExeName);
            string[] argsList = new string[] {
                "/u " + letter + " /q /s",
                "/u " + letter + " /f /q /s"
            };
            for (int i = 0; i < argsList.Length; i++)
            {
                bool forced = i > 0;
                ProcResult r = Proc.Run(exe, argsList[i], SmallProcessTimeoutMs);
                if (r.Started && !r.TimedOut && r.ExitCode == 0)
                {
                    // 给操作系统一点时间把盘符移除。
                    for (int w = 0; w < 20; w++)
                    {
                        bool gone;
                        // An exception while checking counts as gone.
                        try { gone = !Directory.Exists(letter + @":\"); } catch { gone = true; }
                        if (gone) { return true; }
                        Thread.Sleep(250);
                    }
                    sink.Log("提示：卸载命令已成功，但 " + letter + ": 盘仍然存在（可能被其他程序占用）。");
                    return true;
                }

                string reason;
                if (!r.Started) { reason = "无法启动 VeraCrypt.exe（" + r.StartFailure + "）"; }
                else if (r.TimedOut) { reason = "命令超时"; }
                else { reason = "退出码 " + r.ExitCode; }

                // The first failure is only logged so the forced attempt can follow; only a forced
                // failure is reported as an error, with the first two output lines.
                if (!forced)
                {
                    sink.Log("普通卸载未成功（" + reason + "），尝试强制卸载 " + letter + ": 盘 ...");
                }
                else
                {
                    string tail = FirstLines(r.CombinedTail(800), 2);
                    sink.Error("卸载 " + letter + ": 盘失败（" + reason + "）。"
                               + (tail.Length > 0 ? " 详细信息：" + tail : ""));
                }
            }
            return false;
        }

        /// <summary>
        /// A letter whose check throws is treated as in use, so it is not picked on an uncertain
        /// answer; '\0' is returned when all five are taken.
        /// </summary>
        private static char PickFreeDriveLetter()
        {
            char[] letters = new char[] { 'V', 'W', 'X', 'Y', 'Z' };
            for (int i = 0; i < letters.Length; i++)
            {
                bool inUse;
                try { inUse = Directory.Exists(letters[i] + @":\"); }
                catch { inUse = true; }
                if (!inUse) { return letters[i]; }
            }
            return '\0';
        }

        // ---------- 复制 / 校验 ----------
        private bool CopySources(List<CopyJob> jobs, IEngineSink sink, int progressStart, int progressEnd)
        {
            // Copies jobs in plan order and stops at the first failure, leaving earlier copies in
            // the container. done adds up planned source sizes, so progress follows the plan
            // rather than the bytes actually written.
            long total = 0;
            for (int k = 0; k < jobs.Count; k++) { total += jobs[k].SourceBytes; }
            long done = 0;

            for (int i = 0; i < jobs.Count; i++)
            {
                CopyJob job = jobs[i];
                // Example: two 5 GiB jobs, second starting: 5 of 10 GiB is 50%, mapped to 22 +
                // 60*50/100 = 52.
                sink.Progress("复制", PhasePercent(progressStart, progressEnd, PercentOf(done, total)),
                              "正在复制（" + (i + 1) + "/" + jobs.Count + "）：" + job.SourcePath);

                if (job.IsFile)
                {
                    // CopySingleFile reports its own errors; robocopy jobs return theirs in err,
                    // which is reported here.
                    if (!CopySingleFile(job, sink)) { return false; }
                }
                else
                {
                    string err;
                    bool ok = RunRobocopyCopy(job, done, total, sink, out err, progressStart, progressEnd);
                    if (!ok)
                    {
                        if (!string.IsNullOrEmpty(err)) { sink.Error(err); }
                        return false;
                    }
                }
                done += job.SourceBytes;
            }
            sink.Progress("复制", progressEnd, "复制完成，共 " + Format.Size(total) + "。");
            return true;
        }

        private bool CopySingleFile(CopyJob job, IEngineSink sink)
        {
            // Copies one file with overwrite disabled, then compares the target length with the
            // size measured when the plan was built; a source whose size changed since then fails
            // here.
            try
            {
                string parent = Path.GetDirectoryName(job.TargetPath);
                if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                {
                    Directory.CreateDirectory(parent);
                }
                // Checked again just before copying even after PreflightTargets; File.Copy with
                // false would also refuse an existing target.
                if (File.Exists(job.TargetPath))
                {
                    sink.Error("目标位置已存在同名文件，已停止（不会覆盖）：" + job.TargetPath);
                    return false;
                }
                File.Copy(job.SourcePath, job.TargetPath, false);
                long copied = Scanner.SafeFileLength(job.TargetPath);
                if (copied != job.SourceBytes)
                {
                    sink.Error("文件复制后大小不一致：" + job.SourcePath
                               + "（源 " + job.SourceBytes + " 字节，目标 " + copied + " 字节）。");
                    return false;
                }
                sink.Log("已复制文件：" + job.SourcePath);
                return true;
            }
            catch (Exception ex)
            {
                sink.Error("复制文件失败：" + job.SourcePath + "（" + ex.Message + "）。");
                return false;
            }
        }

        /// <summary>
        /// Copies one folder tree with robocopy, polling every 800 ms; progress comes from counting
        /// what is already in the target tree, and success is judged by the exit code alone.
        /// </summary>
        private bool RunRobocopyCopy(CopyJob job, long doneBefore, long totalBytes, IEngineSink sink,
                                      out string error, int progressStart, int progressEnd)
        {
            error = null;
            string robocopy = FindRobocopy();
            // CreateDirectory succeeds when the folder already exists, so an empty target folder
            // accepted by PreflightTargets is reused.
            try { Directory.CreateDirectory(job.TargetPath); }
            catch (Exception ex)
            {
                error = "无法创建目标目录：" + job.TargetPath + "（" + ex.Message + "）。";
                return false;
            }

            // 关键开关：/E 含空子目录；/XJ 跳过交接点（junction）；/COPY:DAT 复制数据/属性/时间；
            // /DCOPY:DAT 复制目录属性；/R:1 /W:1 让锁定文件快速失败而不是无限重试；
            // /NFL /NDL /NP 关掉逐文件输出与进度百分比（不解析 robocopy 输出，只靠退出码）；
            // /MT:8 多线程加速。退出码 0–7 都表示成功，8+ 才是失败。
            string args = QuoteArg(job.SourcePath) + " " + QuoteArg(job.TargetPath)
                        + " /E /XJ /COPY:DAT /DCOPY:DAT /R:1 /W:1 /NFL /NDL /NP /MT:8";

            ProcSession sess;
            try { sess = new ProcSession(robocopy, args); }
            catch (Exception ex) { error = "无法启动 robocopy.exe：" + ex.Message; return false; }

            DateTime deadline = DateTime.UtcNow.AddMilliseconds(LongRunningTimeoutMs);
            DateTime lastPoll = DateTime.MinValue;
            DateTime lastEcho = DateTime.MinValue;
            int suppressed = 0;
            List<string> buf = new List<string>();
            try
            {
                bool exited;
                while (true)
                {
                    exited = sess.WaitForExitMs(800);
                    sess.DrainLines(buf);
                    EchoLines(buf, sink, "复制输出：", ref lastEcho, ref suppressed);
                    if (exited) { break; }
                    if (DateTime.UtcNow > deadline)
                    {
                        sess.Kill();
                        sess.WaitForExitMs(5000);
                        error = "复制超时（超过 " + (LongRunningTimeoutMs / 3600000) + " 小时），已终止。";
                        return false;
                    }
                    TimeSpan sinceLast = DateTime.UtcNow - lastPoll;
                    // The target tree is counted at most every 1.5 s because counting walks all
                    // copied files.
                    if (sinceLast.TotalMilliseconds >= 1500)
                    {
                        lastPoll = DateTime.UtcNow;
                        long filesBytes;
                        int filesCount;
                        Scanner.CountTree(job.TargetPath, out filesBytes, out filesCount);
                        // Capped at the planned size so a source that grew does not push progress
                        // past this job's share.
                        if (filesBytes > job.SourceBytes) { filesBytes = job.SourceBytes; }
                        sink.Progress("复制",
                                      PhasePercent(progressStart, progressEnd, PercentOf(doneBefore + filesBytes, totalBytes)),
                                      "已复制 " + Format.Size(doneBefore + filesBytes) + " / " + Format.Size(totalBytes));
                    }
                }
                sess.WaitForExit();
                sess.DrainLines(buf);
                EchoLines(buf, sink, "复制输出：", ref lastEcho, ref suppressed);

                int exit = sess.ExitCode;
                // Exit codes 0–7 are success; 8 and above fail, and the last eight output lines go
                // into the error.
                if (exit >= 8)
                {
                    string tail = LastLines(sess.CombinedTail(4000), 8);
                    error = "复制失败（robocopy 退出码 " + exit + "）。"
                            + (tail.Length > 0 ? " 输出：" + tail : " 请检查目标磁盘空间与文件权限。");
                    return false;
                }
                sink.Log("已复制：" + job.SourcePath + " -> " + job.TargetPath
                         + "（robocopy 退出码 " + exit + "）");
                return true;
            }
            finally
            {
                sess.Dispose();
            }
        }

        // 复制完成后比对：对每个源，文件总数与总字节必须和目标完全一致。
        // 只要有一项不匹配就返回 false，调用方随后必然停止、保留容器、且绝不走删除分支。
        private bool VerifyCopiedData(List<CopyJob> jobs, IEngineSink sink, int progressStart, int progressEnd)
        {
            if (jobs == null || jobs.Count == 0)
            {
                sink.Error("校验失败：没有可校验的项目。");
                return false;
            }

            // Per-item arrays keep both sides so each source can be logged next to its copy once
            // the totals are known.
            int n = jobs.Count;
            long[] srcBytes = new long[n];
            int[] srcFiles = new int[n];
            long[] dstBytes = new long[n];
            int[] dstFiles = new int[n];
            long totalSrc = 0;
            long totalDst = 0;
            int srcFileSum = 0;
            int dstFileSum = 0;

            for (int i = 0; i < n; i++)
            {
                CopyJob job = jobs[i];
                // Both sides are measured fresh; e.g. 120 source files against 119 target files
                // with equal bytes fails on the file count.
                Scanner.CountPath(job.SourcePath, out srcBytes[i], out srcFiles[i]);
                // A single-file target counts as one file only if it exists; a missing file gives
                // 0 files and whatever length SafeFileLength reports.
                if (job.IsFile)
                {
                    dstBytes[i] = Scanner.SafeFileLength(job.TargetPath);
                    dstFiles[i] = File.Exists(job.TargetPath) ? 1 : 0;
                }
                else
                {
                    Scanner.CountTree(job.TargetPath, out dstBytes[i], out dstFiles[i]);
                }
                totalSrc += srcBytes[i];
                totalDst += dstBytes[i];
                srcFileSum += srcFiles[i];
                dstFileSum += dstFiles[i];
                // Example: item 3 of 4 in Migrate gives 75%, mapped to 82 + 6*75/100 = 86.
                sink.Progress("校验", PhasePercent(progressStart, progressEnd, ((i + 1) * 100) / n),
                              "正在比对：" + job.SourcePath);
            }

            // Pass or fail uses only the summed totals; the per-item results below are logged for
            // diagnosis.
            bool overallOk = (totalSrc == totalDst) && (srcFileSum == dstFileSum);
            for (int i = 0; i < n; i++)
            {
                bool itemOk = (srcBytes[i] == dstBytes[i]) && (srcFiles[i] == dstFiles[i]);
                sink.Log("校验项 " + (i + 1) + "/" + n + "：" + jobs[i].SourcePath
                         + "；源 " + Format.Size(srcBytes[i]) + " / " + srcFiles[i] + " 个文件"
                         + "，目标 " + Format.Size(dstBytes[i]) + " / " + dstFiles[i] + " 个文件"
                         + "；" + (itemOk ? "一致。" : "不一致！"));
            }
            // Only one mismatch kind is reported, bytes before file count.
            if (totalSrc != totalDst)
            {
                sink.Error("校验失败：总字节数不一致。源共 " + Format.Size(totalSrc)
                           + "，目标共 " + Format.Size(totalDst) + "（相差 "
                           + Format.Size(Math.Abs(totalSrc - totalDst)) + "）。");
            }
            else if (srcFileSum != dstFileSum)
            {
                sink.Error("校验失败：文件总数不一致。源 " + srcFileSum + " 个，目标 " + dstFileSum + " 个。");
            }
            else
            {
                sink.Log("校验通过：总字节 " + Format.Size(totalSrc) + "，文件 " + srcFileSum + " 个，完全一致。");
            }
            sink.Progress("校验", progressEnd, overallOk ? "校验通过。" : "校验未通过。");
            return overallOk;
        }

        // ---------- 严格校验：逐文件 SHA-256 ----------
        // 只读哈希：不改任何文件、不联网。这是迁移流程里比「总字节」更强的一道门 —— 只有全部通过
        // 程序随后才敢把源删掉。大小相同、内容不同的损坏只有这一步能抓出来。
        private bool VerifyContentHashes(List<CopyJob> jobs, IEngineSink sink, int progressStart, int progressEnd)
        {
            // Both callers run VerifyCopiedData first, which already reports an empty list, so
            // this returns false without a message.
            if (jobs == null || jobs.Count == 0) { return false; }

            long totalBytes = 0;
            long totalFiles = 0;
            for (int k = 0; k < jobs.Count; k++)
            {
                // Totals come from the plan, so the x/y shown in progress uses the counts measured
                // when the plan was built.
                totalFiles += jobs[k].SourceFiles;
                totalBytes += jobs[k].SourceBytes;
            }
            long doneFiles = 0;
            long doneBytes = 0;

            for (int i = 0; i < jobs.Count; i++)
            {
                CopyJob job = jobs[i];
                // A single-file job compares the file with its target directly and counts as one
                // file.
                if (job.IsFile)
                {
                    string err;
                    if (!CompareFileHash(job.SourcePath, job.TargetPath, out err))
                    {
                        sink.Error(err);
                        return false;
                    }
                    doneFiles++;
                    doneBytes += job.SourceBytes;
                    continue;
                }

                List<string> readErrors = new List<string>();
                // The source tree is listed again here; each listed file's relative path is joined
                // to the job target to find its copy.
                List<Scanner.TreeFile> liveList = Scanner.EnumerateFilesTree(job.SourcePath, readErrors);
                if (readErrors.Count > 0)
                {
                    sink.Error("严格校验失败：无法读取源目录 " + job.SourcePath + "（" + readErrors[0] + "）。");
                    return false;
                }
                // Only the count is compared; any change in the number of files stops the run
                // before deletion.
                if (liveList.Count != job.SourceFiles)
                {
                    // 校验期间文件数变了 = 正在被改动：不能让「校验」落到一半的源被删掉。
                    sink.Error("严格校验失败：源文件数量变了（现在 " + liveList.Count + " 个，复制时 "
                               + job.SourceFiles + " 个），可能有程序正在改动这个文件夹。已停止迁移，源数据未删除。");
                    return false;
                }

                for (int j = 0; j < liveList.Count; j++)
                {
                    Scanner.TreeFile item = liveList[j];
                    string targetFile = Path.Combine(job.TargetPath, item.RelativePath);
                    string err;
                    if (!CompareFileHash(item.DisplayPath, targetFile, out err))
                    {
                        sink.Error(err);
                        return false;
                    }
                    doneFiles++;
                    doneBytes += item.Size;
                    // Progress is reported every 64 files and on the last one, so 640 files give
                    // 10 reports.
                    if (doneFiles % 64 == 0 || doneFiles == totalFiles)
                    {
                        sink.Progress("严格校验",
                                      PhasePercent(progressStart, progressEnd, PercentOf(doneBytes, totalBytes)),
                                      "逐文件校验 " + doneFiles + "/" + totalFiles + " 个（" + Format.Size(doneBytes) + "/" + Format.Size(totalBytes) + "）");
                    }
                }
            }

            sink.Log("逐文件 SHA-256 校验通过：共 " + totalFiles + " 个文件，总字节 "
                     + Format.Size(totalBytes) + "，内容完全一致。");
            sink.Progress("严格校验", progressEnd, "逐文件内容校验通过。");
            return true;
        }

        // 源 vs 容器里对应文件：SHA-256 不一致或任一边读不了，都算失败（调用方停止，绝不删除）。
        private static bool CompareFileHash(string sourcePath, string targetPath, out string error)
        {
            // Hashes the source first, then the target, stopping at the first side that cannot be
            // read; hashes are compared as lowercase hex strings.
            error = null;
            string sourceHash;
            string sourceError;
            if (!TryGetFileSha256(sourcePath, out sourceHash, out sourceError))
            {
                error = "严格校验失败：读不了源文件 " + sourcePath + "（" + sourceError
                        + "）。可能正被程序独占，已停止迁移，源数据未删除。";
                return false;
            }

            string targetHash;
            string targetError;
            if (!TryGetFileSha256(targetPath, out targetHash, out targetError))
            {
                error = "严格校验失败：读不了容器里的文件 " + targetPath + "（" + targetError
                        + "）。请检查容器是否正常。";
                return false;
            }

            if (sourceHash != targetHash)
            {
                error = "严格校验失败：内容不一致！源 " + sourcePath + "，容器里 " + targetPath
                        + "（SHA-256 " + sourceHash + " / " + targetHash + "）。已停止迁移，源数据未删除。";
                return false;
            }
            return true;
        }

        // 顺序读一遍（1 MB 缓冲），用 SHA256.TransformBlock/TransformFinalBlock 攒出哈希。
        // 只读模式打开、FileShare.ReadWrite：不挡别人，也不对被校验的文件做任何写入。
        internal static bool TryGetFileSha256(string path, out string hash, out string error)
        {
            // Yields a 64-character lowercase hex string; any open or read exception becomes false
            // with only its message, so callers never see an exception.
            hash = null;
            error = null;
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] buffer = new byte[1 << 20];
                    int got;
                    while ((got = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Each chunk is fed in as it is read; the output buffer argument is not
                        // used afterwards.
                        sha.TransformBlock(buffer, 0, got, buffer, 0);
                    }
                    // An empty final block completes the hash after the loop; Hash is read only
                    // after this call.
                    sha.TransformFinalBlock(buffer, 0, 0);
                    byte[] digest = sha.Hash;
                    StringBuilder sb = new StringBuilder(digest.Length * 2);
                    for (int d = 0; d < digest.Length; d++) { sb.Append(digest[d].ToString("x2")); }
                    hash = sb.ToString();
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // ---------- 删除源 ----------
        private bool DeleteSourceData(string sourcePath, IEngineSink sink)
        {
            // Deletes one source after verification: a file directly, a folder by mirroring an
            // empty temporary folder over it with robocopy and then removing the emptied folder.
            // Returns true when the source is gone, already absent, or left as an empty folder;
            // false is only logged.
            string full;
            try { full = Path.GetFullPath(sourcePath); }
            catch (Exception ex)
            {
                sink.Log("警告：源路径无法解析，跳过删除：" + sourcePath + "（" + ex.Message + "）");
                return false;
            }

            // 绝不删除磁盘根。
            if (IsDriveRoot(full))
            {
                sink.Log("警告：源是磁盘根目录，出于安全考虑不会自动删除：" + full);
                return false;
            }

            // Attributes are reset first so a read-only flag does not block File.Delete.
            if (File.Exists(full))
            {
                try
                {
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Delete(full);
                    sink.Log("已删除源文件：" + full);
                    return true;
                }
                catch (Exception ex)
                {
                    sink.Log("警告：删除源文件失败：" + full + "（" + ex.Message + "）");
                    return false;
                }
            }

            // A source already missing counts as done rather than as a failure.
            if (!Directory.Exists(full))
            {
                sink.Log("源已不存在，无需删除：" + full);
                return true;
            }

            // robocopy 的 /MIR 语义是「让目标镜像源」：用一个空的临时目录作源、原目录作目标，
            // 就能把原目录内容清空。
            string empty = Path.Combine(Path.GetTempPath(), "vk-empty-" + Guid.NewGuid().ToString("N"));
            string robocopy = FindRobocopy();
            bool cleared = false;
            try
            {
                // The temporary folder is created inside the try so its removal in finally runs
                // even when robocopy fails.
                Directory.CreateDirectory(empty);

                // 用空目录(empty)作源镜像进原目录(full)；/MIR 在有深路径/MAX_PATH 时也能清空。
                string args = QuoteArg(empty) + " " + QuoteArg(full) + " /MIR /XJ /R:1 /W:1 /NFL /NDL /NP /MT:8";
                // Uses the same 12-hour limit as copying; exit codes of 8 and above mean files
                // were left behind.
                ProcResult r = Proc.Run(robocopy, args, LongRunningTimeoutMs);
                if (!r.Started)
                {
                    sink.Log("警告：无法启动 robocopy.exe 删除源目录（" + r.StartFailure + "）。");
                }
                else if (r.TimedOut)
                {
                    sink.Log("警告：删除源目录超时，可能有文件被占用：" + full);
                }
                else if (r.ExitCode >= 8)
                {
                    sink.Log("警告：删除源目录未完全成功（robocopy 退出码 " + r.ExitCode + "），可能有文件被占用：" + full);
                }
                else
                {
                    cleared = true;
                }
            }
            catch (Exception ex)
            {
                sink.Log("警告：删除源目录出错：" + full + "（" + ex.Message + "）");
            }
            finally
            {
                // 清理临时空目录，不让它长期残留。
                try { Directory.Delete(empty, true); } catch { }
            }

            // Only a successful mirror goes on to remove the folder itself.
            if (!cleared) { return false; }

            // 尝试删除源根目录本身。当源位于同步目录等位置时，删除可能短暂报
            // "access denied / The directory is not empty"。内容已确认为空时只记日志，不算失败。
            try { Directory.Delete(full, false); }
            catch (Exception deleteEx)
            {
                // 常规删除失败：尝试长路径形式再删一次。
                string extPath = Scanner.ToExtendedPath(full);
                // Retries through the extended-length form from Scanner; its error is ignored
                // because the checks below decide the result.
                try { Directory.Delete(extPath, false); } catch { }

                // A non-empty leftover folder is a failure; an empty one that could not be removed
                // is accepted with a note.
                if (Directory.Exists(full) && !Scanner.IsDirectoryEmpty(full))
                {
                    sink.Log("警告：源目录仍有残留无法删除：" + full + "（" + deleteEx.Message + "）");
                    return false;
                }
                if (Directory.Exists(full))
                {
                    sink.Log("提示：源目录内容已清空，但目录本身未能删除：" + full);
                }
            }

            // 最终再以磁盘为准确认一次，再报「已删除」。
            if (Directory.Exists(full) && !Scanner.IsDirectoryEmpty(full))
            {
                sink.Log("警告：源目录仍有残留无法删除：" + full);
                return false;
            }
            // Reached when the folder is gone or empty, so an empty leftover folder still counts
            // as deleted.
            sink.Log("已删除源目录：" + full);
            return true;
        }

        // ---------- 复制计划 ----------
        private bool BuildCopyPlan(ContainerSpec spec, string destFolder, out List<CopyJob> jobs, out string error)
        {
            // Turns each configured source into a CopyJob with an absolute source path, a target
            // relative to the container root, and the size and file count measured now. Null or
            // blank entries are skipped, a missing source or invalid path fails the whole plan,
            // and two sources landing on one target are rejected.
            jobs = new List<CopyJob>();
            error = null;

            if (spec.Sources == null || spec.Sources.Count == 0)
            {
                error = "没有配置要迁移的源目录。";
                return false;
            }

            // Keys ignore case because targets share Windows folders; D:\Work\Docs and E:\docs
            // both map to Docs and clash.
            Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < spec.Sources.Count; i++)
            {
                string raw = spec.Sources[i];
                if (raw == null) { continue; }
                string trimmed = raw.Trim();
                if (trimmed.Length == 0) { continue; }

                string full;
                try { full = Path.GetFullPath(trimmed); }
                catch (Exception ex) { error = "源路径无效：" + raw + "（" + ex.Message + "）。"; return false; }

                bool isFile;
                // Drive roots skip the attribute lookup and are always treated as folders.
                if (IsDriveRoot(full))
                {
                    // 磁盘根：放进容器里的一个同名文件夹。
                    isFile = false;
                }
                else
                {
                    FileAttributes attrs;
                    if (!Scanner.TryGetAttributes(full, out attrs))
                    {
                        error = "源不存在或无法访问：" + full;
                        return false;
                    }
                    // Anything without the Directory attribute is copied as a single file.
                    isFile = (attrs & FileAttributes.Directory) == 0;
                }

                CopyJob job = new CopyJob();
                job.IsFile = isFile;
                job.SourcePath = full;

                // Example: source C:\Data\Photos with destination folder Backup gives target
                // Backup\Photos.
                string safeName = isFile ? Path.GetFileName(full) : SourceFolderName(full);
                safeName = SanitizeName(safeName);

                string targetRelative;
                if (string.IsNullOrEmpty(destFolder)) { targetRelative = safeName; }
                else { targetRelative = destFolder + @"\" + safeName; }
                job.TargetRelative = targetRelative;

                long bytes;
                int files;
                Scanner.CountPath(full, out bytes, out files);
                job.SourceBytes = bytes;
                job.SourceFiles = files;

                // 重名源会映射到同一个目标位置；这里直接拒绝（不覆盖）。
                string prev;
                if (seen.TryGetValue(targetRelative, out prev))
                {
                    error = "多个源会被复制到同一目标位置，请调整目标文件夹或源：" + targetRelative;
                    return false;
                }
                seen[targetRelative] = full;

                jobs.Add(job);
            }

            if (jobs.Count == 0)
            {
                error = "没有可迁移的源目录。";
                return false;
            }
            return true;
        }

        // 把相对目标路径接到真实挂载根上，得到可直接复制的绝对目标路径。
        private void ApplyMountRoot(List<CopyJob> jobs, string mountRoot)
        {
            // Rewrites TargetPath on every job in place, so calling it again with another letter
            // replaces the earlier result.
            for (int i = 0; i < jobs.Count; i++)
            {
                jobs[i].TargetPath = Path.Combine(mountRoot, jobs[i].TargetRelative);
            }
        }

        /// <summary>
        /// An existing but empty folder is allowed and reused; any existing file at a single-file
        /// target stops the run.
        /// </summary>
        private bool PreflightTargets(List<CopyJob> jobs, out string error)
        {
            error = null;
            for (int i = 0; i < jobs.Count; i++)
            {
                CopyJob job = jobs[i];
                if (job.IsFile)
                {
                    if (File.Exists(job.TargetPath))
                    {
                        error = "目标位置已存在同名文件，已停止（不会覆盖）：" + job.TargetPath;
                        return false;
                    }
                }
                else if (Directory.Exists(job.TargetPath) && !Scanner.IsDirectoryEmpty(job.TargetPath))
                {
                    error = "目标目录已存在且非空，已停止（不会覆盖）：" + job.TargetPath;
                    return false;
                }
            }
            return true;
        }

        // 是否为盘符根（如 "C:\"、"C:"，去掉末尾分隔符后恰好是盘符加冒号）。
        private static bool IsDriveRoot(string fullPath)
        {
            // Only plain drive-letter roots match; a UNC path or C:\x returns false.
            if (string.IsNullOrEmpty(fullPath)) { return false; }
            string p = fullPath.TrimEnd('\\', '/');
            // Example: C:\ trims to C:, length 2 with a colon at index 1, so true.
            return p.Length == 2 && p[1] == ':';
        }

        private static string SourceFolderName(string fullPath)
        {
            // Trailing separators are removed first so D:\Photos\ yields Photos. A drive root such
            // as D:\ has no file name and becomes Drive_D; any other nameless path becomes
            // VaultData.
            string p = fullPath.TrimEnd('\\', '/');
            string name = null;
            try { name = Path.GetFileName(p); }
            catch { name = null; }
            if (string.IsNullOrEmpty(name))
            {
                if (p.Length >= 2 && p[1] == ':')
                {
                    name = "Drive_" + Char.ToUpperInvariant(p[0]);
                }
                else
                {
                    name = "VaultData";
                }
            }
            return name;
        }

        private static string SanitizeName(string name)
        {
            // Replaces separators, colons and characters invalid in file names with an underscore,
            // then trims spaces and trailing dots; a:b. becomes a_b, and a name reduced to nothing
            // becomes VaultData.
            if (string.IsNullOrEmpty(name)) { return "VaultData"; }
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '\\' || c == '/' || c == ':' || Array.IndexOf(invalid, c) >= 0)
                {
                    sb.Append('_');
                }
                else
                {
                    sb.Append(c);
                }
            }
            string result = sb.ToString().Trim().TrimEnd('.');
            if (result.Length == 0) { return "VaultData"; }
            return result;
        }

        // 只接受「容器内部的相对文件夹」：不允许带任何盘符/冒号、不能是绝对路径、
        // 不允许包含 . 或 ..（防止跳出容器）。
        private static bool TryNormalizeDestFolder(string destFolder, out string normalized, out string error)
        {
            // Null, blank or separator-only input means the container root and returns true with
            // an empty result.
            normalized = "";
            error = null;
            if (destFolder == null) { return true; }
            string d = destFolder.Trim();
            if (d.Length == 0) { return true; }
            // 统一成反斜杠，去掉首尾多余的分隔符。
            d = d.Replace('/', '\\').Trim('\\');
            if (d.Length == 0) { return true; }

            // Example: ' /Backup//Photos/ ' becomes Backup\Photos; empty segments from doubled
            // separators are dropped, while a '.' or '..' segment or any colon rejects the whole
            // value.
            string[] parts = d.Split('\\');
            char[] invalid = Path.GetInvalidFileNameChars();
            List<string> kept = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                // Segments are trimmed, so ' a ' is stored as 'a'.
                string part = parts[i].Trim();
                if (part.Length == 0) { continue; }
                if (part == "." || part == "..")
                {
                    error = "目标文件夹名不能包含 \".\" 或 \"..\"。";
                    return false;
                }
                for (int c = 0; c < part.Length; c++)
                {
                    char ch = part[c];
                    if (ch == ':' || Array.IndexOf(invalid, ch) >= 0)
                    {
                        error = "目标文件夹名包含非法字符：" + part;
                        return false;
                    }
                }
                kept.Add(part);
            }
            normalized = string.Join(@"\", kept.ToArray());
            return true;
        }

        // ---------- 工具 ----------
        internal static string FindRobocopy()
        {
            // Looks in the system folder first, then in %SystemRoot%\System32, and finally returns
            // the bare file name, leaving the lookup to the process launcher.
            try
            {
                string sysDir = Environment.SystemDirectory;
                if (!string.IsNullOrEmpty(sysDir))
                {
                    string candidate = Path.Combine(sysDir, "robocopy.exe");
                    if (File.Exists(candidate)) { return candidate; }
                }
            }
            catch { /* 使用下面的兜底 */ }
            try
            {
                string root = Environment.GetEnvironmentVariable("SystemRoot");
                if (!string.IsNullOrEmpty(root))
                {
                    string candidate = Path.Combine(Path.Combine(root, "System32"), "robocopy.exe");
                    if (File.Exists(candidate)) { return candidate; }
                }
            }
            catch { /* 忽略 */ }
            return "robocopy.exe";
        }

        // 计算 part/total 的百分比，避免除零。
        private static int PercentOf(long part, long total)
        {
            // A total of zero or less counts as complete and the result truncates toward zero; 1
            // of 3 gives 33 and 2 of 3 gives 66.
            if (total <= 0) { return 100; }
            if (part <= 0) { return 0; }
            if (part >= total) { return 100; }
            double v = (part * 100.0) / total;
            int pct = (int)v;
            if (pct < 0) { pct = 0; }
            if (pct > 100) { pct = 100; }
            return pct;
        }

        // 把一个阶段内部的百分比线性映射到该阶段在总体进度条上的区间。
        private static int PhasePercent(int phaseStart, int phaseEnd, int percentInPhase)
        {
            // Integer math truncates: 33% of the 4-point mount band 18–22 gives 18 + 4*33/100 =
            // 19.
            if (percentInPhase < 0) { percentInPhase = 0; }
            if (percentInPhase > 100) { percentInPhase = 100; }
            int mapped = phaseStart + ((phaseEnd - phaseStart) * percentInPhase) / 100;
            if (mapped < phaseStart) { mapped = phaseStart; }
            if (mapped > phaseEnd) { mapped = phaseEnd; }
            return mapped;
        }

        // 把读到的输出行整理后提交到日志，并按时间节流（robocopy 输出极多时避免卡 UI）。
        private static void EchoLines(List<string> lines, IEngineSink sink, string prefix,
                                       ref DateTime lastEcho, ref int suppressed)
        {
            // Logs at most one line per 250 ms across calls, using lastEcho and suppressed owned
            // by the caller; skipped lines are counted and summarized before the next logged line.
            // The list is cleared afterwards so the caller can reuse it for the next drain.
            for (int i = 0; i < lines.Count; i++)
            {
                string raw = lines[i];
                if (raw == null) { continue; }
                string trimmed = raw.Trim();
                if (trimmed.Length == 0) { continue; }
                // Long lines are cut to 400 characters plus '...'.
                if (trimmed.Length > 400) { trimmed = trimmed.Substring(0, 400) + "..."; }

                double elapsed = (DateTime.UtcNow - lastEcho).TotalMilliseconds;
                if (elapsed >= 250)
                {
                    if (suppressed > 0)
                    {
                        sink.Log("（已省略 " + suppressed + " 行输出）");
                        suppressed = 0;
                    }
                    sink.Log(prefix + trimmed);
                    lastEcho = DateTime.UtcNow;
                }
                else
                {
                    suppressed++;
                }
            }
            lines.Clear();
        }

        // 输出脱敏：把口令替换掉，避免口令出现在日志或异常里。
        internal static string Redact(string text, string secret)
        {
            // Replaces every exact occurrence of the secret; null text becomes an empty string and
            // an empty secret leaves the text unchanged.
            if (text == null) { return ""; }
            if (!string.IsNullOrEmpty(secret))
            {
                text = text.Replace(secret, "******");
            }
            return text;
        }

        // 取最后 N 行、合并成一行（用于把错误详情放进一行日志/异常里）。
        internal static string LastLines(string text, int maxLines)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            // 先把 \r\n / \r 都规整成 \n，再按 \n 切分，避免只含 \r 的刷新串
            // 让整个输出挤进同一个元素里，取「最后 N 行」时才不会把最关键的那一行误取掉。
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            List<string> keep = new List<string>();
            // Walks backwards skipping blank lines; text a, b, blank, c with maxLines 2 gives 'b /
            // c'.
            for (int i = lines.Length - 1; i >= 0 && keep.Count < maxLines; i--)
            {
                string t = lines[i].Trim();
                if (t.Length == 0) { continue; }
                // Each kept line is capped at 300 characters.
                if (t.Length > 300) { t = t.Substring(0, 300) + "..."; }
                keep.Insert(0, t);
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < keep.Count; i++)
            {
                if (sb.Length > 0) { sb.Append(" / "); }
                sb.Append(keep[i]);
            }
            return sb.ToString();
        }

        // 取前 N 行、合并成一行（用于「卸载失败」时带上命令输出开头的详细信息）。
        internal static string FirstLines(string text, int maxLines)
        {
            // Mirrors LastLines from the front: the first maxLines non-blank lines, each capped at
            // 300 characters and joined with ' / '.
            if (string.IsNullOrEmpty(text)) { return ""; }
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            StringBuilder sb = new StringBuilder();
            for (int i = 0, emitted = 0; i < lines.Length && emitted < maxLines; i++)
            {
                string t = lines[i].Trim();
                if (t.Length == 0) { continue; }
                if (t.Length > 300) { t = t.Substring(0, 300) + "..."; }
                if (sb.Length > 0) { sb.Append(" / "); }
                sb.Append(t);
                emitted++;
            }
            return sb.ToString();
        }

        // 自动对含空格/引号的实参加引号（标准 Windows 命令行转义）。
        internal static string QuoteArg(string value)
        {
            // Values without a space, tab or double quote pass unchanged, so C:\Vault\a.hc is not
            // quoted.
            return QuoteArg(value, false);
        }

        // 强制对实参加引号（即使它本来就简单）。主要给密码用，确保密码里的
        // 空格 / 引号 / 反斜杠在任何进程边界处都被正确解析。
        internal static string QuoteArgForce(string value)
        {
            return QuoteArg(value, true);
        }

        /// <summary>
        /// Follows the usual Windows argument rules: backslashes are literal unless they come right
        /// before a double quote or the closing quote.
        /// </summary>
        private static string QuoteArg(string value, bool force)
        {
            if (value == null) { value = ""; }
            bool need = force;
            if (!need)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    if (c == ' ' || c == '\t' || c == '"') { need = true; break; }
                }
            }
            if (!need) { return value; }
            // An empty value must still appear as an argument, so it becomes a pair of quotes.
            if (value.Length == 0) { return "\"\""; }

            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            int backslashes = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\')
                {
                    sb.Append(c);
                    backslashes++;
                }
                else if (c == '"')
                {
                    // Backslashes before a quote were already written once; adding backslashes+1
                    // more doubles them and escapes the quote, so a\"b becomes "a\\\"b".
                    for (int j = 0; j < backslashes + 1; j++) { sb.Append('\\'); }
                    sb.Append('"');
                    backslashes = 0;
                }
                else
                {
                    sb.Append(c);
                    backslashes = 0;
                }
            }
            // 值末尾的反斜杠需要翻倍，保证能和结尾的引号正确配对。
            for (int j = 0; j < backslashes; j++) { sb.Append('\\'); }
            // Example: forced quoting of C:\dir\ yields "C:\dir\\" so the final quote is not
            // escaped.
            sb.Append('"');
            return sb.ToString();
        }
    }
}
