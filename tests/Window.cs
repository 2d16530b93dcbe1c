using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PriviNo
{
    // Shows Desktop as Main does, with its settings in a fresh folder, and plays the technician
    // against the support-server stand-in, which runs in this process on a free loopback port.
    sealed class Window : IDisposable
    {
        internal static readonly string Server;
        internal readonly Desktop Form;
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // The lines of settings.txt; none writes no file.
        internal Window(params string[] settings)
        {
            Directory.CreateDirectory(folder);
            if (settings.Length > 0) File.WriteAllLines(Path.Combine(folder, "settings.txt"), settings);
            Environment.SetEnvironmentVariable("STUDIO_PREFERENCES", folder);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new Desktop();
            Form.Show();
            boxes.Tick += Answer;
            boxes.Start();
        }

        internal string Settings { get { return File.ReadAllText(Path.Combine(folder, "settings.txt")); } }

        internal T Find<T>(string text) where T : Control { return All(Form).OfType<T>().First(c => c.Text == text); }

        // The text of the first control whose text starts so, or "".
        internal string Line(string start) { return All(Form).Select(c => c.Text).FirstOrDefault(t => t.StartsWith(start)) ?? ""; }

        // Waits until no button action runs, since Desktop ignores a click meanwhile.
        internal void Idle()
        {
            FieldInfo acting = typeof(Desktop).GetField("acting", BindingFlags.Instance | BindingFlags.NonPublic);
            Until(() => !(bool)acting.GetValue(Form));
        }

        internal void Click(string text)
        {
            Idle();
            Find<Button>(text).PerformClick();
        }

        static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

        // Pumps the message loop until the condition holds or ten seconds pass.
        internal static bool Until(Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
            return done();
        }

        // Every message box is answered at once, so none can block a test; Modal reads the last one.
        static string message;
        static DialogResult answer = DialogResult.OK;
        readonly System.Windows.Forms.Timer boxes = new System.Windows.Forms.Timer { Interval = 100 };

        static void Answer(object sender, EventArgs e)
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is Desktop));
            if (box == null) return;
            // Mono's message box keeps its message in a private string field.
            message = box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)).First(t => !string.IsNullOrEmpty(t) && t != box.Text);
            box.DialogResult = answer;
        }

        // Runs the action, answers the message box it shows, and gives the box's message.
        internal static string Modal(DialogResult reply, Action action)
        {
            message = null;
            answer = reply;
            action();
            Until(() => message != null);
            answer = DialogResult.OK;
            return message;
        }

        internal string Id, Pin;

        // Starts a session and reads its ID and code from "ID ddd ddd ddd   ·   Code pin".
        internal void Start()
        {
            Click("Start session");
            Until(() => Line("ID ").Contains("·"));
            string[] words = Line("ID ").Split(' ');
            Id = words[1] + words[2] + words[3];
            Pin = words.Last();
        }

        internal static Dictionary<string, object> Tech(string route, object data)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return json.Deserialize<Dictionary<string, object>>(web.UploadString(Server + "/tech/" + route, json.Serialize(data)));
        }

        internal Dictionary<string, object> Session() { return Tech("session", new { id = Id }); }

        // What the stand-in kept of the last answer.
        internal object Answered(string key) { var last = (Dictionary<string, object>)Session()["answer"]; return last == null ? null : last[key]; }

        // Opens a technician's request and waits for the window to offer Allow.
        internal void Request(string kind, int level = 0, string panel = "", string panelTitle = "", string text = "")
        {
            Idle();
            Tech("request", new { id = Id, kind, level, panel, panelTitle, text });
            Until(() => Find<Button>("Allow").Visible);
        }

        internal IEnumerable<Dictionary<string, object>> Events() { return ((System.Collections.IEnumerable)Session()["events"]).Cast<Dictionary<string, object>>(); }

        // Links the wallet that a code names, as a customer types and clicks it.
        internal void Link(string code)
        {
            Field("Wallet link code (from the website account menu)").Text = code;
            Click("Link wallet");
        }

        // The text box that follows a label.
        internal TextBox Field(string label)
        {
            Control l = Find<Label>(label);
            return (TextBox)l.Parent.Controls[l.Parent.Controls.GetChildIndex(l) + 1];
        }

        // Starts a session, connects the technician Tom with the shown code, and allows him.
        internal void Connect()
        {
            Start();
            Tech("connect", new { id = Id, pin = Pin, name = "Tom" });
            Until(() => Find<Button>("Allow").Visible);
            Click("Allow");
            Until(() => Find<Button>("Send message").Enabled);
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Close();
            Until(() => Form.IsDisposed);
            boxes.Dispose();
            Directory.Delete(folder, true);
        }

        static Window()
        {
            // stubs/ on PATH, for the ipconfig.exe stand-in.
            string stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Window).Assembly.CodeBase).LocalPath), "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Serve(out Server);
        }

        // Starts a support-server stand-in on a free loopback port.
        internal static HttpListener Serve(out string address)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return Stubs.SupportServer.Start(address + "/");
        }
    }
}
