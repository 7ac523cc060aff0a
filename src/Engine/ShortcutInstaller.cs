/*
 * Sets up per-vault open and close switches. Each switch is an elevated scheduled task that runs
 * the program with --open or --close, plus a desktop shortcut that starts that task through
 * schtasks.exe. InstallNamed validates the program path and sanitizes the vault name once. From
 * that name it derives both task names and both shortcut file names. It then registers the tasks
 * with CreateScheduledTask, removes old shortcuts with the same names, and creates new ones with
 * CreateDesktopShortcut using late-bound WScript.Shell COM. Install is the nameless entry point
 * and passes a null name. Errors go to the sink, and after a partial failure the remaining steps
 * are still attempted before false is returned.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace VaultKeeper.Engine
{
    /// <summary>
    /// 生产实现: 为每个保险箱安装「一键开关」(计划任务 + 桌面快捷方式).
    /// 计划任务用 schtasks.exe /SC ONCE /RL HIGHEST /IT 注册, 运行
    /// VaultKeeper.exe --open|--close; 桌面快捷方式通过 schtasks /run /tn 触发对应任务.
    /// 快捷方式用 WScript.Shell COM(后期绑定, InvokeMember)创建.
    /// 名字由调用方传入(按保险箱名定制); 快捷方式与计划任务名一一对应.
    /// </summary>
    public class ShortcutInstaller : IShortcutInstaller
    {
        /// <summary>
        /// These are prefixes only. BuildTaskName appends an underscore and the sanitized vault
        /// name, giving for example VaultOpen_工作资料.
        /// </summary>
        public const string TaskOpenName = "VaultOpen";
        public const string TaskCloseName = "VaultClose";

        // 兼容旧接口: 不带保险箱名(回落默认名)
        public bool Install(string exePath, string configPath, IEngineSink sink)
        {
            // A null name falls through SanitizeShortcutName to the fallback 保险箱, so every
            // nameless install shares the same tasks and shortcuts.
            return InstallNamed(exePath, configPath, null, sink);
        }

        // ---------- 名字工具 ----------
        /// <summary>快捷方式/计划任务共用的清洗名: 去掉路径非法字符(\ / : * ? " &lt; &gt; |), 去首尾空白/点, 限长 20 字符, 为空回落「保险箱」。</summary>
        public static string SanitizeShortcutName(string name)
        {
            if (name == null) return "保险箱";
            string s = name.Trim();
            if (s.Length == 0) return "保险箱";
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // The separators and the colon are checked explicitly in addition to the
                // platform's invalid file name characters, and each becomes an underscore. For
                // example, " 工作:资料. " becomes 工作_资料 after the trims below.
                bool bad = (c == '\\' || c == '/' || c == ':');
                if (!bad)
                {
                    for (int k = 0; k < invalid.Length; k++)
                    {
                        if (invalid[k] == c) { bad = true; break; }
                    }
                }
                sb.Append(bad ? '_' : c);
            }
            // Dots and spaces are trimmed at both ends after replacement, so a name made only of
            // dots falls back to 保险箱.
            s = sb.ToString().Trim().Trim(new char[] { '.', ' ' });
            if (s.Length == 0) return "保险箱";
            // Cutting to 20 characters can leave trailing spaces at the end, hence the second Trim
            // and the second empty check.
            if (s.Length > 20) s = s.Substring(0, 20).Trim();
            if (s.Length == 0) return "保险箱";
            return s;
        }

        /// <summary>给定前缀(如「打开」) + 原名(如「工作资料」) -> 「打开工作资料.lnk」(清洗后)。</summary>
        public static string BuildShortcutFileName(string prefix, string name)
        {
            return prefix + SanitizeShortcutName(name) + ".lnk";
        }

        /// <summary>给定前缀(如 "VaultOpen") + 清洗名 -> "VaultOpen_<名>"(计划任务名)。</summary>
        public static string BuildTaskName(string prefix, string shortcutName)
        {
            string s = SanitizeShortcutName(shortcutName);
            string task = prefix + "_" + s;
            // With the two prefixes used in this class, the result is at most 11 + 20 = 31
            // characters, so the 60-character cut does not apply to them.
            if (task.Length > 60) task = task.Substring(0, 60);
            return task;
        }

        /// <summary>新接口: 按保险箱名创建 打开/关闭 两个计划任务 + 桌面快捷方式(名字带保险箱后缀)。</summary>
        public bool InstallNamed(string exePath, string configPath, string shortcutName, IEngineSink sink)
        {
            if (sink == null) sink = NullSink.Instance;

            if (exePath == null || exePath.Trim().Length == 0)
            {
                sink.Error("程序路径为空，无法安装一键开关。");
                return false;
            }
            exePath = exePath.Trim();
            if (!File.Exists(exePath))
            {
                sink.Error("程序文件不存在，无法安装一键开关：" + exePath);
                return false;
            }
            // Made absolute because it is embedded in the task command and used as the shortcut
            // icon.
            try { exePath = Path.GetFullPath(exePath); }
            catch (Exception ex)
            {
                sink.Error("程序路径无效，无法安装一键开关（" + ex.Message + "）。");
                return false;
            }

            // 配置目录: 失败不影响一键开关安装
            if (!string.IsNullOrEmpty(configPath))
            {
                try
                {
                    // Only the parent folder of the config path is created. A failure is logged as
                    // a note and does not set anyFail.
                    string dir = Path.GetDirectoryName(configPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                }
                catch (Exception ex) { sink.Log("提示：无法创建配置目录（" + ex.Message + "），不影响一键开关安装。"); }
            }

            // Collected across steps, so a failing task does not stop the shortcuts from being
            // attempted. Only a missing desktop returns early.
            bool anyFail = false;
            string safe = SanitizeShortcutName(shortcutName);
            string taskOpen = BuildTaskName(TaskOpenName, safe);
            string taskClose = BuildTaskName(TaskCloseName, safe);

            // ---- 计划任务: 记到专用任务名, 让快捷方式能用 schtasks /Run /TN 一键触发 ----
            if (!CreateScheduledTask(taskOpen, exePath, "--open", sink)) anyFail = true;
            if (!CreateScheduledTask(taskClose, exePath, "--close", sink)) anyFail = true;

            // ---- 桌面快捷方式: 名字带保险箱 -> 删旧的同名快捷方式 -> 建新的 ----
            string desktop = null;
            try { desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
            catch { desktop = null; }
            // Returns before creating any shortcuts, but the tasks registered above stay in place.
            if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
            {
                sink.Error("找不到桌面目录，无法创建快捷方式。");
                return false;
            }

            // 本次保险箱的快捷方式名(带后缀)
            string openLnkName = BuildShortcutFileName("打开", safe);   // 打开<safe>.lnk
            string closeLnkName = BuildShortcutFileName("关闭", safe);  // 关闭<safe>.lnk
            string openLnkBase = Path.GetFileNameWithoutExtension(openLnkName);
            string closeLnkBase = Path.GetFileNameWithoutExtension(closeLnkName);

            // 只删本次同名的旧快捷方式, 不碰用户其他快捷方式
            string[] stale = new string[] { openLnkName, closeLnkName };
            // Only the two exact file names for this vault are removed, so shortcuts built from
            // other vault names are left alone. A delete failure is only logged.
            for (int i = 0; i < stale.Length; i++)
            {
                try
                {
                    string p = Path.Combine(desktop, stale[i]);
                    if (File.Exists(p)) { File.Delete(p); sink.Log("已清理旧快捷方式：" + stale[i]); }
                }
                catch (Exception ex) { sink.Log("提示：旧快捷方式无法清理（" + stale[i] + "）：" + ex.Message); }
            }

            // 打开快捷方式 -> schtasks /Run 本次的打开任务; 关闭快捷方式 -> /Run 关闭任务
            if (!CreateDesktopShortcut(Path.Combine(desktop, openLnkName), "/run /tn \"" + taskOpen + "\"", exePath, openLnkBase, sink)) anyFail = true;
            if (!CreateDesktopShortcut(Path.Combine(desktop, closeLnkName), "/run /tn \"" + taskClose + "\"", exePath, closeLnkBase, sink)) anyFail = true;

            if (!anyFail)
            {
                sink.Log("一键开关安装完成：已注册计划任务 " + taskOpen + " / " + taskClose + "，并创建「" + openLnkBase + "」「" + closeLnkBase + "」桌面快捷方式（不会影响别的开关）。");
                return true;
            }
            sink.Error("一键开关没有全部安装成功，请查看上面的错误信息。");
            return false;
        }

        // ---------- 计划任务 ----------
        private bool CreateScheduledTask(string taskName, string exePath, string modeArgument, IEngineSink sink)
        {
            // Located on every call. If schtasks.exe is missing, only this task fails, and that is
            // reported through the sink.
            string schtasks = FindSchtasks();
            if (schtasks == null)
            {
                sink.Error("找不到 schtasks.exe，无法注册计划任务。");
                return false;
            }

            // /TR 的值: 程序路径强制加引号, 再把整条命令作为一个参数加引号
            string q = VaultEngine.QuoteArgForce(exePath);
            string tr = q + " " + modeArgument;          // "C:\..\VaultKeeper.exe" --open
            string trArg = VaultEngine.QuoteArg(tr);     // 再包一层

            // /SC ONCE /ST 00:00 only gives /Create its required schedule: that time has already
            // passed today, so the task never starts by itself, only through /Run. /F overwrites
            // a task with the same name, so reinstalling is repeatable. /RL HIGHEST runs it
            // elevated, and /IT limits it to the interactive logged-on user.
            string args = "/Create /TN \"" + taskName + "\""
                + " /TR " + trArg
                + " /SC ONCE /ST 00:00 /RL HIGHEST /IT /F";

            // Waits up to 60000 ms (60 s). A process that did not start, a timeout and a non-zero
            // exit code are each reported as a separate error.
            ProcResult r = Proc.Run(schtasks, args, 60000);
            if (!r.Started)
            {
                sink.Error("无法启动 schtasks.exe（" + r.StartFailure + "），无法注册计划任务：" + taskName);
                return false;
            }
            if (r.TimedOut)
            {
                sink.Error("注册计划任务超时：" + taskName);
                return false;
            }
            if (r.ExitCode != 0)
            {
                // A short excerpt of the schtasks output is added when there is any; otherwise the
                // message suggests running as administrator.
                string tail = VaultEngine.FirstLines(r.CombinedTail(800), 3);
                sink.Error("注册计划任务失败：" + taskName + "（schtasks 退出码 " + r.ExitCode + "）。"
                    + (tail.Length > 0 ? " 详细信息：" + tail : " 请尝试以管理员身份运行。"));
                return false;
            }
            sink.Log("已注册计划任务：" + taskName + "（开机登录后可用桌面快捷方式一键打开/关闭保险箱）。");
            return true;
        }

        // ---------- 桌面快捷方式 ----------
        private bool CreateDesktopShortcut(string lnkPath, string arguments, string iconExe,
            string description, IEngineSink sink)
        {
            // /run /tn <任务名>: 只触发本次保险箱的开关任务, 不影响其他保险箱
            string schtasks = FindSchtasks();
            if (schtasks == null)
            {
                sink.Error("找不到 schtasks.exe，无法创建快捷方式：" + description);
                return false;
            }

            try
            {
                // WScript.Shell is reached through its ProgID, with no compile-time reference,
                // which is why every member is called through InvokeMember.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    sink.Error("系统未安装 Windows Script Host（WScript.Shell），无法创建快捷方式。");
                    return false;
                }
                object shell = Activator.CreateInstance(shellType);
                if (shell == null)
                {
                    sink.Error("无法创建 WScript.Shell 对象，无法创建快捷方式。");
                    return false;
                }
                try
                {
                    // 后期绑定: 通过 InvokeMember 调用 WScript.Shell 的 CreateShortcut
                    Type shellImpl = shell.GetType();
                    // CreateShortcut returns a shortcut object for the path. The file appears on
                    // disk only after Save.
                    object lnk = shellImpl.InvokeMember("CreateShortcut",
                        BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                    if (lnk == null)
                    {
                        sink.Error("创建快捷方式失败（对象为空）：" + lnkPath);
                        return false;
                    }
                    try
                    {
                        Type lnkType = lnk.GetType();
                        string workDir = null;
                        // The working directory is the folder containing schtasks.exe. If it
                        // cannot be derived, the property is left unset.
                        try { workDir = Path.GetDirectoryName(schtasks); } catch { workDir = null; }

                        lnkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { schtasks });
                        lnkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, lnk, new object[] { arguments });
                        if (!string.IsNullOrEmpty(workDir))
                            lnkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { workDir });
                        // The ,0 suffix selects the first icon embedded in the program file.
                        lnkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { iconExe + ",0" });
                        lnkType.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { description });
                        lnkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                    }
                    finally { ReleaseComObject(lnk); }
                }
                finally { ReleaseComObject(shell); }

                // The file on disk, checked after both COM objects are released, decides success.
                if (!File.Exists(lnkPath))
                {
                    sink.Error("快捷方式保存后未找到文件：" + lnkPath);
                    return false;
                }
                sink.Log("已创建桌面快捷方式：" + Path.GetFileNameWithoutExtension(lnkPath));
                return true;
            }
            catch (Exception ex)
            {
                // Any COM or reflection failure in the steps above ends up here as a single error
                // for this shortcut.
                sink.Error("创建桌面快捷方式失败（" + description + "）：" + ex.Message);
                return false;
            }
        }

        // ---------- 辅助 ----------
        private static string FindSchtasks()
        {
            // Three candidates, tried in order: Environment.SystemDirectory, then
            // %SystemRoot%\System32, then a fixed C: path. Each must exist; null means none did.
            try
            {
                string sys = Environment.SystemDirectory;    // 通常是 C:\Windows\System32
                if (!string.IsNullOrEmpty(sys))
                {
                    string p = Path.Combine(sys, "schtasks.exe");
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            try
            {
                string sysRoot = Environment.GetEnvironmentVariable("SystemRoot");
                if (!string.IsNullOrEmpty(sysRoot))
                {
                    string p = Path.Combine(Path.Combine(sysRoot, "System32"), "schtasks.exe");
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            const string fallback = @"C:\Windows\System32\schtasks.exe";
            if (File.Exists(fallback)) return fallback;
            return null;
        }

        private static void ReleaseComObject(object value)
        {
            try
            {
                // Objects that are not COM objects are ignored. The finally blocks call this as
                // soon as each object is finished with, the shortcut before the shell.
                if (value != null && Marshal.IsComObject(value))
                    Marshal.ReleaseComObject(value);
            }
            catch { }
        }
    }
}
