/*
 * Runs the bundled server script as a child process with no console window and redirects its
 * output. Each stdout line is either a marker line, which is parsed as a JSON object and raised as
 * Message, or ordinary output, which is written to a size-capped log file together with stderr.
 * Start opens the log before launching so launcher lines are recorded, and Exited fires with the
 * exit code when the child stops. Stop asks the child to exit by closing its stdin and kills it
 * after a timeout. Dispose stops the child and closes the log, and logLock serialises every log
 * write across the output and exit callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace OBSDeck
{
    // Manages the embedded Node.js server process.
    internal sealed class ServerProcess : IDisposable
    {
        /// <summary>
        /// Stdout lines starting with this exact prefix carry JSON messages rather than log text.
        /// </summary>
        private const string Marker = "@@OBSDECK ";
        /// <summary>
        /// 2 MiB = 2,097,152 bytes; only one older file, server.log.1, is kept.
        /// </summary>
        private const long MaxLogBytes = 2 * 1024 * 1024;

        public event Action<Dictionary<string, object>> Message;   // parsed stdout marker
        public event Action<int> Exited;                            // exit code

        private readonly string nodePath;
        private readonly string scriptPath;
        private readonly string workDir;
        private readonly string dataDir;
        private readonly string logPath;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly object logLock = new object();
        /// <summary>
        /// Null while no log is open; WriteLog then silently drops lines.
        /// </summary>
        private StreamWriter log;
        private Process proc;

        public string LogDir { get; private set; }

        public ServerProcess(string baseDir, string dataDir)
        {
            nodePath = Path.Combine(baseDir, "runtime", "obsdeck-node.exe");
            scriptPath = Path.Combine(baseDir, "app", "server.cjs");
            workDir = Path.Combine(baseDir, "app");
            this.dataDir = dataDir;
            LogDir = Path.Combine(dataDir, "logs");
            // Creates the logs folder up front, so opening the log can assume it exists.
            Directory.CreateDirectory(LogDir);
            logPath = Path.Combine(LogDir, "server.log");
        }

        public bool Running
        {
            get
            {
                Process p = proc;
                if (p == null) return false;
                // HasExited can throw, for example when the process has no valid state; that
                // counts as not running.
                try { return !p.HasExited; } catch (Exception) { return false; }
            }
        }

        public bool Start(out string error)
        {
            error = null;
            // A missing runtime or script fails before any log or process is touched, and the path
            // goes into the returned error.
            if (!File.Exists(nodePath)) { error = "프로그램 파일이 없습니다: " + nodePath; return false; }
            if (!File.Exists(scriptPath)) { error = "프로그램 파일이 없습니다: " + scriptPath; return false; }

            // Does nothing if a log is already open from an earlier start.
            OpenLog();

            var psi = new ProcessStartInfo(nodePath, "\"" + scriptPath + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = workDir;
            // Stdin is redirected so Stop can close it to ask the server to shut down.
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["OBSDECK_DATA_DIR"] = dataDir;
            psi.EnvironmentVariables["OBSDECK_LAUNCHER"] = "1";
            // Removes any inherited NODE_OPTIONS so the child does not receive them.
            psi.EnvironmentVariables.Remove("NODE_OPTIONS");

            var p = new Process();
            p.StartInfo = psi;
            // Needed for the Exited event to fire at all.
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += (s, e) => OnLine(e.Data, false);
            p.ErrorDataReceived += (s, e) => OnLine(e.Data, true);
            p.Exited += (s, e) =>
            {
                int code = -1;
                // ExitCode may throw if unavailable; -1 is reported instead.
                try { code = p.ExitCode; } catch (Exception) { }
                WriteLog("[launcher] 서버 종료 (code " + code + ")");
                var h = Exited;
                if (h != null) h(code);
            };
            try { p.Start(); }
            catch (Exception ex) { error = ex.Message; return false; }
            // proc is set only after a successful start, so Running stays false on failure; the
            // previous run's process object is released then.
            if (proc != null) proc.Dispose();
            proc = p;
            // Asynchronous line reading starts only after a successful start; each line reaches
            // OnLine from a background thread.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            WriteLog("[launcher] 서버 시작 (pid " + p.Id + ")");
            return true;
        }

        // Graceful stop: closing stdin makes the server shut down cleanly.
        public void Stop(int timeoutMs)
        {
            Process p = proc;
            if (p == null) return;
            try
            {
                if (p.HasExited) return;
                // Closing stdin is the shutdown request; errors are ignored so the timeout path
                // still runs.
                try { p.StandardInput.Close(); } catch (Exception) { }
                if (!p.WaitForExit(timeoutMs))
                {
                    // After timeoutMs without exit the process is killed, then given up to 2
                    // seconds more to finish.
                    try { p.Kill(); } catch (Exception) { }
                    p.WaitForExit(2000);
                }
            }
            catch (Exception) { }
        }

        private void OnLine(string line, bool isError)
        {
            // A null line marks the end of the redirected stream.
            if (line == null) return;
            if (!isError && line.StartsWith(Marker, StringComparison.Ordinal))
            {
                Dictionary<string, object> msg = null;
                // Everything after the marker must parse as a JSON object; arrays, scalars and
                // invalid JSON give null and are dropped without logging.
                try { msg = json.DeserializeObject(line.Substring(Marker.Length)) as Dictionary<string, object>; }
                catch (Exception) { }
                var h = Message;
                if (msg != null && h != null) h(msg);
                return;
            }
            WriteLog(isError ? "[stderr] " + line : line);
        }

        private void OpenLog()
        {
            lock (logLock)
            {
                // Only one writer is opened; repeat calls keep the existing one.
                if (log != null) return;
                try
                {
                    RotateIfLarge();
                    // Shared read, write and delete access lets other programs read the log, and
                    // lets it be rotated, while it is open.
                    var fs = new FileStream(logPath, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                    // UTF-8 without a byte-order mark, so appending adds no marker mid-file;
                    // AutoFlush keeps the stream length current for the size check.
                    log = new StreamWriter(fs, new UTF8Encoding(false));
                    log.AutoFlush = true;
                }
                catch (Exception) { log = null; }
            }
        }

        private void RotateIfLarge()
        {
            // Rotates only when the file has reached 2 MiB; a smaller or missing file is left as
            // it is.
            if (!File.Exists(logPath) || new FileInfo(logPath).Length < MaxLogBytes) return;
            string old = logPath + ".1";
            // The previous backup is deleted first, because File.Move cannot overwrite.
            if (File.Exists(old)) File.Delete(old);
            File.Move(logPath, old);
        }

        public void WriteLog(string line)
        {
            lock (logLock)
            {
                if (log == null) return;
                try
                {
                    log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line);
                    // Checked after each write, so a file may grow one line past 2 MiB before it
                    // is rotated.
                    if (log.BaseStream.Length > MaxLogBytes)
                    {
                        // The writer is closed before the move and log is set to null, so a failed
                        // rotation leaves logging off instead of writing to a closed stream.
                        log.Dispose();
                        log = null;
                        RotateIfLarge();
                        var fs = new FileStream(logPath, FileMode.Append, FileAccess.Write,
                            FileShare.ReadWrite | FileShare.Delete);
                        log = new StreamWriter(fs, new UTF8Encoding(false));
                        log.AutoFlush = true;
                    }
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            // Gives the server 3 seconds to exit after stdin closes before it is killed.
            Stop(3000);
            if (proc != null) proc.Dispose();
            proc = null;
            lock (logLock)
            {
                if (log != null) log.Dispose();
                log = null;
            }
        }
    }
}
