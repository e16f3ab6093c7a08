/*
 * Runs the tray manager once per session behind a named mutex. A second launch instead signals the
 * running manager through a named event to come forward. With --quit, it signals the running
 * manager to exit and waits for the mutex to be freed.
 */
using System;
using System.Threading;

namespace OBSDeck
{
    internal static class Program
    {
        // 인스턴스 식별값은 Instance.cs 의 한 자리에서 정한다.
        internal static readonly string MutexName = "Local\\OBSDeck.Launcher.v2" + Instance.Name;
        internal static readonly string ActivateName = MutexName + ".Activate";
        internal static readonly string QuitName = MutexName + ".Quit";

        [STAThread]
        static int Main(string[] args)
        {
            if (HasArg(args, "--quit")) return QuitRunning();
            bool created;
            using (var mutex = new Mutex(true, MutexName, out created))
            {
                if (!created)
                {
                    Signal(ActivateName);
                    return 0;
                }
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                using (var app = new TrayApp(HasArg(args, "--autostart"), HasArg(args, "--updated")))
                {
                    System.Windows.Forms.Application.Run(app);
                }
                mutex.ReleaseMutex();
            }
            return 0;
        }

        // 실행 중인 매니저에 종료를 알리고, Mutex 가 풀릴 때까지 최대 10초 기다린다.
        static int QuitRunning()
        {
            // If the quit event can't be opened, nothing is waited for and 0 is returned.
            if (!Signal(QuitName)) return 0;
            using (var mutex = new Mutex(false, MutexName))
            {
                try
                {
                    if (!mutex.WaitOne(10000)) return 1;
                    mutex.ReleaseMutex();
                }
                catch (AbandonedMutexException)
                {
                    // Abandoned means the holder ended without releasing the mutex; this wait
                    // still took ownership, so it is released here.
                    mutex.ReleaseMutex();
                }
            }
            return 0;
        }

        static bool Signal(string name)
        {
            // OpenExisting throws when no event has that name, and any failure becomes false.
            try
            {
                using (var ev = EventWaitHandle.OpenExisting(name))
                    ev.Set();
                return true;
            }
            catch (Exception) { return false; }
        }

        static bool HasArg(string[] args, string name)
        {
            foreach (var a in args)
                if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
