using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OBSDeck.Tests
{
    /// <summary>
    /// One run of the launcher the way a user starts it: a copy of the app folder (bin/, with the
    /// server stand-in and maintenance/), a data folder whose .env holds a free PORT, and an AppDomain of
    /// its own over that copy, so Instance and Lang start fresh. Pages are seen through Mono's shell
    /// execute, which runs a URL as a path under the working directory: an executable there records them.
    /// </summary>
    public sealed class Deck : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string[] Pages = { "qr.html", "remote.html?mode=pc", "plugins.html", "settings.html" };
        public readonly string Root, AppDir, DataDir;
        public readonly int Port;
        /// <summary>What OBSDECK_DATA_DIR is set to at Start; null leaves it unset.</summary>
        public string DataVariable;
        public Inside App;

        public Deck(string env = "")
        {
            Root = Path.Combine(Path.GetTempPath(), "obsdeck-test-" + Guid.NewGuid().ToString("N"));
            AppDir = Path.Combine(Root, "app");
            DataDir = Path.Combine(Root, "data");
            Copy(Bin, AppDir);
            Directory.CreateDirectory(DataDir);
            DataVariable = DataDir;
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            File.WriteAllText(Path.Combine(DataDir, ".env"), "APP_LANG=en\nPORT=" + Port + "\n" + env);
            var pages = Path.Combine(Root, "cwd", "http:", "localhost:" + Port);
            Directory.CreateDirectory(pages);
            foreach (var p in Pages)
                Script(Path.Combine(pages, p), "echo '" + p + "' >> '" + Path.Combine(Root, "pages") + "'");
        }

        /// <summary>Writes a shell script with its run bit, such as a misbehaving server or installer.</summary>
        public static void Script(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x '" + path + "'").WaitForExit();
        }

        /// <summary>Puts a script of its own in place of the server stand-in.</summary>
        public void Server(string body) { Script(Path.Combine(AppDir, "OBSDeck-Server.exe"), body); }

        /// <summary>Starts the launcher on a UI thread: through Program's entry point, or, with
        /// main false, as Program joins it (a TrayApp run by Application.Run), so its menu can be used.</summary>
        public Deck Start(bool main, params string[] args)
        {
            Environment.SetEnvironmentVariable("OBSDECK_DATA_DIR", DataVariable);
            Environment.CurrentDirectory = Path.Combine(Root, "cwd");
            var domain = AppDomain.CreateDomain(Path.GetFileName(Root), null, new AppDomainSetup { ApplicationBase = AppDir });
            App = (Inside)domain.CreateInstanceAndUnwrap(typeof(Inside).Assembly.FullName, typeof(Inside).FullName);
            App.Run(main, args);
            return this;
        }

        public string Data(string file)
        {
            var path = Path.Combine(DataDir, file);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public string Log { get { return Data(Path.Combine("logs", "server.log")); } }
        public int Count(string text) { return Log.Split(new[] { text }, StringSplitOptions.None).Length - 1; }
        public string Opened { get { var p = Path.Combine(Root, "pages"); return File.Exists(p) ? File.ReadAllText(p) : ""; } }

        public string Get(string route)
        {
            using (var web = new WebClient()) return web.DownloadString("http://localhost:" + Port + "/" + route);
        }

        public static void Until(Func<bool> done, [CallerLineNumber] int line = 0)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < 20000, "timed out at line " + line);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (App != null && !App.Ended(0)) App.Stop();
            Environment.CurrentDirectory = Path.GetTempPath();
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }

    /// <summary>The launcher's side of a Deck: lives in its AppDomain and works its UI thread.</summary>
    public sealed class Inside : MarshalByRefObject
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly List<string> balloons = new List<string>();
        TrayApp app;
        NotifyIcon tray;
        SynchronizationContext ui;
        Thread thread;
        int exitCode = -1;
        bool trayVisible = true;

        public void Run(bool main, string[] args)
        {
            var started = new ManualResetEvent(false);
            thread = new Thread(delegate ()
            {
                if (main)
                {
                    started.Set();
                    exitCode = (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
                    return;
                }
                app = new TrayApp(Array.IndexOf(args, "--autostart") >= 0, Array.IndexOf(args, "--updated") >= 0);
                tray = (NotifyIcon)typeof(TrayApp).GetField("tray", Private).GetValue(app);
                tray.BalloonTipShown += delegate { balloons.Add(tray.BalloonTipTitle + ": " + tray.BalloonTipText); };
                ui = SynchronizationContext.Current;
                started.Set();
                using (app)
                {
                    Application.Run(app);
                    trayVisible = tray.Visible;
                }
            });
            thread.IsBackground = true; // a launcher a failed test leaves in a message box doesn't keep the run alive
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            started.WaitOne(20000);
        }

        /// <summary>Another launch in this process, through the entry point, as Program runs it.</summary>
        public int Main(params string[] args)
        {
            var other = new Inside();
            other.Run(true, args);
            other.Ended(20000);
            return other.exitCode;
        }

        public bool Ended(int ms) { return thread.Join(ms); }

        public void Stop()
        {
            if (app != null) Click("quitItem");
            else Main("--quit");
            Ended(10000);
        }

        public int ExitCode { get { return exitCode; } }
        public string Tooltip { get { return On(() => tray.Text); } }
        /// <summary>Whether the tray icon was still shown when the message loop ended.</summary>
        public bool TrayVisible { get { return trayVisible; } }
        public string Balloons { get { return On(() => string.Join("\n", balloons)); } }

        public string Menu
        {
            get
            {
                return On(delegate
                {
                    var texts = new List<string>();
                    foreach (ToolStripItem i in tray.ContextMenuStrip.Items)
                        if (i.Text.Length > 0 && i.Available) texts.Add(i.Text);
                    return string.Join("|", texts);
                });
            }
        }

        public void Click(string item)
        {
            ui.Post(delegate { ((ToolStripItem)typeof(TrayApp).GetField(item, Private).GetValue(app)).PerformClick(); }, null);
        }

        public void BalloonClick() { Raise("OnBalloonTipClicked"); }
        public void DoubleClick() { Raise("OnDoubleClick"); }

        void Raise(string method)
        {
            ui.Post(delegate { typeof(NotifyIcon).GetMethod(method, Private).Invoke(tray, new object[] { EventArgs.Empty }); }, null);
        }

        /// <summary>Waits for the launcher's message box, answers it with OK or Cancel and returns its text.</summary>
        public string Answer(bool ok)
        {
            for (int n = 0; n < 200; n++)
            {
                foreach (Form f in Application.OpenForms)
                {
                    var text = f.GetType().GetProperty("UIAMessage", Private);
                    if (text == null || !f.Visible) continue;
                    string said = null;
                    f.Invoke((MethodInvoker)delegate
                    {
                        said = (string)text.GetValue(f);
                        foreach (Control c in f.Controls)
                            if (c is Button && c.Text == (ok ? "OK" : "Cancel")) ((Button)c).PerformClick();
                    });
                    return said;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        string On(Func<string> f)
        {
            string r = null;
            ui.Send(delegate { r = f(); }, null);
            return r;
        }

        public override object InitializeLifetimeService() { return null; }
    }
}
