/*
 * Drives the Desktop form through Window, one job per test, while Window.Tech plays the technician
 * against the support server that Window starts in this process. Each test builds a fresh Window,
 * acts on its controls, then checks both what the form shows and what the server kept, which it
 * reads back through the /tech/session route. Every wait goes through Window.Until, which pumps
 * messages for up to ten seconds and returns false on timeout, so each wait that matters sits
 * inside Assert.True. Message boxes are answered through Window.Modal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace PriviNo
{
    // Each job through the window as Main shows it, with the technician played against the stand-in.
    public class SessionTests
    {
        /// <summary>
        /// The server's record of repair results, one dictionary with key and ok per repair-result
        /// post, in the order they arrived.
        /// </summary>
        static IList Repairs(Window w) { return (IList)w.Session()["repairs"]; }

        /// <summary>
        /// The linked wallet's coins; the unboxing throws if no wallet is linked, since the session
        /// route then gives null for coins.
        /// </summary>
        static int Coins(Window w) { return (int)w.Session()["coins"]; }

        [Fact]
        public void StartShowsIdAndCodeThatCopyAndRotateUse()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Start();
                // The ID shows as three groups of three digits; Start joins them into Id, so the
                // copied text checked below has no spaces in the ID.
                Assert.Matches(@"^ID \d{3} \d{3} \d{3}   ·   Code \d{6}$", w.Line("ID "));
                w.Click("Copy ID and code");
                Assert.Equal("ID: " + w.Id + "  /  Code: " + w.Pin, Clipboard.GetText());
                w.Click("Rotate code");
                // A rotate gives a fresh six-digit code, and the wait passes once the shown line
                // stops ending with the old one.
                Assert.True(Window.Until(() => !w.Line("ID ").EndsWith(w.Pin)));
                // Connecting with the code read off the screen passes only if the server holds
                // that new code: a refusal comes back as status 400, which makes WebClient throw.
                Window.Tech("connect", new { id = w.Id, pin = w.Line("ID ").Split(' ').Last(), name = "Tom" });
            }
        }

        /// <summary>
        /// Two windows: in the first the technician is let in, in the second turned away.
        /// </summary>
        [Fact]
        public void TechnicianIsAllowedOrDeclined()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Start();
                Window.Tech("connect", new { id = w.Id, pin = w.Pin, name = "Tom" });
                Assert.True(Window.Until(() => w.Line("Tom wants") == "Tom wants to connect to this PC."));
                w.Click("Allow");
                Assert.True(Window.Until(() => w.Line("Connected to") == "Connected to Tom"));
                // Once connected, the ID line no longer shows a code and the chat box opens.
                Assert.DoesNotContain("Code", w.Line("ID "));
                Assert.True(w.Field("Message to technician").Enabled);
                Assert.Equal("active", w.Session()["phase"]);
            }
            using (var w = new Window(Window.Server, "en"))
            {
                w.Start();
                Window.Tech("connect", new { id = w.Id, pin = w.Pin, name = "Tom" });
                Assert.True(Window.Until(() => w.Find<Button>("Decline").Visible));
                // Declining ends the session on the server, so the form returns to its idle line
                // and the ID line disappears.
                w.Click("Decline");
                Assert.True(Window.Until(() => w.Line("No session open.") != "" && w.Line("ID ") == ""));
                Assert.Equal("ended", w.Session()["phase"]);
            }
        }

        [Fact]
        public void ChatGoesBothWaysAndEachLineShowsOnce()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                TextBox draft = w.Field("Message to technician"), feed = w.Field("Session log & chat");
                draft.Text = "Hello";
                w.Click("Send message");
                // Waits for the first send to finish; a second send started while it runs would be
                // ignored and the test would miss a line.
                w.Idle();
                draft.Text = "With Enter";
                // OnKeyDown is protected, so reflection calls it to press Enter in the draft box
                // without a real keystroke.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(draft, new object[] { new KeyEventArgs(Keys.Return) });
                Assert.True(Window.Until(() => feed.Text.Contains("Customer › With Enter")));
                Assert.Equal("", draft.Text);
                var said = w.Events().Where(e => (string)e["who"] == "Customer").Select(e => e["text"]);
                // The server kept exactly the two customer lines, in order, so neither send was
                // lost or doubled.
                Assert.Equal(new object[] { "Hello", "With Enter" }, said);
                Window.Tech("chat", new { id = w.Id, text = "First" });
                Assert.True(Window.Until(() => feed.Text.Contains("Tom › First")));
                Window.Tech("chat", new { id = w.Id, text = "Second" });
                Assert.True(Window.Until(() => feed.Text.Contains("Tom › Second")));
                // The form polls the state again and again; a single match shows the first line
                // was not added a second time when the next one arrived.
                Assert.Single(Regex.Matches(feed.Text, "Tom › First"));
            }
        }

        /// <summary>
        /// Worked charges: a wallet of 100 coins at stage 0. A quote to 30 charges 30, leaving 70;
        /// a quote to 50 charges only the rise, 20, leaving 50; a VIP wallet with no coins pays 0
        /// to rise from 50 to 80.
        /// </summary>
        [Fact]
        public void QuoteChargesTheRiseOrNothingWithVip()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                w.Link((string)Window.Tech("wallet", new { name = "Lan", coins = 100 })["code"]);
                Assert.True(Window.Until(() => w.Line("Lan") == "Lan · 100 coins"));
                w.Request("quote", 30);
                Assert.Equal("Raise service level to 30 coins. Charge now: 30 coins.", w.Line("Raise"));
                w.Click("Allow");
                // The wait ends when the form disables unlinking, which it does once the first
                // paid quote has gone through.
                Assert.True(Window.Until(() => !w.Find<Button>("Unlink wallet").Enabled));
                w.Request("quote", 50);
                Assert.EndsWith("Charge now: 20 coins.", w.Line("Raise"));
                w.Click("Allow");
                Assert.True(Window.Until(() => (int)w.Session()["stage"] == 50));
                // 100 − 30 − 20 = 50 coins, taken from the wallet by the server's answer route.
                Assert.Equal(50, Coins(w));
                w.Link((string)Window.Tech("wallet", new { name = "Vip", vip = true })["code"]);
                Assert.True(Window.Until(() => w.Line("Vip") == "Vip · 0 coins"));
                w.Request("quote", 80);
                Assert.EndsWith("Charge now: 0 coins.", w.Line("Raise"));
                w.Click("Allow");
                Assert.True(Window.Until(() => (int)w.Session()["stage"] == 80));
                // A charge of 0 passes the server's check, since 0 coins is enough for it.
                Assert.Equal(0, Coins(w));
            }
        }

        [Fact]
        public void HealthReportIsSentOnAllowAndAutomaticallyWhenChecked()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                w.Request("diagnostic");
                w.Click("Allow");
                // The server keeps the answer's payload text; it stays empty until the form has
                // answered.
                Assert.True(Window.Until(() => (w.Answered("payload") as string ?? "") != ""));
                string[] rows = ((string)w.Answered("payload")).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                // Twelve rows, one per health item, the last numbered 12.
                Assert.Equal(12, rows.Length);
                Assert.StartsWith("12. System errors: ", rows[11]);
                // With the box checked the second request is answered with no click; the server
                // logs the same approved line for each answer, hence a count of two.
                w.Find<CheckBox>("Auto-approve the 12-item health report for this session").Checked = true;
                Window.Tech("request", new { id = w.Id, kind = "diagnostic" });
                Assert.True(Window.Until(() => w.Events().Count(e => (string)e["text"] == "Request diagnostic approved.") == 2));
            }
        }

        [Fact]
        public void VisionSendsTheScreenScaledToAtMost1024()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                // The question travels in the request's text field and appears at the end of the
                // prompt.
                w.Request("vision", text: "Why is it slow?");
                Assert.EndsWith("for this question: Why is it slow?", w.Line("Send one full"));
                w.Click("Allow");
                // The server keeps only the image's pixel size, written as width x height.
                Assert.True(Window.Until(() => (w.Answered("image") as string ?? "") != ""));
                int[] size = ((string)w.Answered("image")).Split('x').Select(int.Parse).ToArray();
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                // The longer side must equal the screen's longer side capped at 1024: a 1920x1080
                // screen gives 1024, while a screen no larger than 1024 is sent at full size.
                Assert.Equal(Math.Min(1024, Math.Max(screen.Width, screen.Height)), size.Max());
            }
        }

        /// <summary>
        /// The ipconfig that runs is found first in the stubs folder, which Window's static
        /// constructor puts at the front of PATH.
        /// </summary>
        [Fact]
        public void DnsRepairRunsIpconfig()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                w.Request("dns");
                Assert.Equal("Allow Windows to clear this PC's DNS resolver cache?", w.Line("Allow Windows"));
                w.Click("Allow");
                Assert.True(Window.Until(() => Repairs(w).Count == 1));
                Assert.Equal(true, ((Dictionary<string, object>)Repairs(w)[0])["ok"]);
            }
        }

        [Fact]
        public void SettingsPagesAndQuickAssistFallBackHere()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                // A settings request names a page by panel and gives a title for the prompt.
                w.Request("settings", panel: "sound", panelTitle: "Sound");
                Assert.Equal("Open this Windows Settings page for you to review: Sound", w.Line("Open this"));
                w.Click("Allow");
                w.Request("settings", panel: "registry", panelTitle: "Registry");
                w.Click("Allow");
                // Each settings request ends in one repair result, and here both are recorded as
                // failed.
                Assert.True(Window.Until(() => Repairs(w).Count == 2));
                Assert.All(Repairs(w).Cast<Dictionary<string, object>>(), r => Assert.Equal(false, r["ok"]));
                w.Request("assist");
                // The assist request shows a message box; Modal clicks OK and returns its text,
                // and the stored kind shows the form then answered the request.
                Assert.Equal("Press Win + Ctrl + Q or install Quick Assist from Microsoft Store.", Window.Modal(DialogResult.OK, () => w.Click("Allow")));
                Assert.Equal("assist", w.Answered("kind"));
            }
        }

        [Fact]
        public void SharingAsksThenSendsFramesWhileWatchedUntilStopped()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                // Sharing first asks in a yes/no box; answering No must leave sharing off on the
                // server.
                Assert.Equal("Share your entire primary screen with Tom?", Window.Modal(DialogResult.No, () => w.Click("Share primary screen")));
                Assert.Equal(false, w.Session()["sharing"]);
                Window.Modal(DialogResult.Yes, () => w.Click("Share primary screen"));
                Assert.True(Window.Until(() => (bool)w.Session()["sharing"]));
                // The server's frame route counts frames and refuses them while sharing is off;
                // the technician's screen switch starts the watching that makes the form send
                // them.
                Window.Tech("screen", new { id = w.Id, on = true });
                Assert.True(Window.Until(() => (int)w.Session()["frames"] > 0));
                w.Click("Stop screen sharing");
                Assert.True(Window.Until(() => !(bool)w.Session()["sharing"]));
            }
        }

        /// <summary>
        /// Three windows, one per way to end: the End session button, closing the form, and the
        /// technician's end route.
        /// </summary>
        [Fact]
        public void SessionEndsByButtonByClosingOrByTechnician()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                w.Click("End session");
                // After ending, the form must let a new session start.
                Assert.True(Window.Until(() => (string)w.Session()["phase"] == "ended" && w.Find<Button>("Start session").Enabled));
            }
            using (var w = new Window(Window.Server, "en"))
            {
                w.Start();
                // Closing the form ends the session on the server even when no technician has
                // joined.
                w.Form.Close();
                Assert.True(Window.Until(() => w.Form.IsDisposed));
                Assert.Equal("ended", w.Session()["phase"]);
            }
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                Window.Tech("end", new { id = w.Id });
                Assert.True(Window.Until(() => w.Line("No session open.") != ""));
                // The server logs the technician's name with the reason, and the form copies that
                // line into its log box.
                Assert.Contains("Tom ended the session.", w.Field("Session log & chat").Text);
            }
        }

        /// <summary>
        /// Declines and refusals leave coins and stage as they were, and a lost server shows as a
        /// connection error.
        /// </summary>
        [Fact]
        public void RefusalsAndErrorsChangeNothing()
        {
            using (var w = new Window(Window.Server, "en"))
            {
                w.Connect();
                w.Link((string)Window.Tech("wallet", new { name = "Lan", coins = 100 })["code"]);
                w.Request("quote", 40);
                w.Click("Decline");
                Assert.True(Window.Until(() => w.Answered("approved") is bool));
                // A declined answer is stored with approved false and a charge of 0, so the wallet
                // keeps its 100 coins and the stage stays 0.
                Assert.Equal(false, w.Answered("approved"));
                Assert.Equal(100, Coins(w));
                Assert.Equal(0, w.Session()["stage"]);
                // An unknown link code is refused, its text reaches a message box, and the coins
                // are untouched.
                Assert.Equal("Unknown wallet link code.", Window.Modal(DialogResult.OK, () => w.Link("00000000")));
                Assert.Equal(100, Coins(w));
                // Sending with an empty draft gives the refusal text as well.
                Assert.Equal("The message is empty.", Window.Modal(DialogResult.OK, () => w.Click("Send message")));
            }
            string address;
            // A server of its own, so stopping it leaves the shared Server running for the other
            // tests.
            using (System.Net.HttpListener server = Window.Serve(out address))
            using (var w = new Window(address, "en"))
            {
                w.Start();
                server.Stop();
                // With the server gone the form's next call fails and it shows a line beginning
                // Connection error.
                Assert.True(Window.Until(() => w.Line("Connection error: ") != ""));
            }
        }
    }
}
