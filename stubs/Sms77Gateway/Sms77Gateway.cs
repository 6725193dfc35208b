// Stand-in for the SMS77 HTTP gateway (gateway.sms77.io/api/sms) that NORDEREN.IF.SMS77.sendSMS calls
// and that can't be reached here: an HttpListener on this machine that checks user, API key, number
// and text of each request, answers with the gateway's plain-text return code (100 = sent, 900 =
// wrong user or key, 202 = not a mobile number, 301/305 = to/text missing) and keeps what it sent.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class Sms77Gateway : IDisposable
    {
        public sealed class Sms { public string An, Text, Delay; }

        readonly HttpListener listener = new HttpListener();
        /// <summary>the accounts: user → API key</summary>
        public Dictionary<string, string> Konten { get; } = new Dictionary<string, string>();
        public List<Sms> Gesendet { get; } = new List<Sms>();

        /// <param name="url">the gateway address from the client's setting, e.g. http://127.0.0.1:8077/api/sms</param>
        public Sms77Gateway(string url)
        {
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            Task.Run(() => {
                while (true) {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (Exception) { return; }
                    byte[] antwort = Encoding.ASCII.GetBytes(Antwort(ctx.Request.QueryString));
                    ctx.Response.ContentType = "text/plain";
                    ctx.Response.OutputStream.Write(antwort, 0, antwort.Length);
                    ctx.Response.Close();
                }
            });
        }

        string Antwort(System.Collections.Specialized.NameValueCollection q)
        {
            if (string.IsNullOrEmpty(q["p"])) return "300";
            lock (Konten) if (!Konten.TryGetValue(q["u"] ?? "", out string key) || q["p"] != key) return "900";
            if (string.IsNullOrEmpty(q["to"])) return "301";
            if (string.IsNullOrEmpty(q["text"])) return "305";
            // German mobile numbers only: 015x, 016x, 017x, national or with +49/0049
            if (!Regex.IsMatch(Regex.Replace(q["to"], @"[\s/-]", ""), @"^(\+49|0049|0)1[567]\d{7,10}$")) return "202";
            lock (Gesendet) Gesendet.Add(new Sms { An = q["to"], Text = q["text"], Delay = q["delay"] });
            return "100";
        }

        public void Dispose() { listener.Close(); }
    }
}
