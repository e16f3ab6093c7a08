using System.IO;
using Xunit;

namespace OBSDeck.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartRunsTheServerAndOpensTheConnectionPage()
        {
            using (var d = new Deck().Start(false))
            {
                Deck.Until(() => d.Opened.Contains("qr.html"));
                Assert.Contains("[launcher] 서버 시작 (pid ", d.Log);
                Assert.Contains("@@OBSDECK ready\t" + d.Port + "\t1.0.0", d.Log);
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
    }
}
