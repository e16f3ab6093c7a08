/*
 * Tests Lang directly in the test's AppDomain. Init reads APP_LANG from a folder's .env, falling
 * back to the UI culture, here ja-JP. Set switches only to a different known language, and T and
 * SetupName follow the current code. Lang is static and shared by these tests, so each one sets
 * the language it depends on.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace OBSDeck.Tests
{
    /// <summary>The language rules the tray menu rests on (J10), in the test's own AppDomain.</summary>
    public class LangTests
    {
        /// <summary>
        /// Cases: export, spaces, quotes and a trailing comment are all accepted, a region is
        /// dropped (en-US gives en), and the last line wins, even when it is empty. An unknown key,
        /// an unknown value or a value starting with # falls back to ja.
        /// </summary>
        [Theory]
        [InlineData("APP_LANG=en", "en")]
        [InlineData("export APP_LANG = 'ko' # note", "ko")]
        [InlineData("APP_LANG=\"en\"", "en")]
        [InlineData("APP_LANG=en # note", "en")]
        [InlineData("APP_LANG=en-US", "en")]
        [InlineData("APP_LANG=ko\nAPP_LANG=en", "en")]
        [InlineData("APP_LANG=en\nAPP_LANG=", "ja")]
        [InlineData("APP_LANGUAGE=en", "ja")]
        [InlineData("APP_LANG=secret", "ja")]
        [InlineData("APP_LANG=#en", "ja")]
        [InlineData(null, "ja")]
        public void AppLangInDotEnvElseTheOsLanguage(string env, string code)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            if (env != null) File.WriteAllText(Path.Combine(dir, ".env"), env + "\n");
            var ui = Thread.CurrentThread.CurrentUICulture;
            // With the UI culture at ja-JP, an expected "ja" shows that .env gave no usable
            // language.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
            try
            {
                Lang.Init(dir);
                Assert.Equal(code, Lang.Code);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = ui;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SetChangesOnlyToAnotherKnownLanguage()
        {
            // Set returns false when the code is already current, and earlier tests may have left
            // ja current.
            Assert.True(Lang.Set("ja") || Lang.Code == "ja");
            Assert.False(Lang.Set("ja"));
            Assert.False(Lang.Set("fr"));
            // Case and an underscore region are accepted, so EN_gb becomes en.
            Assert.True(Lang.Set("EN_gb"));
            Assert.Equal("en", Lang.Code);
        }

        [Fact]
        public void TextAndSetupNameFollowTheLanguage()
        {
            Lang.Set("ja");
            Assert.Equal("終了", Lang.T("menu.quit"));
            Assert.Equal("japanese", Lang.SetupName);
            Lang.Set("ko");
            Assert.Equal("korean", Lang.SetupName);
            Lang.Set("en");
            Assert.Equal("english", Lang.SetupName);
            // An unknown key comes back unchanged.
            Assert.Equal("no.such.key", Lang.T("no.such.key"));
        }
    }
}
