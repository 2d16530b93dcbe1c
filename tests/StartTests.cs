/*
 * Checks what the form shows before any session: where the server address comes from, the language
 * switch, the health report's numbering, and which addresses Relay accepts. Tests run one at a
 * time, by the assembly attribute below, since Window sets process-wide environment variables and
 * static message-box state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriviNo
{
    public class StartTests
    {
        [Fact]
        public void OpensWithSavedSettingsElseDefaultsElseDownloadMarker()
        {
            // Settings lines are the server address, then the language code.
            using (var w = new Window("https://help.example", "en"))
            {
                Assert.Equal("https://help.example", w.Field("Support server").Text);
                Assert.Equal("No session open.", w.Line("No session"));
            }
            // With no settings file the form opens in Vietnamese with the loopback server as its
            // default.
            using (var w = new Window())
            {
                Assert.Equal("http://127.0.0.1:4782", w.Field("Máy chủ hỗ trợ").Text);
                Assert.True(w.Find<Button>("Tạo phiên").Enabled);
            }
            // Windows keeps a downloaded file's origin in this Zone.Identifier stream beside the
            // executable, and the form reads its HostUrl line.
            string marker = Application.ExecutablePath + ":Zone.Identifier";
            try
            {
                File.WriteAllLines(marker, new[] { "[ZoneTransfer]", "ZoneId=3", "HostUrl=https://files.example/RemoteFix-Desktop.exe" });
                // A HostUrl naming the executable at the root of its site gives that site's
                // origin, with the path dropped.
                using (var w = new Window())
                    Assert.Equal("https://files.example", w.Field("Máy chủ hỗ trợ").Text);
                // Not the exact executable path: ignored.
                File.WriteAllLines(marker, new[] { "HostUrl=https://files.example/old/RemoteFix-Desktop.exe" });
                using (var w = new Window())
                    Assert.Equal("http://127.0.0.1:4782", w.Field("Máy chủ hỗ trợ").Text);
            }
            finally { File.Delete(marker); }
        }

        [Fact]
        public void LanguageButtonRetitlesAndSaves()
        {
            using (var w = new Window("https://help.example"))
            {
                // The English button saves at once: the file becomes the server line, then en.
                w.Click("English");
                Assert.True(w.Find<Button>("Start session").Enabled);
                Assert.Equal("https://help.example" + Environment.NewLine + "en" + Environment.NewLine, w.Settings);
                // Switching back retitles the labels in Vietnamese and saves vi as the last line.
                w.Click("Tiếng Việt");
                Assert.Equal("Chưa mở phiên.", w.Line("Chưa"));
                Assert.EndsWith("vi" + Environment.NewLine, w.Settings);
            }
        }

        [Fact]
        public void HealthReportNumbersTwelveRowsThroughFailures()
        {
            string[] rows = HealthReport.Collect().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            string[] names = { "Windows build", "CPU", "RAM", "System disk", "Active network", "Startup", "Update service", "Restart after update", "Print spooler", "Windows Audio", "DNS Client", "System errors" };
            // Each row up to its first colon must read as number, dot and name, numbered 1 to 12
            // in this order.
            Assert.Equal(names.Select((name, i) => (i + 1) + ". " + name), rows.Select(row => row.Substring(0, row.IndexOf(':'))));
            // No Windows service manager here, so that probe fails and the next row is still 8.
            Assert.Equal("7. Update service: Unavailable", rows[6]);
        }

        [Fact]
        public void RelayTakesOnlyABareHttpsOriginOrLoopbackHttp()
        {
            // Accepted: an https origin with an optional port and trailing slash, surrounding
            // spaces trimmed, and http only for a loopback host.
            foreach (string ok in new[] { "https://help.example", "https://help.example:8443/", " http://127.0.0.1:4782 ", "http://localhost:1" })
                new Relay(ok).Dispose();
            // Rejected: http to another host, a path, user info, a query, a fragment or no scheme;
            // Assert.Throws passes only for exactly Exception, not a subclass.
            foreach (string bad in new[] { "http://help.example", "https://help.example/api", "https://user@help.example", "https://help.example/?a=1", "https://help.example/#top", "help.example" })
                Assert.Throws<Exception>(() => new Relay(bad));
        }
    }
}
