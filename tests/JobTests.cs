using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace OBSDeck.Tests
{
    /// <summary>The jobs of ../shared/JOBS.md, each through the launcher's own code and a server stand-in.</summary>
    public class JobTests
    {
        /// <summary>
        /// Ready ends in a tab, so a match needs the whole state word; finding it in server.log
        /// shows the server's stdout has reached the log.
        /// </summary>
        const string Ready = "@@OBSDECK ready\t";
        // A script server's ready line, and its loop that logs each command and ends on quit.
        const string SayReady = "printf '" + Ready + "1\\t1.0.0\\n'\n";
        const string TakeCommands = "while read l; do echo \"command: $l\"; [ \"$l\" = quit ] && exit 0; done";

        /// <summary>
        /// Waits for the ready line before returning the Deck, so tests built on it act only once a
        /// server is up.
        /// </summary>
        static Deck Running(Deck d, bool main = false, params string[] args)
        {
            d.Start(main, args);
            Deck.Until(() => d.Log.Contains(Ready));
            return d;
        }

        [Fact]
        public void StartRunsTheServerAndOpensTheConnectionPage()
        {
            // There is no --autostart here, so the launcher opens the connection page on its own,
            // and the qr.html script under cwd records it.
            using (var d = new Deck().Start(false))
            {
                Deck.Until(() => d.Opened.Contains("qr.html"));
                Assert.Contains("[launcher] 서버 시작 (pid ", d.Log);
                Assert.Contains(Ready + d.Port + "\t1.0.0", d.Log);
                Assert.Equal("OBS Deck v1.0.0 · Port " + d.Port, d.App.Tooltip);
                // Menu lists only items that have text and are available; with no UPDATE_VERSION
                // in .env the install item is absent.
                Assert.Equal("Open OBS Deck (connection QR)|CHZZK remote|Plugins|Settings|Open log folder|Restart|Quit", d.App.Menu);
            }
        }

        [Fact]
        public void MissingServerIsReportedAndTheLauncherQuits()
        {
            var d = new Deck();
            // With the server executable deleted, the entry point shows a message box;
            // Answer(true) presses OK, and the launch then ends with code 0.
            File.Delete(Path.Combine(d.AppDir, "OBSDeck-Server.exe"));
            using (d.Start(true))
            {
                Assert.Equal("OBSDeck-Server.exe is missing. Please reinstall OBS Deck.", d.App.Answer(true));
                Assert.True(d.App.Ended(10000));
                Assert.Equal(0, d.App.ExitCode);
            }
        }

        [Fact]
        public void AutostartOpensNoPageAndASecondLaunchBringsTheRunningOneForward()
        {
            using (var d = Running(new Deck(), true, "--autostart"))
            {
                // The one-second pause gives an autostart launch time to open a page; Opened must
                // still be empty afterwards.
                Thread.Sleep(1000);
                Assert.Equal("", d.Opened);
                // A second launch in the same process returns 0 and makes the running one open
                // qr.html exactly once, and the first launcher keeps running.
                Assert.Equal(0, d.App.Main());
                Deck.Until(() => d.Opened == "qr.html\n");
                Assert.False(d.App.Ended(0));
            }
        }

        [Fact]
        public void QuitFromOutsideStopsTheServerAndTheLauncher()
        {
            using (var d = Running(new Deck(), true, "--autostart"))
            {
                Assert.Equal(0, d.App.Main("--quit"));
                Assert.True(d.App.Ended(10000));
                Assert.Equal(0, d.App.ExitCode);
                Assert.Contains("command: quit", d.Log);
                // A --quit with no launcher left still returns 0.
                Assert.Equal(0, d.App.Main("--quit")); // none runs now
            }
        }

        [Fact]
        public void MenuAndDoubleClickOpenThePagesAtTheServersPort()
        {
            using (var d = Running(new Deck(), false, "--autostart"))
            {
                string want = "";
                // Each entry is "field|page"; an empty field means a double-click on the tray
                // icon. want grows by one line per step, so after two steps it is
                // "qr.html\nremote.html?mode=pc\n", and each click must append exactly its own
                // page.
                foreach (var item in new[] { "openItem|qr.html", "remoteItem|remote.html?mode=pc", "pluginsItem|plugins.html", "settingsItem|settings.html", "|qr.html" })
                {
                    var f = item.Split('|');
                    if (f[0].Length > 0) d.App.Click(f[0]); else d.App.DoubleClick();
                    want += f[1] + "\n";
                    Deck.Until(() => d.Opened == want);
                }
            }
        }

        [Fact]
        public void RestartStartsANewServerAndQuitEndsTheLauncher()
        {
            using (var d = Running(new Deck(), false, "--autostart"))
            {
                d.App.Click("restartItem");
                // Restart sends quit to the first server and starts a second one: two ready lines,
                // one quit and two start lines from the launcher.
                Deck.Until(() => d.Count(Ready) == 2);
                Assert.Equal(1, d.Count("command: quit"));
                Assert.Equal(2, d.Count("[launcher] 서버 시작"));
                d.App.Click("quitItem");
                Assert.True(d.App.Ended(10000));
                // Quit from the menu sends quit to the second server as well, and the tray icon is
                // already hidden when the message loop ends.
                Assert.Equal(2, d.Count("command: quit"));
                Assert.False(d.App.TrayVisible);
            }
        }

        [Fact]
        public void ACrashingServerIsRestartedUntilItFailsThreeTimesQuickly()
        {
            var d = new Deck();
            // This server exits with 3 before any ready line. The launcher gives up after three
            // such failures and shows a balloon, and the 3-second wait shows that no fourth start
            // follows.
            d.Server("echo crashing; exit 3");
            using (d.Start(false, "--autostart"))
            {
                Deck.Until(() => d.App.Balloons.Contains("The OBS Deck server keeps stopping: Check server.log"));
                Thread.Sleep(3000);
                Assert.Equal(3, d.Count("[launcher] 서버 시작"));
                Assert.Equal(3, d.Count("[launcher] 서버 종료 (code 3)"));
            }
            // A server that was ready before it exits is restarted each time.
            d = new Deck();
            // Saying ready before each exit keeps the launcher restarting; four starts with no
            // balloon show that the give-up rule counts only servers that never became ready.
            d.Server(SayReady + "exit 3");
            using (d.Start(false, "--autostart"))
            {
                Deck.Until(() => d.Count("[launcher] 서버 시작") == 4);
                Assert.Equal("", d.App.Balloons);
            }
        }

        [Fact]
        public void AFatalServerErrorIsShownAndNotRestarted()
        {
            var d = new Deck();
            var taken = new TcpListener(IPAddress.Loopback, d.Port);
            taken.Start();
            try
            {
                using (d.Start(false, "--autostart"))
                {
                    var alert = d.App.Answer(true);
                    Assert.StartsWith("Port " + d.Port + " can't be used", alert);
                    Assert.Contains("After fixing the cause, choose [Restart]", alert);
                    Thread.Sleep(3000);
                    Assert.Equal(1, d.Count("[launcher] 서버 시작"));
                    Assert.Contains("[launcher] 서버 종료 (code 1)", d.Log);
                }
            }
            finally { taken.Stop(); }
        }

        [Fact]
        public void TheLanguageComesFromDotEnvAndFollowsTheServer()
        {
            // The extra APP_LANG=ja comes after the Deck's APP_LANG=en, and the later line wins,
            // so the menu starts in Japanese.
            using (var d = Running(new Deck("APP_LANG=ja\n"), false, "--autostart"))
            {
                Assert.StartsWith("OBS Deck を開く (接続QR)|CHZZKリモコン", d.App.Menu);
                d.Get("lang?value=ko");
                Deck.Until(() => d.App.Menu.StartsWith("OBS Deck 열기 (접속 QR)|치지직 리모컨"));
                Assert.Equal("OBS Deck v1.0.0 · 포트 " + d.Port, d.App.Tooltip);
                Assert.Contains("APP_LANG=ko", d.Data(".env"));
            }
        }

        [Fact]
        public void ANoticeIsShownAndItsClickOpensTheSettings()
        {
            using (var d = Running(new Deck(), false, "--autostart"))
            {
                // The notice route passes the URL-decoded title and text; Inside records each
                // balloon as "title: text".
                d.Get("notice?title=Heads%20up&text=Plugin%20updated");
                Deck.Until(() => d.App.Balloons == "Heads up: Plugin updated");
                d.App.BalloonClick();
                Deck.Until(() => d.Opened == "settings.html\n");
            }
        }
        [Fact]
        public void AnUpdateIsOfferedConfirmedAndItsInstallerRun()
        {
            var d = new Deck();
            var setup = Path.Combine(d.Root, "setup.sh");
            Deck.Script(setup, "echo \"$*\" >> '" + d.Root + "/setup.args'");
            File.AppendAllText(Path.Combine(d.DataDir, ".env"), "UPDATE_VERSION=2.0.0\nUPDATE_IMPORTANT=1\nUPDATE_FILE=" + setup + "\n");
            using (Running(d, false, "--autostart"))
            {
                Deck.Until(() => d.App.Balloons == "Important update v2.0.0: Click to install. (Tray menu → Install new version)");
                Assert.Contains("|Install new version (v2.0.0)|", d.App.Menu);
                d.App.Click("updateItem");
                // Cancelling the confirmation sends nothing to the server; install-update is
                // counted once below, after the balloon click and OK.
                Assert.StartsWith("Install OBS Deck v2.0.0?", d.App.Answer(false));
                d.App.BalloonClick();
                Assert.StartsWith("Install OBS Deck v2.0.0?", d.App.Answer(true));
                Deck.Until(() => File.Exists(Path.Combine(d.Root, "setup.args")));
                Assert.Equal("/SILENT /SP- /NOCANCEL /NORESTART /UPDATE /LANG=english\n", File.ReadAllText(Path.Combine(d.Root, "setup.args")));
                Assert.Equal(1, d.Count("command: install-update"));
                Assert.Contains("Downloading the new version: The installer opens when the download finishes.", d.App.Balloons);
                Assert.Contains("[launcher] v2.0.0 설치 프로그램 실행", d.Log);
                // The script exits with 0, so after a further second install-cancelled must still
                // not have been sent.
                Thread.Sleep(1000);
                Assert.DoesNotContain("install-cancelled", d.Log);
            }
        }

        [Fact]
        public void AnUpdateThatIsNotInstalledIsReportedToTheServer()
        {
            var d = new Deck();
            var setup = Path.Combine(d.Root, "setup.sh");
            File.AppendAllText(Path.Combine(d.DataDir, ".env"), "UPDATE_VERSION=2.0.0\nUPDATE_FILE=" + setup + "\n");
            using (Running(d, false, "--autostart"))
            {
                // The installer file is missing.
                Deck.Until(() => d.App.Menu.Contains("|Install new version (v2.0.0)|"));
                d.App.Click("updateItem");
                d.App.Answer(true);
                Deck.Until(() => d.Count("command: install-cancelled") == 1);
                Deck.Until(() => d.App.Balloons.Contains("Couldn't update: The installer file wasn't found.\nNew version v2.0.0: "));
                // The installer ends with another code than 0.
                Deck.Script(setup, "exit 1");
                d.App.Click("updateItem");
                d.App.Answer(true);
                Deck.Until(() => d.Count("command: install-cancelled") == 2);
                Deck.Until(() => d.App.Balloons.Contains("Update not installed: Setup was cancelled or didn't finish. (code 1)"));
            }
            // A second "install" while the installer runs is ignored.
            d = new Deck();
            Deck.Script(setup = Path.Combine(d.Root, "setup.sh"), "echo run >> '" + d.Root + "/setup.runs'; sleep 2");
            var install = "@@OBSDECK install\\t" + setup + "\\t2.0.0\\n";
            // Right after ready this server says install twice. The installer sleeps 2 seconds, so
            // the second install arrives while the first run is still going, and only one run and
            // one log line may appear.
            d.Server(SayReady + "printf '" + install + install + "'\n" + TakeCommands);
            using (Running(d, false, "--autostart"))
            {
                Deck.Until(() => File.Exists(Path.Combine(d.Root, "setup.runs")));
                Thread.Sleep(1000);
                Assert.Equal("run\n", File.ReadAllText(Path.Combine(d.Root, "setup.runs")));
                Assert.Equal(1, d.Count("설치 프로그램 실행"));
            }
        }

        [Fact]
        public void AfterAnUpdateABalloonSaysSoAndItsClickOpensTheConnectionPage()
        {
            using (var d = Running(new Deck(), false, "--updated"))
            {
                Deck.Until(() => d.App.Balloons == "OBS Deck updated to v1.0.0: You're now on the new version. Your settings were kept.");
                Thread.Sleep(1000);
                Assert.Equal("", d.Opened);
                d.App.BalloonClick();
                Deck.Until(() => d.Opened == "qr.html\n");
            }
        }

        [Fact]
        public void ManageInstallationRunsTheSetupOnceAndReportsAMissingOne()
        {
            using (var d = Running(new Deck(), false, "--autostart"))
            {
                var setup = Path.Combine(d.AppDir, "maintenance", "OBSDeck-Setup.exe");
                Func<Process[]> running = () => Array.FindAll(Process.GetProcesses(), p =>
                {
                    try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' ').Contains(setup + " /MODIFY /LANG=english"); }
                    catch (Exception) { return false; }
                });
                d.Get("modify");
                Deck.Until(() => running().Length == 1);
                d.Get("modify");
                Deck.Until(() => d.Count("@@OBSDECK modify") == 2);
                Thread.Sleep(1000);
                Assert.Single(running());
                Assert.Equal(1, d.Count("[launcher] 설치 관리 실행"));
                var wizard = running()[0];
                wizard.Kill();
                // Its /proc entry goes once Mono has reaped it, and only then does the launcher see it ended.
                Deck.Until(() => !Directory.Exists("/proc/" + wizard.Id));
                // Once the maintenance folder is deleted, a further modify must end in the balloon
                // for a missing file.
                Directory.Delete(Path.GetDirectoryName(setup), true);
                d.Get("modify");
                Deck.Until(() => d.App.Balloons == "Couldn't open Manage installation: The installation manager file wasn't found. Please reinstall OBS Deck.");
            }
        }

        [Fact]
        public void InstanceIniNamesTheInstanceItsDataFolderAndRunName()
        {
            const string ini = "Name=Second\nDataDir=mydata\nRunName=Deck two\n";
            // The script server prints the environment and working directory it was started with,
            // then acts as a normal server.
            const string server = "echo \"run=$OBSDECK_RUN_NAME launcher=$OBSDECK_LAUNCHER exe=$OBSDECK_LAUNCHER_EXE data=$OBSDECK_DATA_DIR node=$NODE_OPTIONS cwd=$(pwd)\"\n"
                + SayReady + TakeCommands;
            using (var first = Running(new Deck(), true, "--autostart"))
            {
                var d = new Deck();
                File.WriteAllText(Path.Combine(d.AppDir, "instance.ini"), ini);
                d.Server(server);
                // A null DataVariable unsets OBSDECK_DATA_DIR, so the data folder comes from
                // DataDir=mydata, which is taken relative to the app folder.
                d.DataVariable = null;
                Environment.SetEnvironmentVariable("NODE_OPTIONS", "--inspect");
                using (d.Start(true, "--autostart"))
                {
                    var data = Path.Combine(d.AppDir, "mydata");
                    var log = Path.Combine(data, "logs", "server.log");
                    Deck.Until(() => File.Exists(log) && File.ReadAllText(log).Contains(Ready));
                    // NODE_OPTIONS was set to --inspect in this process but reaches the server
                    // empty, and the server's working directory is the data folder. A carriage
                    // return follows the echoed line in the log.
                    Assert.Matches("run=Deck two launcher=1 exe=/.+\\.exe data=" + data + " node= cwd=" + data + "\r", File.ReadAllText(log));
                    // Its own mutex and events: it runs beside the first, and --quit ends it alone.
                    Assert.Equal(0, d.App.Main("--quit"));
                    Assert.True(d.App.Ended(10000));
                    Assert.False(first.App.Ended(0));
                }
                Environment.SetEnvironmentVariable("NODE_OPTIONS", null);
            }
            // OBSDECK_DATA_DIR wins over DataDir.
            var e = new Deck();
            File.WriteAllText(Path.Combine(e.AppDir, "instance.ini"), ini);
            // This Deck keeps OBSDECK_DATA_DIR set, and no mydata folder appears.
            using (Running(e, false, "--autostart"))
                Assert.False(Directory.Exists(Path.Combine(e.AppDir, "mydata")));
        }

        [Fact]
        public void ALargeLogBecomesTheOldLog()
        {
            var d = new Deck();
            var logs = Directory.CreateDirectory(Path.Combine(d.DataDir, "logs")).FullName;
            File.WriteAllText(Path.Combine(logs, "server.old.log"), "older");
            // The old log is one byte over 2 MiB (2 × 1,048,576 + 1). After the start it has
            // replaced "older" as server.old.log with its full size, and a fresh server.log holds
            // only this run's lines.
            File.WriteAllText(Path.Combine(logs, "server.log"), new string('x', 2097153));
            using (Running(d, false, "--autostart"))
            {
                Assert.Equal(2097153, new FileInfo(Path.Combine(logs, "server.old.log")).Length);
                Assert.True(new FileInfo(Path.Combine(logs, "server.log")).Length < 4096);
            }
        }
    }
}
