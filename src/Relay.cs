/*
 * Sends JSON POST requests to routes under one validated base address and returns each reply as a
 * dictionary. Failed replies become exceptions, and a 410 Gone status is raised as SessionClosed
 * so callers can tell it apart. Once Token is set, every later request carries it as a bearer
 * header.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PriviNo
{
    sealed class Relay : IDisposable
    {
        readonly Uri address; internal string Token;
        /// <summary>
        /// Redirects are not followed, so a 3xx reply reaches the status check as a failure.
        /// </summary>
        readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };

        internal Relay(string text)
        {
            Uri candidate;
            if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out candidate) || candidate.Scheme != Uri.UriSchemeHttps && (candidate.Scheme != Uri.UriSchemeHttp || !candidate.IsLoopback) || candidate.AbsolutePath != "/" || candidate.UserInfo != "" || candidate.Query != "" || candidate.Fragment != "")
                throw new Exception("Dùng địa chỉ HTTPS của máy chủ hoặc HTTP trên localhost.");
            address = candidate; http.Timeout = TimeSpan.FromSeconds(10);
        }

        internal async Task<Dictionary<string, object>> Post(string route, object data)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(address, "api/" + route)))
            {
                if (!string.IsNullOrEmpty(Token)) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
                request.Content = new StringContent(json.Serialize(data), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request))
                {
                    // An error reply names its error under an "error" key; one that doesn't, such as a
                    // redirect or gateway page, is reported by its status.
                    string reply = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        object error = null;
                        // JavaScriptSerializer throws ArgumentException on invalid JSON, so a
                        // non-JSON body falls back to the status text, such as "502 Bad Gateway".
                        try { var failure = json.DeserializeObject(reply) as Dictionary<string, object>; if (failure != null) failure.TryGetValue("error", out error); } catch (ArgumentException) { }
                        string text = Convert.ToString(error ?? (int)response.StatusCode + " " + response.ReasonPhrase);
                        if (response.StatusCode == HttpStatusCode.Gone) throw new SessionClosed(text);
                        throw new Exception(text);
                    }
                    // A successful reply is expected to be a JSON object.
                    return json.Deserialize<Dictionary<string, object>>(reply);
                }
            }
        }
        public void Dispose() { http.Dispose(); }
    }

    sealed class SessionClosed : Exception { internal SessionClosed(string s) : base(s) { } }
}
