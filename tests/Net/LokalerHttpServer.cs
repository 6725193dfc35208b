/*
 * Hosts an HttpListener on a free loopback port and hands each request to the handler on a pool
 * task. The returned string is written as UTF-8 and the response is closed. Dispose closes the
 * listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests.Net
{
    /// <summary>Ein HttpListener auf einem freien Port von 127.0.0.1, der jede Anfrage an einen Handler gibt.</summary>
    sealed class LokalerHttpServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly int Port;

        public LokalerHttpServer(Func<HttpListenerContext, string> handler)
        {
            // Port 0 makes the OS choose a free port, which is read back before the TcpListener is
            // stopped.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            listener.Prefixes.Add($"http://+:{Port}/");
            listener.Start();
            Task.Run(() => {
                while (listener.IsListening) {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose closes the listener, and returning ends the
                    // loop.
                    try { ctx = listener.GetContext(); } catch (Exception) { return; }
                    Task.Run(() => {
                        try {
                            // A null from the handler sends an empty body.
                            byte[] b = Encoding.UTF8.GetBytes(handler(ctx) ?? "");
                            ctx.Response.OutputStream.Write(b, 0, b.Length);
                            ctx.Response.Close();
                        } catch (Exception) { }
                    });
                }
            });
        }

        public string Url => $"http://127.0.0.1:{Port}/";

        public static string Body(HttpListenerRequest r)
        {
            // Reads the whole request body as UTF-8.
            using (var sr = new StreamReader(r.InputStream, Encoding.UTF8)) return sr.ReadToEnd();
        }

        public void Dispose() { listener.Close(); }
    }
}
