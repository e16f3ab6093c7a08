// Stand-in for OBSDeck-Server.exe, the separate web server that the launcher (src/TrayApp.cs) runs as
// its child. It is not that server: it does only what the launcher needs to be run and tried. It reads
// <data>/.env, serves plain pages on http://localhost:PORT/, speaks the "@@OBSDECK <state>\t<args>"
// lines on stdout and takes the launcher's commands on stdin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace OBSDeck.Server
{
    internal static class Program
    {
        static readonly object outLock = new object();
        static string envFile;
        static Dictionary<string, string> env;

        static int Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var dataDir = Environment.GetEnvironmentVariable("OBSDECK_DATA_DIR") ?? Environment.CurrentDirectory;
            envFile = Path.Combine(dataDir, ".env");
            env = ReadEnv();
            var port = Get("PORT") ?? "3939";

            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add("http://localhost:" + port + "/");
                listener.Start();
            }
            catch (Exception e)
            {
                Say("fatal", "Port " + port + " can't be used: " + e.Message);
                return 1;
            }
            new Thread(delegate () { Serve(listener); }) { IsBackground = true }.Start();

            Say("ready", port, Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            SayUpdate();

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                Print("command: " + line);
                if (line == "quit") break;
                if (line == "install-update") Say("install", Get("UPDATE_FILE") ?? "", Get("UPDATE_VERSION") ?? "");
                else if (line == "install-cancelled") SayUpdate();
            }
            listener.Close();
            return 0;
        }

        static void SayUpdate()
        {
            var version = Get("UPDATE_VERSION");
            if (version != null) Say("update", version, Get("UPDATE_IMPORTANT") ?? "0");
        }

        static void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                var q = c.Request.QueryString;
                var path = c.Request.Url.AbsolutePath.TrimStart('/');
                string body = "ok";
                if (path == "lang" && !string.IsNullOrEmpty(q["value"]))
                {
                    SetLang(q["value"]);
                    Say("lang", q["value"]);
                }
                else if (path == "notice") Say("notice", q["title"] ?? "", q["text"] ?? "");
                else if (path == "modify") Say("modify");
                else if (path == "qr.html" || path == "remote.html" || path == "plugins.html" || path == "settings.html")
                {
                    body = "<!doctype html><meta charset=\"utf-8\"><title>" + path + "</title><h1>OBS Deck stand-in: " + path
                        + "</h1><p><a href=\"/lang?value=ko\">ko</a> <a href=\"/lang?value=en\">en</a> <a href=\"/lang?value=ja\">ja</a>"
                        + " | <a href=\"/notice?title=Notice&amp;text=Hello\">notice</a> | <a href=\"/modify\">modify</a></p>";
                    c.Response.ContentType = "text/html; charset=utf-8";
                }
                else
                {
                    c.Response.StatusCode = 404;
                    body = "not found";
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                try { c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close(); } catch (Exception) { }
            }
        }

        // APP_LANG=<code> replaces its line in .env, or is added at the end.
        static void SetLang(string code)
        {
            lock (outLock)
            {
                var lines = new List<string>(File.Exists(envFile) ? File.ReadAllLines(envFile) : new string[0]);
                int i = lines.FindIndex(l => l.Trim().StartsWith("APP_LANG=", StringComparison.Ordinal));
                if (i >= 0) lines[i] = "APP_LANG=" + code; else lines.Add("APP_LANG=" + code);
                File.WriteAllLines(envFile, lines.ToArray());
            }
        }

        static Dictionary<string, string> ReadEnv()
        {
            var d = new Dictionary<string, string>();
            if (!File.Exists(envFile)) return d;
            foreach (var ln in File.ReadAllLines(envFile, Encoding.UTF8))
            {
                var eq = ln.IndexOf('=');
                if (eq > 0) d[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
            }
            return d;
        }

        static string Get(string key)
        {
            string v;
            return env.TryGetValue(key, out v) && v.Length > 0 ? v : null;
        }

        static void Say(string state, params string[] args)
        {
            Print("@@OBSDECK " + state + (args.Length > 0 ? "\t" + string.Join("\t", args) : ""));
        }

        static void Print(string line)
        {
            lock (outLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
