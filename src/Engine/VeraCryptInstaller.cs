/*
 * Deals with the VeraCrypt software itself: finding a bundled installer, telling whether it is
 * installed, installing it silently, and describing the result. FindMsi searches a few folders
 * near the program, and PickNewest with ReadVersion picks the highest version among the matches.
 * Install detection and the installed directory both come from the engine through
 * AppServices.Engine, so the two always agree. Install runs msiexec synchronously with a timeout
 * and returns its exit code, or -1 or -2 for its own failures. DescribeExitCode turns that code
 * into a message, and WaitUntilInstalled polls the engine until it sees the installation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace VaultKeeper.Engine
{
    // =========================================================
    // VeraCrypt 自身的安装 / 检测
    //   这里只管「VeraCrypt 软件本身」：有没有装、找不找得到安装包、怎么装。
    // =========================================================
    public static class VeraCryptInstaller
    {
        // 安装超时：15 分钟（很慢的机器也够用）。
        private const int InstallTimeoutMs = 15 * 60 * 1000;

        // 是否 64 位系统。
        public static bool Is64BitOs
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        // 安装日志文件路径（静默安装时要写日志，出问题才查得到）。
        public static string LogFilePath
        {
            // Kept in the temp folder; Install passes it to msiexec as a verbose log.
            get { return Path.Combine(Path.GetTempPath(), "VaultKeeper-vcinstall.log"); }
        }

        // -------------------------------------------------------
        // 在几个候选位置找安装包，返回路径；找不到返回 null。
        //   候选位置：
        //     1. 程序所在目录
        //     2. 程序旁边的 veracrypt 子目录
        //     3. 程序的上级目录
        //   若有多个版本，返回最新那个。
        // -------------------------------------------------------
        public static string FindMsi()
        {
            List<string> dirs = new List<string>();
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    // BaseDirectory ends with a backslash, and without trimming it
                    // GetDirectoryName would return the same folder instead of its parent.
                    baseDir = baseDir.TrimEnd('\\');
                    dirs.Add(baseDir);
                    dirs.Add(Path.Combine(baseDir, "veracrypt"));
                    string parent = Path.GetDirectoryName(baseDir);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        dirs.Add(parent);
                    }
                }
            }
            catch { }

            // 优先找 x64，其次任意 VeraCrypt*.msi。
            string[] patterns = new string[] { "VeraCrypt_Setup_x64*.msi", "VeraCrypt*.msi" };
            // The first pattern that matches anything wins, so an x64 package is chosen even if a
            // newer non-x64 package sits next to it. The second pattern also matches x64 files.
            for (int p = 0; p < patterns.Length; p++)
            {
                List<string> found = new List<string>();
                for (int d = 0; d < dirs.Count; d++)
                {
                    try
                    {
                        // Missing folders are skipped and listing errors are ignored, so one bad
                        // candidate does not stop the search.
                        if (!Directory.Exists(dirs[d])) continue;
                        string[] files = Directory.GetFiles(dirs[d], patterns[p], SearchOption.TopDirectoryOnly);
                        found.AddRange(files);
                    }
                    catch { }
                }
                string best = PickNewest(found);
                if (best != null)
                {
                    return best;
                }
            }
            return null;
        }

        // 多个文件时挑「版本最新」的；都取不到版本时用第一个。
        private static string PickNewest(List<string> files)
        {
            string best = null;
            Version bestVer = null;
            for (int i = 0; i < files.Count; i++)
            {
                Version v = ReadVersion(files[i]);
                // The first file is taken even without a version. A later file replaces it only if
                // it has a version that is higher, or if the current best has none. Example: A (no
                // version), B 1.2.0, C 1.3.0 gives C, while A 1.2.0 followed by B (no version)
                // keeps A.
                if (best == null
                    || (v != null && (bestVer == null || v.CompareTo(bestVer) > 0)))
                {
                    best = files[i];
                    bestVer = v;
                }
            }
            return best;
        }

        // 从文件名取版本号（x.y.z），取不到再读文件自身的 FileVersion。
        private static Version ReadVersion(string path)
        {
            // 先尝试从文件名抠出 x.y.z 样式的版本号。
            try
            {
                string name = Path.GetFileNameWithoutExtension(path);
                // The last x.y.z match in the name is used, e.g. "pkg_1.2.3_r_4.5.6" gives 4.5.6.
                MatchCollection mc = Regex.Matches(name, @"(\d+)\.(\d+)\.(\d+)");
                if (mc.Count > 0)
                {
                    Match m = mc[mc.Count - 1];
                    // A number too large for int throws, is caught, and falls through to the
                    // file's own version.
                    return new Version(int.Parse(m.Groups[1].Value),
                                       int.Parse(m.Groups[2].Value),
                                       int.Parse(m.Groups[3].Value));
                }
            }
            catch { }

            // 再读文件自身的版本号。
            try
            {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrEmpty(fvi.FileVersion))
                {
                    // Only the text before the first space is parsed; a non-numeric value throws
                    // and the method returns null.
                    return new Version(fvi.FileVersion.Split(' ')[0]);
                }
            }
            catch { }
            return null;
        }

        // -------------------------------------------------------
        // 取当前已装版本：读引擎给出的安装目录里 VeraCrypt.exe 的版本。
        //   返回 null 表示没装。
        // -------------------------------------------------------
        public static string GetInstalledVersion()
        {
            try
            {
                // 1) 先取引擎判断的安装目录，和「是否已安装」走同一个来源。
                string veraDir = CurrentVeraCryptDir();
                if (string.IsNullOrEmpty(veraDir))
                {
                    return null; // 引擎说没装，就别再读文件了
                }

                // 2) 从引擎给出的安装目录读版本。
                string exe = Path.Combine(veraDir, "VeraCrypt.exe");
                // A known directory without VeraCrypt.exe counts as no version.
                if (!File.Exists(exe)) return null;
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(exe);
                if (fvi == null) return null;
                // ProductVersion is preferred and returned as the raw string from the file.
                if (!string.IsNullOrEmpty(fvi.ProductVersion)) return fvi.ProductVersion;
                if (!string.IsNullOrEmpty(fvi.FileVersion)) return fvi.FileVersion;
            }
            catch { }
            return null;
        }

        // 如果装了，返回它的安装目录（例如 C:\Program Files\VeraCrypt）；没装返回 null。
        // 经 AppServices.Engine 取得，使「已安装」判断和路径走同一个来源。
        public static string CurrentVeraCryptDir()
        {
            try
            {
                IVaultEngine eng = AppServices.Engine;
                // Falls back to a fresh engine when AppServices.Engine has not been set yet.
                if (eng == null) eng = new VaultEngine();
                return eng.VeraCryptDir;
            }
            catch { return null; }
        }

        public static bool IsInstalled()
        {
            try
            {
                IVaultEngine eng = AppServices.Engine;
                if (eng == null) eng = new VaultEngine();
                return eng.IsVeraCryptInstalled;
            }
            catch
            {
                // Any failure while asking the engine counts as not installed.
                return false;
            }
        }

        // -------------------------------------------------------
        // 执行静默安装。
        // 返回 msiexec 的退出码（0 = 成功；3010 = 成功但要重启）；-1 = 超时；-2 = 没能启动。
        // progress 的参数是 0..100 的近似进度；msi 静默安装中途不返回进度，
        // 只在开始(5)、启动安装后(20) 各汇报一次。
        // -------------------------------------------------------
        public static int Install(string msiPath, Action<int, string> progress)
        {
            if (string.IsNullOrEmpty(msiPath) || !File.Exists(msiPath))
            {
                // A missing installer file is reported as "could not start" without running
                // anything.
                return -2;
            }
            try
            {
                if (progress != null) progress(5, "正在准备安装…");
                ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe");
                // /i installs the package and /qn shows no UI. REBOOT=ReallySuppress and
                // /norestart keep msiexec from restarting the machine, and /l*v writes a verbose
                // log to LogFilePath. Both paths are quoted so spaces in them survive.
                psi.Arguments = "/i \"" + msiPath + "\" /qn ACCEPTLICENSE=YES ALLUSERS=1 REBOOT=ReallySuppress /norestart /l*v \"" + LogFilePath + "\"";
                // Shell execution must be off for CreateNoWindow to apply.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        return -2;
                    }
                    if (progress != null) progress(20, "正在安装，约需 1 分钟…");
                    // Blocks the calling thread for up to 15 minutes; Program calls this on the UI
                    // thread before any form is shown.
                    bool exited = p.WaitForExit(InstallTimeoutMs);
                    if (!exited)
                    {
                        // Kill and the short follow-up wait are best-effort; either way the result
                        // is -1.
                        try { p.Kill(); } catch { }
                        try { p.WaitForExit(5000); } catch { }
                        return -1;
                    }
                    return p.ExitCode;
                }
            }
            catch
            {
                // Any exception while starting or waiting is reported as -2.
                return -2;
            }
        }

        // 把退出码翻译成中文一句话（供按钮下方反馈行直接展示）。
        public static string DescribeExitCode(int code)
        {
            // 3010 is the Windows Installer code for success with a restart required. 1618 means
            // another installation is running, 1603 a fatal installer error, and 1625 a block by
            // system policy. Every other code falls to the generic message.
            switch (code)
            {
                case 0:
                    return "安装成功。";
                case 3010:
                    return "安装成功（需要重启电脑后才完全生效）。";
                case -1:
                    return "安装超时（超过 15 分钟没装完）。";
                case -2:
                    return "没能启动安装程序。";
                case 1618:
                    return "另一个安装正在进行，请等一会儿再试。";
                case 1603:
                    return "安装失败（多半被杀毒软件拦截，或权限不足）。";
                case 1625:
                    return "系统策略禁止安装，请联系管理员。";
                default:
                    return "安装失败（错误码 " + code + "）。";
            }
        }

        // 轮询「VeraCrypt 装好了吗」，最多等 `timeoutMs` 毫秒。
        public static bool WaitUntilInstalled(int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 500 ms. The check after the loop means a timeout of 0 or less still
            // checks once.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (IsInstalled()) return true;
                try { Thread.Sleep(500); } catch { }
            }
            return IsInstalled();
        }
    }
}
