/*
 * Provides Windows helpers for the tray icon, launching URLs and per-user login autostart, plus a
 * hidden window that receives close and session-end messages. MakeStatusIcon draws a coloured dot
 * over the icon from LoadAppIcon. OpenAppWindow tries msedge.exe, found by FindEdge, and otherwise
 * falls back to OpenUrl. IsAutostartEnabled and SetAutostart read and write the same per-user Run
 * value. MessageWindow turns WM_CLOSE and a confirmed WM_ENDSESSION into one CloseRequested event.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OBSDeck
{
    // Small Win32 helpers: icons, URL launching, login autostart.
    internal static class Native
    {
        /// <summary>
        /// Per-user Run key: its values are commands launched when this user logs in.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "OBSDeck";

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static string Version { get { return Application.ProductVersion; } }

        public static Icon LoadAppIcon()
        {
            // Looks up the embedded resource by its manifest name; a null stream means no such
            // resource and triggers the fallback.
            using (var s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("OBSDeck.app.ico"))
            {
                if (s != null) return new Icon(s);
            }
            // Returns a clone of the shared system icon, so the caller gets its own object to
            // dispose.
            return (Icon)SystemIcons.Application.Clone();
        }

        // Composite the app icon with a coloured status dot (bottom-right).
        public static Icon MakeStatusIcon(Icon baseIcon, Color light)
        {
            // Sized to the system small-icon size, which is usually 16x16 at 100% scaling.
            var size = SystemInformation.SmallIconSize;
            using (var bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var icon = new Icon(baseIcon, size))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.DrawIcon(icon, new Rectangle(0, 0, size.Width, size.Height));
                    // On a 16x16 icon, cx = cy = 10.96 and r = 2.8, so the dot covers 8.16 to
                    // 13.76 on each axis, about 5.6 pixels across, in the bottom-right.
                    float cx = size.Width * 0.685f, cy = size.Height * 0.685f;
                    float r = size.Width * 0.175f;
                    using (var brush = new SolidBrush(light))
                        g.FillEllipse(brush, cx - r, cy - r, r * 2f, r * 2f);
                }
                // GetHicon makes an unmanaged icon handle; finally always releases it with
                // DestroyIcon, and the caller receives the clone rather than the FromHandle
                // wrapper.
                IntPtr h = bmp.GetHicon();
                try { return (Icon)Icon.FromHandle(h).Clone(); }
                finally { DestroyIcon(h); }
            }
        }

        // Borderless app window (Edge --app). Falls back to the browser if Edge is missing or fails to start.
        public static void OpenAppWindow(string url, int width, int height)
        {
            string edge = FindEdge();
            if (edge != null)
            {
                try
                {
                    // A double quote becomes %22 so the URL cannot end the quoted --app argument
                    // early; a null URL becomes empty.
                    string safeUrl = (url ?? "").Replace("\"", "%22");
                    Process.Start(new ProcessStartInfo(edge,
                        "--app=\"" + safeUrl + "\" --window-size=" + width + "," + height)
                        { UseShellExecute = false });
                    return;
                }
                catch (Exception) { }
            }
            // Reached when msedge.exe is not found or Process.Start throws.
            OpenUrl(url);
        }

        public static void OpenUrl(string url)
        {
            // Shell execute opens the URL with the system's default handler; any failure is
            // ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        private static string FindEdge()
        {
            // The current user's App Paths entry is checked before the machine-wide one.
            RegistryKey[] roots = { Registry.CurrentUser, Registry.LocalMachine };
            foreach (var root in roots)
            {
                try
                {
                    RegistryKey app = root.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
                    if (app != null)
                    {
                        using (app)
                        {
                            // Reads the key's default (unnamed) value, and accepts it only if it
                            // names a file that exists.
                            string path = app.GetValue(null) as string;
                            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) return path;
                        }
                    }
                }
                catch (Exception) { }
            }
            // Falls back to the standard install folder under both Program Files folders, the x86
            // one first.
            string[] bases = {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            };
            foreach (var b in bases)
            {
                // Skips any special folder that resolves to an empty string.
                if (string.IsNullOrEmpty(b)) continue;
                string p = System.IO.Path.Combine(b, @"Microsoft\Edge\Application\msedge.exe");
                if (System.IO.File.Exists(p)) return p;
            }
            return null;
        }

        public static bool IsAutostartEnabled()
        {
            try
            {
                // Only checks that the value exists; the command stored in it is not compared with
                // the current executable path.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue(RunValue) != null;
            }
            catch (Exception) { return false; }
        }

        public static void SetAutostart(bool enabled)
        {
            // CreateSubKey opens the Run key, or creates it if it is missing.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enabled)
                    k.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" --autostart");
                else
                    k.DeleteValue(RunValue, false);
            }
        }
    }

    // Hidden off-screen window that turns close and session-end messages into CloseRequested.
    internal sealed class MessageWindow : Form
    {
        private const int WM_CLOSE = 0x0010;
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;

        public event EventHandler CloseRequested;

        public MessageWindow()
        {
            Text = "OBSDeck_LauncherWindow";
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Placed far off-screen at 1x1 so it is never visibly shown.
            Location = new System.Drawing.Point(-32000, -32000);
            Size = new System.Drawing.Size(1, 1);
            // Forces the native handle to exist now, so the window can receive messages without
            // ever being shown.
            CreateHandle();
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_QUERYENDSESSION:
                    // Returning 1 allows the session to end; shutdown is not blocked.
                    m.Result = (IntPtr)1;
                    return;
                case WM_ENDSESSION:
                    // A non-zero WParam means the session really is ending; zero means the end was
                    // cancelled, so nothing is raised.
                    if (m.WParam != IntPtr.Zero) RaiseClose();
                    m.Result = IntPtr.Zero;
                    return;
                case WM_CLOSE:
                    // Raises the event without calling the base handler, so the form itself does
                    // not close on WM_CLOSE.
                    RaiseClose();
                    return;
            }
            base.WndProc(ref m);
        }

        private void RaiseClose()
        {
            // Copies the delegate before the null check, so a handler removed in between cannot
            // cause a null call.
            var h = CloseRequested;
            if (h != null) h(this, EventArgs.Empty);
        }
    }
}
