/*
 * Provides the engine with small data holders and helpers for running console tools. Proc.Run
 * starts a tool through CreateStartInfo and collects its standard output and error asynchronously
 * into capped buffers. It waits with an optional timeout, kills the tool when that expires, and
 * returns everything as a ProcResult. ProcSession starts a tool the same way but hands control
 * back at once, so a caller can poll DrainLines, HasExited and OutputComplete and must Dispose it
 * afterwards. Both decode tool output with the OEM code page that NativeConsole reports, and
 * NullSink is a shared IEngineSink that discards every message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VaultKeeper.Engine
{
    /// <summary>
    /// Plain data holder; nothing here validates or fills its fields.
    /// </summary>
    internal sealed class CopyJob
    {
        public string SourcePath = "";
        public string TargetRelative = "";
        public string TargetPath = "";
        public bool IsFile;
        public long SourceBytes;
        public int SourceFiles;
    }

    /// <summary>
    /// The private constructor makes Instance the only object, and every member ignores its
    /// arguments, so callers can pass it wherever a sink is required.
    /// </summary>
    internal sealed class NullSink : IEngineSink
    {
        private NullSink() { }
        public void Log(string text) { }
        public void Error(string text) { }
        public void Progress(string phase, int percent, string detail) { }

        public static readonly NullSink Instance = new NullSink();
    }

    internal sealed class ProcResult
    {
        public bool Started;
        public bool TimedOut;
        /// <summary>
        /// Stays -1 when the tool never started or had not exited when the result was taken.
        /// </summary>
        public int ExitCode = -1;
        public string Output = "";
        public string Error = "";
        public string StartFailure = "";

        /// <summary>
        /// Puts error text first and output second, joined by CRLF, keeps only the last maxChars
        /// characters, then trims. Example: Error "e", Output "o", maxChars 3 gives "e\r\no" (4
        /// chars), cut to "\r\no", trimmed to "o"; maxChars 0 yields an empty string.
        /// </summary>
        public string CombinedTail(int maxChars)
        {
            string s = "";
            if (!string.IsNullOrEmpty(Error)) s = Error;
            if (!string.IsNullOrEmpty(Output))
            {
                if (s.Length == 0) s = Output;
                else s = s + "\r\n" + Output;
            }
            if (s.Length > maxChars) s = s.Substring(s.Length - maxChars);
            return s.Trim();
        }
    }

    internal static class Proc
    {
        /// <summary>每个流最大捕获字符数；超过则停止追加（避免 StringBuilder 无限增长）。</summary>
        private const int MaxCaptureChars = 256 * 1024;

        /// <summary>
        /// A timeoutMs of zero or less waits without limit. Failures are not thrown: a start
        /// failure returns Started false, and any later exception is stored in StartFailure.
        /// </summary>
        public static ProcResult Run(string fileName, string arguments, int timeoutMs)
        {
            ProcResult result = new ProcResult();
            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();
            Process process = new Process();
            try
            {
                process.StartInfo = CreateStartInfo(fileName, arguments);
                // Handlers run on reader threads while this method waits, so each builder is
                // locked; null Data marks end of stream and is skipped.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (stdout) AppendLimited(stdout, e.Data);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (stderr) AppendLimited(stderr, e.Data);
                };
                try
                {
                    // Start has its own catch so a missing tool returns early with Started false,
                    // and the outer finally still disposes the process.
                    process.Start();
                }
                catch (Exception ex)
                {
                    result.Started = false;
                    result.StartFailure = ex.Message;
                    return result;
                }
                result.Started = true;
                // Reading both pipes asynchronously lets a tool that writes a lot keep running
                // instead of blocking on a full pipe during the wait.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                if (timeoutMs > 0)
                {
                    if (!process.WaitForExit(timeoutMs))
                    {
                        result.TimedOut = true;
                        // Kill can throw if the tool exited in the meantime; the bounded
                        // five-second wait gives it time to end without hanging here.
                        try { process.Kill(); } catch { }
                        try { process.WaitForExit(5000); } catch { }
                    }
                }
                else
                {
                    process.WaitForExit();
                }
                if (!result.TimedOut && SafeHasExited(process))
                {
                    // The parameterless WaitForExit after exit waits for the asynchronous readers
                    // to reach end of stream, so the last output lines are captured before the
                    // results are read. A killed tool is not waited for: a child it started can
                    // still hold the pipes, and that wait would never end.
                    try { process.WaitForExit(); } catch { }
                }
                // SafeExitCode reports -1 when the process has not exited, for example a killed
                // tool still running after the five-second wait.
                result.ExitCode = SafeExitCode(process);
            }
            catch (Exception ex)
            {
                result.StartFailure = ex.Message;
            }
            finally
            {
                try { process.Dispose(); } catch { }
            }
            // Same locks as the handlers, because after a timeout their threads may still be
            // appending.
            lock (stdout) result.Output = stdout.ToString();
            lock (stderr) result.Error = stderr.ToString();
            return result;
        }

        /// <summary>构造 ProcessStartInfo：隐藏窗口、重定向输出，并用 OEM 代码页解码控制台工具的输出。</summary>
        internal static ProcessStartInfo CreateStartInfo(string fileName, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = fileName;
            psi.Arguments = arguments;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Encodings are set only when a code page was found; each setter is wrapped so a
            // rejected setting just leaves the default.
            Encoding oem = NativeConsole.OemEncoding;
            if (oem != null)
            {
                try { psi.StandardOutputEncoding = oem; } catch { }
                try { psi.StandardErrorEncoding = oem; } catch { }
            }
            try
            {
                // The working directory becomes the executable's folder only when fileName has a
                // directory part that exists; a bare name keeps the default.
                string dir = Path.GetDirectoryName(fileName);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            }
            catch { }
            return psi;
        }

        /// <summary>
        /// The cap is checked before appending, so a builder can pass MaxCaptureChars by one line;
        /// at exactly 262,144 chars it still appends. Lines over 4000 chars become their first 4000
        /// plus "...".
        /// </summary>
        internal static void AppendLimited(StringBuilder builder, string line)
        {
            if (builder.Length > MaxCaptureChars) return;
            if (line.Length > 4000) line = line.Substring(0, 4000) + "...";
            builder.AppendLine(line);
        }

        private static bool SafeHasExited(Process process)
        {
            // A failing query counts as exited, so Run still attempts its final drain wait.
            try { return process.HasExited; } catch { return true; }
        }

        private static int SafeExitCode(Process process)
        {
            try { return process.HasExited ? process.ExitCode : -1; } catch { return -1; }
        }
    }

    /// <summary>
    /// The constructor throws if the tool cannot start. Lines from both streams go into one queue
    /// in arrival order and into separate capped capture buffers, all guarded by _gate.
    /// </summary>
    internal sealed class ProcSession : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Set when the matching reader delivers its null end-of-stream event; OutputComplete needs
        /// both.
        /// </summary>
        private bool _stdoutDone;
        private bool _stderrDone;
        private readonly Queue<string> _pending = new Queue<string>();
        private readonly StringBuilder _stdout = new StringBuilder();
        private readonly StringBuilder _stderr = new StringBuilder();
        private readonly object _gate = new object();
        private const int MaxCaptureChars = 256 * 1024;

        public ProcSession(string fileName, string arguments)
        {
            _process = new Process();
            _process.StartInfo = Proc.CreateStartInfo(fileName, arguments);
            _process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { OnLine(e, false); };
            _process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { OnLine(e, true); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Unlike Proc.AppendLimited, capture stops once the buffer reaches the cap, while the
        /// pending queue itself has no limit.
        /// </summary>
        private void OnLine(DataReceivedEventArgs e, bool isError)
        {
            lock (_gate)
            {
                if (e.Data == null)
                {
                    if (isError) _stderrDone = true; else _stdoutDone = true;
                    return;
                }
                string text = e.Data;
                if (text.Length > 4000) text = text.Substring(0, 4000) + "...";
                _pending.Enqueue(text);
                StringBuilder capture = isError ? _stderr : _stdout;
                if (capture.Length < MaxCaptureChars) capture.AppendLine(text);
            }
        }

        public bool HasExited
        {
            // Returns false when the query throws, the opposite of Proc's SafeHasExited.
            get { try { return _process.HasExited; } catch { return false; } }
        }

        public bool OutputComplete
        {
            get { lock (_gate) { return _stdoutDone && _stderrDone; } }
        }

        public int ExitCode
        {
            get { try { return _process.ExitCode; } catch { return -1; } }
        }

        /// <summary>
        /// Treats a failing wait as exited so polling loops end.
        /// </summary>
        public bool WaitForExitMs(int milliseconds)
        {
            try { return _process.WaitForExit(milliseconds); }
            catch { return true; }
        }

        public void WaitForExit()
        {
            // The full wait runs only after exit, to let the readers deliver the final lines; on a
            // running process it returns at once.
            try { if (HasExited) _process.WaitForExit(); }
            catch { }
        }

        /// <summary>把缓冲区里的行搬到提供的列表里（保留顺序），返回搬过来的行数。</summary>
        public int DrainLines(List<string> into)
        {
            // A null list returns 0 and leaves the queue untouched.
            if (into == null) return 0;
            int n = 0;
            lock (_gate)
            {
                while (_pending.Count > 0)
                {
                    into.Add(_pending.Dequeue());
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Same layout as ProcResult.CombinedTail, but the buffers are read under _gate because
        /// lines may still be arriving.
        /// </summary>
        public string CombinedTail(int maxChars)
        {
            string s;
            lock (_gate)
            {
                s = "";
                if (_stderr.Length > 0) s = _stderr.ToString();
                if (_stdout.Length > 0)
                {
                    if (s.Length == 0) s = _stdout.ToString();
                    else s = s + "\r\n" + _stdout.ToString();
                }
            }
            if (s.Length > maxChars) s = s.Substring(s.Length - maxChars);
            return s.Trim();
        }

        public void Kill()
        {
            // Does nothing if the tool already exited; failures are swallowed.
            try { if (!_process.HasExited) _process.Kill(); }
            catch { }
        }

        /// <summary>
        /// Releases the process object only; it does not kill a running tool.
        /// </summary>
        public void Dispose()
        {
            try { _process.Dispose(); }
            catch { }
        }
    }

    /// <summary>
    /// Asks kernel32 for the OEM code page; a zero result or any failure to map it, such as a code
    /// page the runtime does not provide, falls back to Encoding.Default.
    /// </summary>
    internal static class NativeConsole
    {
        [DllImport("kernel32.dll")]
        private static extern uint GetOEMCP();

        /// <summary>读取当前系统 OEM 代码页对应的 Encoding（用于正确解码控制台工具的输出）。</summary>
        public static Encoding OemEncoding
        {
            get
            {
                try
                {
                    uint cp = GetOEMCP();
                    if (cp == 0) return Encoding.Default;
                    return Encoding.GetEncoding((int)cp);
                }
                catch (Exception)
                {
                    return Encoding.Default;
                }
            }
        }
    }
}
