// Stand-in for the recognition server (stubs/, see README), which is not part of this code. CaldeNex's
// contract reconciliation (ProvImporto.ErkenneVertraege) posts a query-by-example contract, written by
// XmlSerializer (Erkennung.Vertraege.Vertrag or VpVertrag), to AdresseErkennung + "?k=1" and reads back
// the k nearest contracts as SimilaritySearch.Result[] written by DataContractSerializer.
// The candidates are the contracts in the database (ConnectionManager, the connection string in
// ErkennungServer.exe.config), ranked by Erkennung's own normalised Distance.
//   mono ErkennungServer.exe <port>     listens on http://127.0.0.1:<port>/
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Allgemein.Verbindung;
using Erkennung.Base;
using Erkennung.Gesellschaften;
using Erkennung.Personen;
using Erkennung.Vertraege;
using NORDEREN.DB;
using SimilaritySearch;

namespace ErkennungServer
{
    public static class Program
    {
        static readonly XmlSerializer xmlsVertrag = new XmlSerializer(typeof(Vertrag), new[] { typeof(VpVertrag) });
        static readonly DataContractSerializer dcsResults = new DataContractSerializer(typeof(Result[]), new List<Type> { typeof(Vertrag) });

        // one row per contract and insured person (VersLV); the company's agency number is the contract's
        const string Kandidaten = @"SELECT v.ID, v.Policenummer, v.Mandanten, v.Beginndatum, v.Agenturnummer, p.Sparte, s.Gruppe,
  g.ID AS GID, g.Name AS GName, g.Kurzbezeichnung, g.BaFinNummer,
  vn.Vorname, vn.Name, vn.Geburtsdatum, kvn.Postleitzahl,
  vp.ID AS VPID, vp.Vorname AS VPVorname, vp.Name AS VPName, vp.Geburtsdatum AS VPGeburtsdatum, kvp.Postleitzahl AS VPPostleitzahl
FROM Vertraege v
LEFT JOIN Produkte p ON p.ID = v.Produkte
LEFT JOIN Sparten s ON s.Nummer = p.Sparte
LEFT JOIN Gesellschaften g ON g.ID = v.Gesellschaften
LEFT JOIN Person vn ON vn.ID = v.Person
LEFT JOIN Kunden kvn ON kvn.ID = v.Kunden
LEFT JOIN VersLV lv ON lv.LV_PoliceRef = v.ID
LEFT JOIN Person vp ON vp.ID = lv.LV_VersPerson
LEFT JOIN Kunden kvp ON kvp.ID = vp.Kunden";

        static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("ErkennungServer.exe <port>");
                return 2;
            }
            Starte(port);
            Console.WriteLine($"listening on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Listens on 127.0.0.1:port and answers each request on the thread pool until the listener is stopped.</summary>
        public static HttpListener Starte(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Beantworte(c));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Beantworte(HttpListenerContext c)
        {
            try
            {
                Vertrag qbe;
                using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    qbe = (Vertrag)xmlsVertrag.Deserialize(reader);
                int k = int.TryParse(c.Request.QueryString["k"], out int n) ? n : 1;
                var ergebnis = Suche(qbe, k);
                c.Response.ContentType = "text/xml; charset=utf-8";
                dcsResults.WriteObject(c.Response.OutputStream, ergebnis);
            }
            catch (Exception e)
            {
                c.Response.StatusCode = 500;
                byte[] text = Encoding.UTF8.GetBytes(e.ToString());
                c.Response.OutputStream.Write(text, 0, text.Length);
            }
            c.Response.Close();
        }

        /// <summary>The k contracts nearest to the query, nearest first.</summary>
        public static Result[] Suche(Vertrag qbe, int k)
        {
            // The serializer sets the policy number as sent; the candidates' is cleaned by their constructor.
            qbe.Policenummer = Query.Bereinigen(qbe.Policenummer);
            // CreateQBE always sends a VP, empty when the import has none: that is no VP.
            if (qbe is VpVertrag vpv && vpv.VP != null && vpv.VP.Geburtsdatum == null
                && new[] { vpv.VP.Vorname, vpv.VP.Nachname, vpv.VP.Postleitzahl }.All(string.IsNullOrEmpty))
                vpv.VP = null;
            return LadeVertraege().Select(v => new Result(v, v.Distance(qbe, true))).OrderBy(r => r).Take(k).ToArray();
        }

        static IEnumerable<VpVertrag> LadeVertraege()
        {
            DataTable dt;
            using (var conn = ConnectionManager.GetConnection())
                dt = conn.Fill(Kandidaten);
            foreach (DataRow r in dt.Rows)
            {
                var ges = r.IsNull("GID") ? null : new LGesellschaft(r.fd("GID"), r.fs("GName"), r.fs("Kurzbezeichnung"), null, r.fs("BaFinNummer"),
                    r.IsNull("Agenturnummer") ? null : new[] { r.fs("Agenturnummer") });
                var vn = new Person(r.fs("Vorname"), r.fs("Name"), r.Get<DateTime?>("Geburtsdatum"), r.fs("Postleitzahl"));
                var vp = r.IsNull("VPID") ? null : new Person(r.fs("VPVorname"), r.fs("VPName"), r.Get<DateTime?>("VPGeburtsdatum"), r.fs("VPPostleitzahl"));
                yield return new VpVertrag(r.fs("Policenummer"), ges, r.Get<decimal?>("Mandanten"), r.fs("Sparte"), r.fs("Gruppe"), vn,
                    r.Get<DateTime?>("Beginndatum"), r.fd("ID"), vp);
            }
        }
    }
}
