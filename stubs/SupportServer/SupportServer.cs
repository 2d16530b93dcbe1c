// Stand-in for the support server (the website with technicians, wallets and an AI model), which is
// not part of this repository. It keeps real session state in memory and answers the client's /api/
// routes from it, plus the technician's /tech/ routes that drive each job. No AI model: a plain event
// says what image was received.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PriviNo.Stubs
{
    sealed class SupportServer
    {
        sealed class Session
        {
            internal string Id, Pin, Token, Phase = "waiting", Name = "", Ended, Frame = "", Image = "";
            internal Dictionary<string, object> Request, Answer;
            internal Wallet Wallet;
            internal int Stage, Frames, Keys;
            internal bool Screen, Sharing;
            // An event's sequence number is its position in the list, counted from 1.
            internal readonly List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>(), Repairs = new List<Dictionary<string, object>>();
        }

        sealed class Wallet { internal string Name; internal int Coins; internal bool Vip; }

        // An error reply: its HTTP status and the "error" text that Relay reads.
        sealed class Refused : Exception { internal readonly int Status; internal Refused(int status, string text) : base(text) { Status = status; } }

        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, Wallet> wallets = new Dictionary<string, Wallet>();
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
        readonly Random random = new Random();

        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:4782/";
            Start(prefix);
            Console.WriteLine("Support server stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        internal static HttpListener Start(string prefix)
        {
            var server = new SupportServer();
            server.listener.Prefixes.Add(prefix);
            server.listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server.listener;
        }

        // One request at a time, so the state needs no lock. Stopping the listener ends the loop.
        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) when (!listener.IsListening) { return; }
                int status = 200;
                object reply;
                try
                {
                    string body, path = context.Request.Url.AbsolutePath;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var data = json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
                    string auth = context.Request.Headers["Authorization"] ?? "";
                    if (path.StartsWith("/api/")) reply = Client(path.Substring(5), auth.StartsWith("Bearer ") ? auth.Substring(7) : "", data);
                    else if (path.StartsWith("/tech/")) reply = Technician(path.Substring(6), data);
                    else throw new Refused(404, "Unknown route.");
                }
                catch (Refused ex) { status = ex.Status; reply = new { error = ex.Message }; }
                catch (Exception ex) { status = 400; reply = new { error = ex.Message }; }
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        object Client(string route, string token, Dictionary<string, object> data)
        {
            if (route == "new")
            {
                var created = new Session { Id = Digits(9), Pin = Digits(6), Token = Guid.NewGuid().ToString("N") };
                sessions[created.Id] = created;
                return new { id = created.Id, pin = created.Pin, token = created.Token };
            }
            Session s = sessions.Values.FirstOrDefault(x => x.Token == token);
            if (s == null || s.Ended != null) throw new Refused(410, s == null ? "No such session." : s.Ended);
            switch (route)
            {
                case "rotate":
                    Need(s.Phase == "waiting", "The code changes only while waiting for a technician.");
                    s.Pin = Digits(6);
                    return new { pin = s.Pin };
                case "state":
                    return new
                    {
                        phase = s.Phase, name = s.Name, request = s.Request, stage = s.Stage, screen = s.Screen, seq = s.Events.Count,
                        profile = s.Wallet == null ? null : new { name = s.Wallet.Name, coins = s.Wallet.Coins, vip_available = s.Wallet.Vip },
                        events = s.Events.Skip(Convert.ToInt32(data["after"]))
                    };
                case "accept":
                    Need(s.Phase == "pending", "No connection is waiting for approval.");
                    if ((bool)data["approved"]) { s.Phase = "active"; Log(s, s.Name + " is connected."); }
                    else End(s, "The customer declined the connection.");
                    return new { };
                case "answer":
                    Need(s.Request != null && Convert.ToString(data["key"]) == (string)s.Request["key"], "No open request has that key.");
                    string kind = (string)s.Request["kind"], image = Convert.ToString(data["image"]), size = Pixels(image);
                    bool approved = (bool)data["approved"];
                    int charged = Convert.ToInt32(data["charged"]);
                    // An approved quote is paid from the linked wallet; without enough coins nothing changes.
                    if (approved && kind == "quote")
                    {
                        Need(s.Wallet != null && s.Wallet.Coins >= charged, "Link a wallet with enough coins first.");
                        s.Wallet.Coins -= charged;
                        s.Stage = Convert.ToInt32(s.Request["level"]);
                    }
                    s.Answer = new Dictionary<string, object> { { "kind", kind }, { "approved", approved }, { "charged", approved ? charged : 0 }, { "payload", data["payload"] }, { "image", size } };
                    Log(s, "Request " + kind + (approved ? " approved" : " declined") + (approved && kind == "quote" ? ": level " + s.Stage + ", " + charged + " coins charged." : "."));
                    if (approved && kind == "vision")
                    {
                        s.Image = image;
                        Log(s, "AI", "Stand-in, no model: received a " + size + " screen image for \"" + s.Request["text"] + "\".");
                    }
                    s.Request = null;
                    return new { };
                case "repair-result":
                    s.Repairs.Add(new Dictionary<string, object> { { "key", data["key"] }, { "ok", data["ok"] } });
                    Log(s, "Repair " + data["key"] + ((bool)data["ok"] ? " succeeded." : " failed."));
                    return new { };
                case "share":
                    s.Sharing = (bool)data["enabled"];
                    Log(s, s.Sharing ? "Screen sharing on." : "Screen sharing off.");
                    return new { };
                case "frame":
                    Need(s.Sharing, "Screen sharing is off.");
                    s.Frame = Convert.ToString(data["image"]);
                    s.Frames++;
                    return new { };
                case "link":
                    Wallet wallet;
                    Need(wallets.TryGetValue(Convert.ToString(data["code"]).Trim(), out wallet), "Unknown wallet link code.");
                    s.Wallet = wallet;
                    Log(s, "Wallet " + wallet.Name + " linked.");
                    return new { };
                case "unlink":
                    s.Wallet = null;
                    Log(s, "Wallet unlinked.");
                    return new { };
                case "chat":
                    string text = Convert.ToString(data["text"]).Trim();
                    Need(text != "", "The message is empty.");
                    Log(s, "Customer", text);
                    return new { };
                case "end":
                    End(s, "The customer ended the session.");
                    return new { };
            }
            throw new Refused(404, "Unknown route.");
        }

        object Technician(string route, Dictionary<string, object> data)
        {
            // A new wallet is unpaid; only the caller's own coins or vip credit it.
            if (route == "wallet")
            {
                string code = Digits(8);
                wallets[code] = new Wallet { Name = Convert.ToString(data["name"]), Coins = data.ContainsKey("coins") ? Convert.ToInt32(data["coins"]) : 0, Vip = data.ContainsKey("vip") && (bool)data["vip"] };
                return new { code };
            }
            Session s;
            if (!sessions.TryGetValue(Convert.ToString(data["id"]), out s)) throw new Refused(404, "No session has that ID.");
            if (route == "session")
                return new
                {
                    phase = s.Phase, stage = s.Stage, sharing = s.Sharing, frames = s.Frames, frame = Pixels(s.Frame), answer = s.Answer, repairs = s.Repairs,
                    coins = s.Wallet == null ? (int?)null : s.Wallet.Coins, events = s.Events
                };
            Need(s.Ended == null, "The session has ended.");
            switch (route)
            {
                case "connect":
                    Need(s.Phase == "waiting" && Convert.ToString(data["pin"]) == s.Pin, "Wrong ID or code.");
                    s.Phase = "pending";
                    s.Name = Convert.ToString(data["name"]);
                    Log(s, s.Name + " asks to connect.");
                    return new { };
                case "request":
                    string kind = Convert.ToString(data["kind"]);
                    Need(s.Phase == "active", "The customer has not allowed the connection.");
                    Need(new[] { "quote", "diagnostic", "vision", "dns", "settings", "assist" }.Contains(kind), "Unknown request kind.");
                    // Only a quote names a new level; every other kind stays at the current stage, so nothing is charged.
                    s.Request = new Dictionary<string, object>
                    {
                        { "key", "r" + ++s.Keys }, { "kind", kind }, { "level", kind == "quote" ? Convert.ToInt32(data["level"]) : s.Stage },
                        { "panel", Optional(data, "panel") }, { "panelTitle", Optional(data, "panelTitle") }, { "text", Optional(data, "text") }
                    };
                    return s.Request;
                case "chat":
                    Log(s, s.Name, Convert.ToString(data["text"]));
                    return new { };
                case "screen":
                    s.Screen = (bool)data["on"];
                    return new { };
                case "end":
                    End(s, s.Name + " ended the session.");
                    return new { };
            }
            throw new Refused(404, "Unknown route.");
        }

        void End(Session s, string reason)
        {
            Log(s, reason);
            s.Ended = reason;
            s.Phase = "ended";
            s.Request = null;
            s.Sharing = false;
        }

        static void Need(bool ok, string text) { if (!ok) throw new Refused(400, text); }

        static void Log(Session s, string text) { Log(s, "Server", text); }

        static void Log(Session s, string who, string text) { s.Events.Add(new Dictionary<string, object> { { "who", who }, { "text", text } }); }

        static string Optional(Dictionary<string, object> data, string key) { return data.ContainsKey(key) ? Convert.ToString(data[key]) : ""; }

        string Digits(int count) { return string.Concat(Enumerable.Range(0, count).Select(i => random.Next(i == 0 ? 1 : 0, 10))); }

        // The pixel size of a base64 JPEG, read with System.Drawing; empty when there is none.
        static string Pixels(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return "";
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(base64))))
                return image.Width + "x" + image.Height;
        }
    }
}
