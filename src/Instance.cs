/*
 * Resolves the manager's instance name, run name and data folder once, in the static constructor,
 * from an optional instance.ini beside the executable, an environment variable and a roaming
 * AppData fallback.
 */
using System;
using System.IO;
using System.Text;

namespace OBSDeck
{
    // 매니저 인스턴스 식별. 소스·공용 산출물에는 기본값만 두고, 인스턴스별 값은
    // 실행 파일 폴더의 instance.ini 가 정한다(매니저는 읽기만 한다).
    internal static class Instance
    {
        internal static readonly string Name;
        internal static readonly string DataDir;
        internal static readonly string RunName;

        static Instance()
        {
            Name = "";
            RunName = "OBSDeck";

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dir = null;

            var cfg = Path.Combine(baseDir, "instance.ini");
            if (File.Exists(cfg))
            {
                foreach (var ln in File.ReadAllLines(cfg, Encoding.UTF8))
                {
                    var eq = ln.IndexOf('=');
                    // Lines with no key before '=' or with an empty value are skipped, keeping the
                    // defaults; a later line for the same key replaces an earlier one.
                    if (eq <= 0) continue;
                    var key = ln.Substring(0, eq).Trim();
                    var val = ln.Substring(eq + 1).Trim();
                    if (val.Length == 0) continue;
                    if (key == "Name") Name = val;
                    else if (key == "DataDir") dir = Path.IsPathRooted(val) ? val : Path.Combine(baseDir, val);
                    else if (key == "RunName") RunName = val;
                }
            }
            // A non-empty OBSDECK_DATA_DIR overrides the file's DataDir and is used as given, not
            // resolved against the executable folder.
            var env = Environment.GetEnvironmentVariable("OBSDECK_DATA_DIR");
            if (!string.IsNullOrEmpty(env)) dir = env;
            DataDir = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                          "OBSDeck");
        }
    }
}
