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
        const string Ready = "@@OBSDECK ready\t";

        static Deck Running(Deck d, bool main = false, params string[] args)
        {
            d.Start(main, args);
            Deck.Until(() => d.Log.Contains(Ready));
            return d;
        }

        [Fact]
        public void StartRunsTheServerAndOpensTheConnectionPage()
        {
            using (var d = new Deck().Start(false))
            {
                Deck.Until(() => d.Opened.Contains("qr.html"));
                Assert.Contains("[launcher] 서버 시작 (pid ", d.Log);
                Assert.Contains(Ready + d.Port + "\t1.0.0", d.Log);
                Assert.Equal("OBS Deck v1.0.0 · Port " + d.Port, d.App.Tooltip);
                Assert.Equal("Open OBS Deck (connection QR)|CHZZK remote|Plugins|Settings|Open log folder|Restart|Quit", d.App.Menu);
            }
        }

        [Fact]
        public void MissingServerIsReportedAndTheLauncherQuits()
        {
            var d = new Deck();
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
                Thread.Sleep(1000);
                Assert.Equal("", d.Opened);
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
                Assert.Equal(0, d.App.Main("--quit")); // none runs now
            }
        }

        [Fact]
        public void MenuAndDoubleClickOpenThePagesAtTheServersPort()
        {
            using (var d = Running(new Deck(), false, "--autostart"))
            {
                string want = "";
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
                Deck.Until(() => d.Count(Ready) == 2);
                Assert.Equal(1, d.Count("command: quit"));
                Assert.Equal(2, d.Count("[launcher] 서버 시작"));
                d.App.Click("quitItem");
                Assert.True(d.App.Ended(10000));
                Assert.Equal(2, d.Count("command: quit"));
                Assert.False(d.App.TrayVisible);
            }
        }

        [Fact]
        public void ACrashingServerIsRestartedUntilItFailsThreeTimesQuickly()
        {
            var d = new Deck();
            Deck.Script(Path.Combine(d.AppDir, "OBSDeck-Server.exe"), "echo crashing; exit 3");
            using (d.Start(false, "--autostart"))
            {
                Deck.Until(() => d.App.Balloons.Contains("The OBS Deck server keeps stopping: Check server.log"));
                Thread.Sleep(3000);
                Assert.Equal(3, d.Count("[launcher] 서버 시작"));
                Assert.Equal(3, d.Count("[launcher] 서버 종료 (code 3)"));
            }
            // A server that was ready before it exits is restarted each time.
            d = new Deck();
            Deck.Script(Path.Combine(d.AppDir, "OBSDeck-Server.exe"), "printf '" + Ready + "1\\t1.0.0\\n'; exit 3");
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
                d.Get("notice?title=Heads%20up&text=Plugin%20updated");
                Deck.Until(() => d.App.Balloons == "Heads up: Plugin updated");
                d.App.BalloonClick();
                Deck.Until(() => d.Opened == "settings.html\n");
            }
        }
    }
}
