/*
 * Picks the manager's UI language (ko, en or ja) from APP_LANG in the data folder's .env or,
 * failing that, the OS display language, and looks up translated strings for it. Init sets the
 * starting code and Set switches it later. T and F read that one shared field to choose a column
 * of the translation table, so whichever of Init or Set ran last decides the language for every
 * later lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace OBSDeck
{
    // 매니저(트레이·메뉴·말풍선) 언어. 설정 APP_LANG 을 따르고, 비어 있으면 OS 표시
    // 언어를 따른다. 전환도 같은 설정으로(TrayApp).
    internal static class Lang
    {
        /// <summary>
        /// Stays "ko" until Init or Set runs, and any value stored here has already been normalized
        /// to one of the three codes.
        /// </summary>
        static string code = "ko";              // 'ko' | 'en' | 'ja'

        internal static string Code { get { return code; } }

        // 설정 파일의 APP_LANG(ko · en · ja) 또는 OS 언어로 시작한다. 다른 값은
        // 비밀번호 같은 실수로 넣은 줄을 언어로 오인하지 않도록 무시한다.
        internal static void Init(string dataDir)
        {
            var v = Normalize(ReadEnvLang(dataDir));
            if (v == null)
            {
                // Only an OS language of ko or ja is kept; every other OS language falls back to
                // en, not to the ko default.
                var os = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                v = os == "ko" ? "ko" : os == "ja" ? "ja" : "en";
            }
            code = v;
        }

        // 언어를 바꿨으면 true.
        internal static bool Set(string value)
        {
            var v = Normalize(value);
            // Unknown values and the current language leave code untouched, so true means the
            // language actually changed.
            if (v == null || v == code) return false;
            code = v;
            return true;
        }

        // ko · en · ja 로 자른다. 알 수 없으면 null.
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // Region suffixes are cut at the first '-' or '_', so "en-US" becomes "en" and "JA_jp"
            // becomes "ja"; a separator at index 0 is not cut, so "-en" fails the check and yields
            // null.
            var s = value.Trim().ToLowerInvariant();
            var cut = s.IndexOfAny(new[] { '-', '_' });
            if (cut > 0) s = s.Substring(0, cut);
            if (s != "ko" && s != "en" && s != "ja") return null;
            return s;
        }

        internal static string SetupName
        {
            // Any code other than en or ja, including the ko default, maps to "korean".
            get { return code == "en" ? "english" : code == "ja" ? "japanese" : "korean"; }
        }

        // 키가 없으면 키 문자열을 그대로 돌려준다.
        internal static string T(string key)
        {
            string[] tr;
            if (!Table.TryGetValue(key, out tr)) return key;
            // The column index follows the table's order: Korean 0, English 1, Japanese 2.
            var i = code == "en" ? 1 : code == "ja" ? 2 : 0;
            return tr[i];
        }

        internal static string F(string key, params object[] args)
        {
            // The found text, or the key itself when it is missing, is the format string, so the
            // table's {0}/{1} markers take args; a brace that is not a valid placeholder makes
            // string.Format throw a FormatException.
            return string.Format(T(key), args);
        }

        // 데이터 폴더 .env 의 APP_LANG 값을 읽는다. 여러 줄이면 마지막 값을 쓴다.
        private static string ReadEnvLang(string dataDir)
        {
            string value = null;
            try
            {
                var env = Path.Combine(dataDir, ".env");
                if (!File.Exists(env)) return null;
                foreach (var ln in File.ReadAllLines(env, Encoding.UTF8))
                {
                    var t = ln.Trim();
                    // A shell-style "export " prefix is dropped before matching.
                    if (t.StartsWith("export ", StringComparison.Ordinal)) t = t.Substring(7).TrimStart();
                    if (!t.StartsWith("APP_LANG", StringComparison.Ordinal)) continue;
                    var rest = t.Substring("APP_LANG".Length).TrimStart();
                    // Requiring '=' right after the name (spaces allowed) keeps keys such as
                    // APP_LANGUAGE from matching.
                    if (!rest.StartsWith("=", StringComparison.Ordinal)) continue;
                    var v = rest.Substring(1).Trim();
                    // A value opening with ", ' or ` runs to the next matching quote, so
                    // APP_LANG="ja" # note gives ja; with no closing quote, everything after the
                    // opening quote is kept.
                    if (v.Length > 0 && (v[0] == '"' || v[0] == '\'' || v[0] == '`'))
                    {
                        var end = v.IndexOf(v[0], 1);
                        v = end > 0 ? v.Substring(1, end - 1) : v.Substring(1);
                    }
                    else
                    {
                        // Unquoted values end at '#', so APP_LANG=en # comment gives en after
                        // trimming.
                        var hash = v.IndexOf('#');
                        if (hash >= 0) v = v.Substring(0, hash);
                    }
                    // Each matching line overwrites value, so the last APP_LANG wins; it can be
                    // empty, which Normalize treats as unset.
                    value = v.Trim();
                }
            }
            catch (Exception) { }
            return value;
        }

        /// <summary>
        /// Each entry lists Korean, English and Japanese in that order, matching the index in T; an
        /// array shorter than three makes T throw for the missing column.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            { "menu.open",       new[] { "OBS Deck 열기 (접속 QR)", "Open OBS Deck (connection QR)", "OBS Deck を開く (接続QR)" } },
            { "menu.remote",     new[] { "치지직 리모컨", "CHZZK remote", "CHZZKリモコン" } },
            { "menu.plugins",    new[] { "플러그인", "Plugins", "プラグイン" } },
            { "menu.settings",   new[] { "설정", "Settings", "設定" } },
            { "menu.update",     new[] { "새 버전 설치", "Install new version", "新しいバージョンをインストール" } },
            { "menu.updateVersion", new[] { "새 버전 설치 (v{0})", "Install new version (v{0})", "新しいバージョンをインストール (v{0})" } },
            { "menu.logs",       new[] { "로그 폴더 열기", "Open log folder", "ログフォルダーを開く" } },
            { "menu.restart",    new[] { "다시 시작", "Restart", "再起動" } },
            { "menu.quit",       new[] { "종료", "Quit", "終了" } },
            { "tooltip",         new[] { "OBS Deck v{0} · 포트 {1}", "OBS Deck v{0} · Port {1}", "OBS Deck v{0} · ポート {1}" } },
            { "server.missing",  new[] { "OBSDeck-Server.exe 파일이 없어요. OBS Deck을 다시 설치해 주세요.", "OBSDeck-Server.exe is missing. Please reinstall OBS Deck.", "OBSDeck-Server.exe が見つかりません。OBS Deck を再インストールしてください。" } },
            { "server.startFailed", new[] { "OBS Deck 서버를 시작하지 못했어요.\n\n{0}", "Couldn't start the OBS Deck server.\n\n{0}", "OBS Deck サーバーを起動できませんでした。\n\n{0}" } },
            { "server.fatal",    new[] { "{0}\n\n원인을 해결한 뒤 트레이 아이콘 메뉴의 [다시 시작]을 눌러 주세요.\n접속 포트가 겹치면 빈 포트를 자동으로 찾아요. 포트 · PIN은 켜진 뒤 트레이 메뉴 → [설정]에서 바꿀 수 있어요.", "{0}\n\nAfter fixing the cause, choose [Restart] from the tray icon menu.\nIf the connection port is already in use, a free port is found automatically. Port and PIN can be changed under tray menu → [Settings] once OBS Deck is running.", "{0}\n\n原因を解決してから、トレイアイコンのメニューで [再起動] を選んでください。\n接続ポートが使用中の場合は、空いているポートを自動で探します。ポートと PIN は、起動後にトレイメニュー → [設定] で変更できます。" } },
            { "server.crashTitle", new[] { "OBS Deck 서버가 계속 멈춰요", "The OBS Deck server keeps stopping", "OBS Deck サーバーが停止を繰り返しています" } },
            { "server.crashText", new[] { "로그 폴더의 server.log 를 확인해 주세요. (눌러서 열기)", "Check server.log in the log folder. (Click to open)", "ログフォルダーの server.log を確認してください。(クリックで開く)" } },
            { "updated.title",   new[] { "OBS Deck v{0} 업데이트 완료", "OBS Deck updated to v{0}", "OBS Deck を v{0} にアップデートしました" } },
            { "updated.text",    new[] { "새 버전으로 바뀌었어요. 설정은 그대로예요.", "You're now on the new version. Your settings were kept.", "新しいバージョンになりました。設定はそのままです。" } },
            { "update.important", new[] { "중요 업데이트 v{0}", "Important update v{0}", "重要なアップデート v{0}" } },
            { "update.new",      new[] { "새 버전 v{0}", "New version v{0}", "新しいバージョン v{0}" } },
            { "update.text",     new[] { "눌러서 설치할 수 있어요. (트레이 메뉴 → 새 버전 설치)", "Click to install. (Tray menu → Install new version)", "クリックするとインストールできます。(トレイメニュー → 新しいバージョンをインストール)" } },
            { "update.confirm",  new[] { "OBS Deck v{0} 을(를) 설치할까요?\n\n새 버전을 내려받아 설치하는 동안 잠깐 꺼졌다가 다시 켜져요. 설정은 그대로예요.", "Install OBS Deck v{0}?\n\nOBS Deck downloads the new version, closes briefly while it installs, and then starts again. Your settings are kept.", "OBS Deck v{0} をインストールしますか？\n\n新しいバージョンをダウンロードしてインストールする間、一時的に終了してから再び起動します。設定はそのままです。" } },
            { "update.downloadingTitle", new[] { "새 버전 내려받는 중", "Downloading the new version", "新しいバージョンをダウンロード中" } },
            { "update.downloadingText", new[] { "다 받으면 설치 프로그램이 열려요.", "The installer opens when the download finishes.", "ダウンロードが終わるとインストーラーが開きます。" } },
            { "update.failedTitle", new[] { "업데이트하지 못했어요", "Couldn't update", "アップデートできませんでした" } },
            { "update.fileMissing", new[] { "설치 파일을 찾지 못했어요.", "The installer file wasn't found.", "インストールファイルが見つかりません。" } },
            { "update.uacCancelled", new[] { "관리자 권한 확인을 취소했어요.", "The administrator permission prompt was cancelled.", "管理者権限の確認がキャンセルされました。" } },
            { "update.setupCancelled", new[] { "설치를 취소했거나 끝내지 못했어요. (code {0})", "Setup was cancelled or didn't finish. (code {0})", "セットアップがキャンセルされたか、完了しませんでした。(code {0})" } },
            { "update.notInstalledTitle", new[] { "업데이트하지 않았어요", "Update not installed", "アップデートされませんでした" } },
            { "maintenance.failedTitle", new[] { "설치 관리를 열지 못했어요", "Couldn't open Manage installation", "インストールの管理を開けませんでした" } },
            { "maintenance.missing", new[] { "설치 관리 파일을 찾지 못했어요. OBS Deck을 다시 설치해 주세요.", "The installation manager file wasn't found. Please reinstall OBS Deck.", "インストール管理用のファイルが見つかりません。OBS Deck を再インストールしてください。" } },
        };
    }
}
