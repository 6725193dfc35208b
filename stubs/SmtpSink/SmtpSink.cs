// Stand-in for the SMTP server that NORDEREN.Net.Mail and HostMail send to (none is here): a small
// SMTP server on 127.0.0.1 that accepts every message and keeps it as an .eml file in a folder,
// headed by the envelope (X-Envelope-From, X-Envelope-To), so that a reader sees BCC recipients too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class SmtpSink : IDisposable
    {
        readonly TcpListener listener;
        public string Ordner { get; }

        public SmtpSink(int port, string ordner)
        {
            Ordner = ordner;
            Directory.CreateDirectory(ordner);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Annehmen);
        }

        async Task Annehmen()
        {
            while (true) {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => { using (client) try { Sitzung(client.GetStream()); } catch (IOException) { } });
            }
        }

        void Sitzung(Stream s)
        {
            var reader = new StreamReader(s, Encoding.ASCII);
            var writer = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            string from = null;
            var to = new List<string>();
            writer.WriteLine("220 127.0.0.1 SmtpSink");
            string zeile;
            while ((zeile = reader.ReadLine()) != null) {
                string befehl = zeile.Length < 4 ? zeile.ToUpperInvariant() : zeile.Substring(0, 4).ToUpperInvariant();
                switch (befehl) {
                    case "EHLO": writer.WriteLine("250-127.0.0.1"); writer.WriteLine("250 8BITMIME"); break;
                    case "HELO": writer.WriteLine("250 127.0.0.1"); break;
                    case "MAIL": from = Adresse(zeile); to.Clear(); writer.WriteLine("250 OK"); break;
                    case "RCPT":
                        if (from == null) { writer.WriteLine("503 MAIL first"); break; }
                        to.Add(Adresse(zeile)); writer.WriteLine("250 OK"); break;
                    case "DATA":
                        if (to.Count == 0) { writer.WriteLine("503 RCPT first"); break; }
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        var eml = new StringBuilder();
                        eml.Append("X-Envelope-From: ").Append(from).Append("\r\n");
                        eml.Append("X-Envelope-To: ").Append(string.Join(", ", to)).Append("\r\n");
                        while ((zeile = reader.ReadLine()) != null && zeile != ".")
                            eml.Append(zeile.StartsWith(".") ? zeile.Substring(1) : zeile).Append("\r\n");
                        File.WriteAllText(Path.Combine(Ordner, DateTime.Now.ToString("yyyyMMdd_HHmmss_fffffff") + "_" + Guid.NewGuid().ToString("N") + ".eml"), eml.ToString(), Encoding.ASCII);
                        from = null; to.Clear();
                        writer.WriteLine("250 OK queued");
                        break;
                    case "RSET": from = null; to.Clear(); writer.WriteLine("250 OK"); break;
                    case "NOOP": writer.WriteLine("250 OK"); break;
                    case "QUIT": writer.WriteLine("221 Bye"); return;
                    default: writer.WriteLine("502 Command not implemented"); break;
                }
            }
        }

        static string Adresse(string zeile)
        {
            int a = zeile.IndexOf('<'), e = zeile.LastIndexOf('>');
            return a >= 0 && e > a ? zeile.Substring(a + 1, e - a - 1) : zeile.Substring(zeile.IndexOf(':') + 1).Trim();
        }

        public void Dispose() { listener.Stop(); }
    }
}
