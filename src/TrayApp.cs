/*
 * Runs the server executable as a hidden child process and keeps a tray icon and menu for it. The
 * child's stdout and stderr lines go into a rotating log, and lines starting with "@@OBSDECK " are
 * split on tabs into events. Those events reach the UI thread through a hidden control's
 * BeginInvoke, where they update the port, tooltip, menu and balloons, or start an installer.
 * Commands go back to the child as lines on its standard input. An unexpected exit restarts the
 * child after two seconds, unless it reported a fatal error or exited quickly three times in a
 * row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// OBS Deck 런처 — 트레이에 상주하며 서버(OBSDeck-Server.exe)를 자식 프로세스로 실행하는 창 없는 GUI 앱.
namespace OBSDeck {
    internal sealed class TrayApp : ApplicationContext {
        /// <summary>
        /// 2097152 bytes is 2 MiB. The size is checked before each append, so the log can pass this
        /// by one line, and only one older generation is kept.
        /// </summary>
        const long LogMax = 2097152; // server.log 가 이만큼 커지면 server.old.log 로 넘긴다

        /// <summary>
        /// When true, the first ready event leaves the page closed and only the tray icon appears.
        /// </summary>
        readonly bool autostart;
        readonly bool updated;                 // 서버가 방금 내려받은 업데이트를 설치해 다시 띄웠다.
        readonly string appDir;
        readonly string serverExe;             // 함께 배포된 OBSDeck-Server.exe
        readonly string dataDir;               // 설정·로그 (Instance.DataDir)
        readonly string logDir;                // OBSDeck-Server.exe 의 자식 출력을 모은 곳

        /// <summary>
        /// Its handle is created on the constructing thread, so BeginInvoke from any other thread
        /// runs the delegate on the UI thread.
        /// </summary>
        readonly Control invoker;              // 스레드풀·입력 스레드 → UI 스레드 전환용
        readonly NotifyIcon tray;
        readonly ToolStripMenuItem openItem, remoteItem, pluginsItem, settingsItem;
        readonly ToolStripMenuItem updateItem, logsItem, restartItem, quitItem;
        readonly System.Windows.Forms.Timer restartTimer;
        readonly EventWaitHandle activate;     // 두 번째 실행이 "켜 둔 화면을 띄워라"고 보낸다
        readonly EventWaitHandle quit;
        /// <summary>
        /// Both are unregistered in Dispose before their handles are disposed.
        /// </summary>
        readonly RegisteredWaitHandle activateWait, quitWait;

        /// <summary>
        /// The running child, or null. OnServerExit compares against it to ignore exits of
        /// processes that were already replaced or stopped.
        /// </summary>
        Process server;
        /// <summary>
        /// Set by StopServer and cleared only by Restart. While set, StartServer does nothing and
        /// an exit is not restarted.
        /// </summary>
        bool stopping;
        bool readyOnce;
        /// <summary>
        /// Until the first ready event the tooltip shows only "OBS Deck".
        /// </summary>
        bool portKnown;
        bool installing;                       // 설치 프로그램 실행 중 — 서버가 또 알려 와도 한 번만
        /// <summary>
        /// Used by OpenPage until a ready event reports a valid port.
        /// </summary>
        int port = 3939;
        string version = "";
        /// <summary>
        /// Written on an output-reader thread and read on the UI thread, hence volatile.
        /// </summary>
        volatile string fatal;                 // 서버가 알린 치명 오류 (출력 읽기 스레드에서 세팅)
        DateTime startedAt;
        int quickExits;                        // 30초 안에 잇달아 죽은 횟수
        string pendingUpdate;                  // 서버가 알린 받을 수 있는 버전
        /// <summary>
        /// Each Balloon call overwrites it, so clicking any balloon runs the action of the most
        /// recent one. A click consumes it.
        /// </summary>
        string balloonAction;                  // 풍선을 누르면 할 일
        Process maintenance;                   // 이미 열려 있는 설치 관리 마법사 (다시 열리지 않게)

        public TrayApp(bool autostart, bool updated) {
            this.autostart = autostart;
            this.updated = updated;
            appDir = AppDomain.CurrentDomain.BaseDirectory;
            serverExe = Path.Combine(appDir, "OBSDeck-Server.exe");
            dataDir = Instance.DataDir;
            logDir = Path.Combine(dataDir, "logs");
            Directory.CreateDirectory(logDir);
            Lang.Init(dataDir);

            invoker = new Control();
            invoker.CreateControl();
            // Reading Handle forces the window handle to exist now, on this thread, before any
            // background callback calls BeginInvoke.
            IntPtr h = invoker.Handle; // UI 스레드에서 핸들 확정

            var menu = new ContextMenuStrip();
            // Items start with empty text; ApplyLanguage fills every label in the current
            // language.
            openItem = new ToolStripMenuItem("", null, delegate { OpenPage("qr.html"); });
            openItem.Font = new Font(openItem.Font, FontStyle.Bold);
            menu.Items.Add(openItem);
            remoteItem = new ToolStripMenuItem("", null, delegate { OpenPage("remote.html?mode=pc"); });
            menu.Items.Add(remoteItem);
            pluginsItem = new ToolStripMenuItem("", null, delegate { OpenPage("plugins.html"); });
            menu.Items.Add(pluginsItem);
            settingsItem = new ToolStripMenuItem("", null, delegate { OpenPage("settings.html"); });
            menu.Items.Add(settingsItem);
            menu.Items.Add(new ToolStripSeparator());
            updateItem = new ToolStripMenuItem("", null, delegate { RequestUpdate(); });
            // Hidden until the server reports an available update.
            updateItem.Visible = false;
            menu.Items.Add(updateItem);
            logsItem = new ToolStripMenuItem("", null, delegate { Shell(logDir, null); });
            menu.Items.Add(logsItem);
            restartItem = new ToolStripMenuItem("", null, delegate { Restart(); });
            menu.Items.Add(restartItem);
            menu.Items.Add(new ToolStripSeparator());
            quitItem = new ToolStripMenuItem("", null, delegate { Quit(); });
            menu.Items.Add(quitItem);

            tray = new NotifyIcon();
            tray.Icon = LoadIcon();
            tray.ContextMenuStrip = menu;
            ApplyLanguage();
            tray.DoubleClick += delegate { OpenPage("qr.html"); };
            tray.BalloonTipClicked += delegate { OnBalloonClick(); };
            tray.Visible = true;

            restartTimer = new System.Windows.Forms.Timer();
            restartTimer.Interval = 2000;
            // The timer stops itself on its first tick, so each Start gives exactly one delayed
            // relaunch.
            restartTimer.Tick += delegate { restartTimer.Stop(); StartServer(); };

            activate = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ActivateName);
            quit = new EventWaitHandle(false, EventResetMode.AutoReset, Program.QuitName);
            // A timeout of -1 waits forever, and executeOnlyOnce false keeps the registration
            // alive, so every signal of the auto-reset event opens the page again.
            activateWait = ThreadPool.RegisterWaitForSingleObject(activate,
                delegate { Ui(delegate { OpenPage("qr.html"); }); }, null, -1, false);
            quitWait = ThreadPool.RegisterWaitForSingleObject(quit,
                delegate { Ui(delegate { Quit(); }); }, null, -1, false);

            // Started from the message loop, so a Quit for a missing server ends Application.Run.
            Ui(StartServer);
        }

        // --- 자식 프로세스 ---

        void StartServer() {
            // After StopServer, neither the timer nor any queued call may relaunch the child until
            // Restart clears the flag.
            if (stopping) return;
            if (!File.Exists(serverExe)) {
                Alert(Lang.T("server.missing"), MessageBoxIcon.Error);
                // Quit ends the message loop; the constructor posts StartServer through Ui so this
                // runs inside Application.Run.
                Quit();
                return;
            }
            // Cleared per launch so an old fatal message does not block restarting this new child.
            fatal = null;

            var psi = new ProcessStartInfo(serverExe);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // All three streams are redirected: input carries commands from Send, and output and
            // error feed OnLine.
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            psi.StandardErrorEncoding = new UTF8Encoding(false);
            psi.WorkingDirectory = dataDir;
            // These variables are set only in the child's copy of the environment; NODE_OPTIONS is
            // removed so an inherited value does not reach the child.
            psi.EnvironmentVariables["OBSDECK_DATA_DIR"] = dataDir;
            psi.EnvironmentVariables["OBSDECK_LAUNCHER"] = "1";
            psi.EnvironmentVariables["OBSDECK_LAUNCHER_EXE"] = Application.ExecutablePath;
            psi.EnvironmentVariables["OBSDECK_RUN_NAME"] = Instance.RunName;
            psi.EnvironmentVariables.Remove("NODE_OPTIONS");

            var p = new Process();
            p.StartInfo = psi;
            // Without this the Exited event never fires and automatic restart would not happen.
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { OnLine(e.Data, false); };
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { OnLine(e.Data, true); };
            // Exited fires on a pool thread; the handler is queued to the UI thread so all state
            // changes happen there.
            p.Exited += delegate { Ui(delegate { OnServerExit(p); }); };
            try {
                p.Start();
            } catch (Exception e) {
                // A failed start is reported once and not retried, so server stays as it was and
                // the restart timer is not started.
                Alert(Lang.F("server.startFailed", e.Message), MessageBoxIcon.Error);
                return;
            }
            // Each command line reaches the child at once instead of waiting in a buffer.
            p.StandardInput.AutoFlush = true;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Assigned only after a successful start, so OnServerExit and Send never see a process
            // that failed to start.
            server = p;
            startedAt = DateTime.Now;
            Log("[launcher] 서버 시작 (pid " + p.Id + ")");
        }

        void StopServer() {
            // Clearing server before waiting makes OnServerExit ignore this process, because p no
            // longer matches server.
            stopping = true;
            restartTimer.Stop();
            Process p = server;
            server = null;
            if (p == null) return;
            try {
                if (!p.HasExited) {
                    // The child gets a "quit" line and four seconds to exit by itself before it is
                    // killed.
                    Send(p, "quit");
                    if (!p.WaitForExit(4000)) p.Kill(); // 응답이 없으면 강제로 끝낸다
                }
                p.StandardInput.Close();
            } catch (Exception) { }
            p.Dispose();
        }

        void Restart() {
            // Restart resets stopping and the quick-exit count, so a crash loop that halted
            // auto-restart can be started again by hand.
            StopServer();
            stopping = false;
            quickExits = 0;
            StartServer();
        }

        void OnServerExit(Process p) {
            if (p != server) return; // 옛 자식 (대기 스레드가 아직 이벤트를 받지 못한 경우)
            // The parameterless WaitForExit also waits for the asynchronous output readers to
            // reach end of stream, so a fatal line sent just before exit has already set the field
            // checked below.
            try { p.WaitForExit(); } catch (Exception) { } // 리다이렉트된 출력이 다 모일 때까지
            int code = -1;
            try { code = p.ExitCode; } catch (Exception) { }
            // The child's input pipe and process handle are released; Dispose leaves StandardInput open.
            try { p.StandardInput.Close(); } catch (Exception) { }
            p.Dispose();
            server = null;
            Log("[launcher] 서버 종료 (code " + code + ")");

            // Exits caused by StopServer are expected and are not restarted.
            if (stopping) return; // 메뉴 종료 · 다시 시작
            if (fatal != null) {
                Alert(Lang.F("server.fatal", fatal), MessageBoxIcon.Error);
                return;
            }
            // Example: a child that dies 10 s after each launch moves the count to 1, then 2, then
            // 3, and restarts stop. A run of 30 s or more, or a ready event, resets it to 0.
            quickExits = ((DateTime.Now - startedAt).TotalSeconds < 30) ? quickExits + 1 : 0;
            if (quickExits >= 3) {
                Balloon(Lang.T("server.crashTitle"), Lang.T("server.crashText"), ToolTipIcon.Error, "logs");
                return; // 자동 재시작 중지 — 로그를 열어 원인을 먼저 보게 한다
            }
            restartTimer.Start();
        }

        // 서버의 표준 출력을 로그에 모은다. "@@OBSDECK <상태>\t<인자…>" 줄에만 상태를 담는다.
        readonly object logLock = new object();
        /// <summary>
        /// Matches terminal control sequences such as ESC[32m or ESC[?25h, so colour codes do not
        /// reach the log or the prefix check.
        /// </summary>
        static readonly Regex Ansi = new Regex(@"\x1b\[[0-9;?]*[A-Za-z]");
        void OnLine(string line, bool isError) {
            if (line == null) return;
            // Blank lines are dropped. Every other line is logged, and stderr lines are marked.
            line = Ansi.Replace(line, "").TrimEnd();
            if (line.Trim().Length == 0) return;
            Log((isError ? "[stderr] " : "") + line);
            if (!line.StartsWith("@@OBSDECK ", StringComparison.Ordinal)) return;
            // The prefix is 10 characters. Example: "@@OBSDECK ready\t4000" gives f = ["ready",
            // "4000"], and Arg(f, 2) is "", so version stays unchanged.
            string[] f = line.Substring(10).Split('\t');
            // Set here on the reader thread, not in OnEvent, so it is visible to OnServerExit even
            // if the queued OnEvent has not run yet.
            if (f[0] == "fatal") fatal = Arg(f, 1);
            Ui(delegate { OnEvent(f); });
        }

        void OnEvent(string[] f) {
            // Event names not listed below are ignored.
            switch (f[0]) {
            case "ready": {
                int p;
                // A missing, non-numeric or out-of-range port keeps the previous value; only 1 to
                // 65535 is accepted.
                if (int.TryParse(Arg(f, 1), out p) && p > 0 && p <= 65535) port = p;
                if (Arg(f, 2).Length > 0) version = Arg(f, 2);
                portKnown = true;
                UpdateTooltip();
                quickExits = 0; // 서버가 정상으로 떴다
                // Happens once per launcher run, not once per child launch, so automatic restarts
                // neither open the page nor show the update balloon again.
                if (!readyOnce) {
                    readyOnce = true;
                    if (updated) {
                        Balloon(Lang.F("updated.title", version), Lang.T("updated.text"), ToolTipIcon.Info, "open");
                    } else if (!autostart) {
                        OpenPage("qr.html"); // 직접 실행 시 화면을 보여준다. 시작 프로그램으로 뜰 때는 조용히 트레이에만
                    }
                }
                break;
            }
            case "lang":
                // The menu is relabelled only when Lang.Set returns true.
                if (Lang.Set(Arg(f, 1))) ApplyLanguage(); // 브라우저의 언어 토글도 트레이 메뉴에 반영한다
                break;
            case "update":
                // Field 1 is the offered version; field 2 equal to "1" selects the wording for an
                // important update.
                pendingUpdate = Arg(f, 1);
                UpdateMenuUpdateItem();
                updateItem.Visible = true;
                Balloon(Lang.F(Arg(f, 2) == "1" ? "update.important" : "update.new", pendingUpdate),
                    Lang.T("update.text"), ToolTipIcon.Info, "update");
                break;
            case "install":
                // Field 1 is the installer path and field 2 its version, used only for the log.
                RunInstaller(Arg(f, 1), Arg(f, 2));
                break;
            case "notice":
                // Field 1 is the balloon title and field 2 its text; if the text is empty, Balloon
                // shows the title as text.
                Balloon(Arg(f, 1), Arg(f, 2), ToolTipIcon.Info, "settings");
                break;
            case "modify":
                RunMaintenance();
                break;
            }
        }

        // 서버가 요청하면 설치 관리 마법사를 수정 모드로 연다.
        void RunMaintenance() {
            try {
                // If HasExited throws, the old reference is dropped and a new wizard is started.
                if (maintenance != null && !maintenance.HasExited) return;
            } catch (Exception) { }
            maintenance = null;
            string exe = Path.Combine(Path.Combine(appDir, "maintenance"), "OBSDeck-Setup.exe");
            if (!File.Exists(exe)) {
                Balloon(Lang.T("maintenance.failedTitle"), Lang.T("maintenance.missing"), ToolTipIcon.Warning, null);
                return;
            }
            try {
                // UseShellExecute below lets the system show its elevation prompt, which is not
                // possible with UseShellExecute false.
                var psi = new ProcessStartInfo(exe, "/MODIFY /LANG=" + Lang.SetupName);
                psi.UseShellExecute = true; // 관리자 실행 권한을 시스템이 묻도록
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                maintenance = Process.Start(psi);
                Log("[launcher] 설치 관리 실행");
            } catch (System.ComponentModel.Win32Exception e) {
                // 1223 is the Win32 "operation cancelled" code. Only a log line is written and
                // maintenance stays null.
                if (e.NativeErrorCode == 1223) { // UAC 에서 아니오 — 오류가 아니다
                    Log("[launcher] 설치 관리 : 관리자 권한 확인 취소");
                    return;
                }
                Balloon(Lang.T("maintenance.failedTitle"), e.Message, ToolTipIcon.Warning, null);
            } catch (Exception e) {
                Balloon(Lang.T("maintenance.failedTitle"), e.Message, ToolTipIcon.Warning, null);
            }
        }

        // --- 자동 갱신 ---
        // 서버가 새 버전을 발견하면 "@@OBSDECK update" 를 보낸다. 풍선이나 메뉴의 업데이트 항목을 누르면
        // 확인을 받은 뒤 서버에 "install-update" 를 보낸다.
        void RequestUpdate() {
            // Does nothing during an install or before any update was announced.
            if (installing || pendingUpdate == null) return;
            if (Ask(Lang.F("update.confirm", pendingUpdate)) != DialogResult.OK) return;
            // Send ignores a missing or exited child, but the downloading balloon is shown in
            // either case.
            Send(server, "install-update");
            Balloon(Lang.T("update.downloadingTitle"), Lang.T("update.downloadingText"), ToolTipIcon.Info, null);
        }

        void RunInstaller(string path, string ver) {
            // A second "install" event during an install is ignored.
            if (installing) return;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                // The server is told the install did not happen, so it can offer the update again.
                Send(server, "install-cancelled");
                Balloon(Lang.T("update.failedTitle"), Lang.T("update.fileMissing"), ToolTipIcon.Error, null);
                return;
            }
            // Set before the start attempt; InstallFailed clears it when the start fails or the
            // installer exits.
            installing = true;
            Process setup;
            try {
                // The arguments run the installer in silent update mode, without cancel or
                // restart, in the launcher's setup language.
                var psi = new ProcessStartInfo(path, "/SILENT /SP- /NOCANCEL /NORESTART /UPDATE /LANG=" + Lang.SetupName);
                psi.UseShellExecute = true; // 관리자 권한을 시스템이 묻도록
                setup = Process.Start(psi);
            } catch (System.ComponentModel.Win32Exception e) {
                InstallFailed(e.NativeErrorCode == 1223 ? Lang.T("update.uacCancelled") : e.Message); // 1223 = UAC 에서 아니오
                return;
            }
            Log("[launcher] v" + ver + " 설치 프로그램 실행");
            if (setup == null) return;
            setup.EnableRaisingEvents = true;
            // Exit code 0 only clears installing. Any other code is reported to the server and
            // shown in a balloon.
            setup.Exited += delegate {
                int code = 0;
                // If reading ExitCode throws, code stays 0 and the install is treated as
                // successful.
                try { code = setup.ExitCode; } catch (Exception) { }
                Ui(delegate { InstallFailed(code == 0 ? null : Lang.F("update.setupCancelled", code)); });
            };
        }

        // 설치가 안 됐으면 서버에 알려 다시 업데이트를 시도할 수 있게 한다.
        void InstallFailed(string message) {
            // Null means success. Non-null is a message for the log, the server and a warning
            // balloon.
            installing = false;
            if (message == null) return; // 정상 (설치 완료 코드 = 0)
            Log("[launcher] 업데이트 안 됨 : " + message);
            Send(server, "install-cancelled");
            Balloon(Lang.T("update.notInstalledTitle"), message, ToolTipIcon.Warning, null);
        }

        // --- 트레이 ---

        void ApplyLanguage() {
            openItem.Text = Lang.T("menu.open");
            remoteItem.Text = Lang.T("menu.remote");
            pluginsItem.Text = Lang.T("menu.plugins");
            settingsItem.Text = Lang.T("menu.settings");
            UpdateMenuUpdateItem();
            logsItem.Text = Lang.T("menu.logs");
            restartItem.Text = Lang.T("menu.restart");
            quitItem.Text = Lang.T("menu.quit");
            UpdateTooltip(); // 툴팁의 언어도 메뉴를 따른다
        }

        void UpdateMenuUpdateItem() {
            // Shows the version once an update is known, otherwise the plain label.
            updateItem.Text = (pendingUpdate == null) ? Lang.T("menu.update") : Lang.F("menu.updateVersion", pendingUpdate);
        }

        void UpdateTooltip() {
            // Tooltip text longer than 63 characters is cut.
            tray.Text = portKnown ? Clip(Lang.F("tooltip", version, port), 63) : "OBS Deck"; // NotifyIcon.Text 는 63자까지
        }

        void OpenPage(string page) {
            // Before the first ready event this uses the default port 3939.
            Shell("http://localhost:" + port + "/" + page, null);
        }

        void OnBalloonClick() {
            // The action is read and cleared first, so a second click on the same balloon does
            // nothing.
            string action = balloonAction;
            balloonAction = null;
            switch (action) {
            case "update": RequestUpdate(); break;
            case "open": OpenPage("qr.html"); break;
            case "settings": OpenPage("settings.html"); break;
            case "logs": Shell(logDir, null); break;
            }
        }

        void Quit() {
            // The child is stopped before the loop ends, so it does not outlive the launcher.
            StopServer();
            tray.Visible = false; // 트레이 아이콘은 닫힌 뒤에도 한동안 남는다. 바로 지운다.
            ExitThread();
        }

        // --- 공용 ---

        void Ui(MethodInvoker action) {
            try {
                // BeginInvoke queues the call and returns without waiting, so background threads
                // never block on the UI thread.
                if (!invoker.IsDisposed) invoker.BeginInvoke(action);
            } catch (InvalidOperationException) { } // 종료가 이미 시작된 뒤에 들어온 콜백
        }

        static void Send(Process p, string command) {
            try {
                // Writes one line to the child's input. A null, exited or closed process is
                // silently skipped.
                if (p != null && !p.HasExited) p.StandardInput.WriteLine(command);
            } catch (Exception) { }
        }

        void Balloon(string title, string text, ToolTipIcon icon, string action) {
            // With no text, the title becomes the text under a fixed title; with both empty
            // nothing is shown and balloonAction keeps its previous value.
            if (string.IsNullOrEmpty(text)) {
                if (string.IsNullOrEmpty(title)) return;
                text = title;
                title = "OBS Deck";
            }
            balloonAction = action;
            tray.BalloonTipTitle = title;
            tray.BalloonTipText = text;
            tray.BalloonTipIcon = icon;
            // Requests an 8-second display; the system decides the actual duration.
            tray.ShowBalloonTip(8000);
        }

        static void Shell(string file, string args) {
            try {
                // Opens a URL or folder with its associated program. Failures are ignored.
                Process.Start(new ProcessStartInfo(file, args ?? "") { UseShellExecute = true });
            } catch (Exception) { }
        }

        static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon) {
            // The form is fully transparent and 1x1 pixels, and it is disposed when the dialog
            // closes.
            using (var owner = new Form()) { // 안 보이는 소유자 — 대화 상자가 다른 창 뒤로 숨지 않게
                owner.TopMost = true;
                owner.ShowInTaskbar = false;
                owner.FormBorderStyle = FormBorderStyle.None;
                owner.StartPosition = FormStartPosition.CenterScreen;
                owner.Size = new Size(1, 1);
                owner.Opacity = 0;
                owner.Show();
                owner.Activate();
                return MessageBox.Show(owner, text, "OBS Deck", buttons, icon);
            }
        }

        static void Alert(string text, MessageBoxIcon icon) {
            Show(text, MessageBoxButtons.OK, icon);
        }

        static DialogResult Ask(string text) {
            return Show(text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        }

        void Log(string line) {
            // The lock serializes writes from the stdout and stderr reader threads and the UI
            // thread, including rotation.
            lock (logLock) {
                try {
                    string file = Path.Combine(logDir, "server.log");
                    var fi = new FileInfo(file);
                    // Rotation deletes the previous old log, renames the current one, and the
                    // append then starts a new file. Any I/O error drops this line.
                    if (fi.Exists && fi.Length > LogMax) {
                        string old = Path.Combine(logDir, "server.old.log");
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(file, old);
                    }
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n", new UTF8Encoding(false));
                } catch (Exception) { }
            }
        }

        static Icon LoadIcon() {
            try {
                // The resource is read at the small system icon size; if it is missing or fails to
                // load, the generic application icon is used.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("OBSDeck.app.ico")) {
                    if (s != null) return new Icon(s, SystemInformation.SmallIconSize);
                }
            } catch (Exception) { }
            return SystemIcons.Application;
        }

        static string Arg(string[] f, int i) {
            // Missing fields come back as "", so event handlers never index past the split array.
            return f.Length > i ? f[i] : "";
        }

        static string Clip(string s, int max) {
            return s.Length > max ? s.Substring(0, max) : s;
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Waits are unregistered before their handles are disposed, so no callback runs on
                // a disposed handle.
                activateWait.Unregister(null);
                quitWait.Unregister(null);
                activate.Dispose();
                quit.Dispose();
                tray.Dispose();
                restartTimer.Dispose();
                invoker.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
