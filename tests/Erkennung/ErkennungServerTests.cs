using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Allgemein.Verbindung;
using Erkennung.Gesellschaften;
using Erkennung.Personen;
using Erkennung.Vertraege;
using NORDEREN.DB;
using NORDEREN.Net;
using SimilaritySearch;
using Xunit;

namespace Tests.Erkennung
{
    /// <summary>CaldeNex's contract reconciliation against the recognition server (stubs/ErkennungServer) and the database.</summary>
    public class ErkennungServerTests
    {
        // the serializers as ProvImporto builds them
        static readonly XmlSerializer xmlsVertrag = new XmlSerializer(typeof(Vertrag), new[] { typeof(VpVertrag) });
        static readonly DataContractSerializer dcsResults = new DataContractSerializer(typeof(Result[]), new List<Type> { typeof(Vertrag) });

        static Result[] Frage(string adresse, Vertrag qbe)
        {
            string xml;
            using (var ms = new MemoryStream())
            using (var reader = new StreamReader(ms, Encoding.UTF8))
            {
                xmlsVertrag.Serialize(ms, qbe);
                ms.Seek(0, SeekOrigin.Begin);
                xml = reader.ReadToEnd();
            }
            var wc = new WebClientEx { Encoding = Encoding.UTF8 };
            wc.Headers.Add(HttpRequestHeader.ContentType, "text/xml");
            wc.Headers.Add(HttpRequestHeader.Accept, "text/xml");
            string antwort = wc.UploadString(adresse, xml);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(antwort)))
                return (Result[])dcsResults.ReadObject(ms);
        }

        static void Aufraeumen(DbConnection c)
        {
            foreach (var t in new[] { "VersLV WHERE LV_PoliceRef", "Vertraege WHERE ID", "Person WHERE ID", "Kunden WHERE ID", "Gesellschaften WHERE ID" })
                c.Execute($"DELETE FROM {t} BETWEEN 960001 AND 960009");
        }

        [Fact]
        public void Vertragsabgleich_findet_den_Vertrag_ueber_den_Erkennungsserver()
        {
            using (var c = ConnectionManager.GetConnection())
            {
                Aufraeumen(c);
                c.Execute("INSERT INTO Gesellschaften (ID, Name, Kurzbezeichnung, BaFinNummer) VALUES (960001, @n1, 'Allianz Leben', '1001'), (960002, 'Zurich', NULL, '2002')",
                    "@n1", "Allianz Lebensversicherungs-AG");
                c.Execute("INSERT INTO Kunden (ID, Postleitzahl) VALUES (960001, '12345')");
                c.Execute("INSERT INTO Person (ID, Name, Vorname, Geburtsdatum, Kunden) VALUES (960001, 'Meier', 'Anna', @g, 960001), (960002, 'Schulz', 'Bernd', NULL, NULL), (960003, 'Meier', 'Max', NULL, 960001)",
                    "@g", new DateTime(1980, 5, 17));
                c.Execute(@"INSERT INTO Vertraege (ID, Kunden, Person, Mandanten, Gesellschaften, Policenummer, Beginndatum, Agenturnummer) VALUES
                    (960001, 960001, 960001, 7, 960001, 'LV-1234567', @b, 'A1'), (960002, NULL, 960002, 7, 960001, 'LV-7654321', @b, NULL),
                    (960003, 960001, 960001, 8, 960002, 'LV-1234567', NULL, NULL)", "@b", new DateTime(2020, 1, 1));
                c.Execute("INSERT INTO VersLV (LebenVersId, LV_PoliceRef, LV_VersPerson) VALUES (960001, 960001, 960003)");
            }
            // the query as CreateQBE builds it from an import row: policy number as read, empty VP
            var qbe = new VpVertrag
            {
                Policenummer = "LV 1234576",
                Mandant = 7,
                Beginn = new DateTime(2020, 1, 1),
                VN = new Person("Anna", "Meier", new DateTime(1980, 5, 17), "12345"),
                VP = new Person(null, null, null, null),
                Gesellschaft = new SGesellschaft(null, "1001", null)
            };
            var listener = ErkennungServer.Program.Starte(18091);
            try
            {
                var r = Assert.Single(Frage("http://127.0.0.1:18091/erkennung?k=1", qbe));
                var v = Assert.IsType<VpVertrag>(r.Found);
                Assert.Equal(960001m, v.ID);
                Assert.Equal("1001", v.Gesellschaft.Bafin);
                Assert.Equal("AllianzLeben", Assert.IsType<LGesellschaft>(v.Gesellschaft).Kurzname);
                Assert.Equal(7m, v.Mandant);
                Assert.Equal("Max", v.VP.Vorname);
                Assert.InRange(r.Dist, 0.05, 0.1);

                var alle = Frage("http://127.0.0.1:18091/erkennung?k=3", qbe);
                Assert.Equal(new[] { 960001m, 960003m, 960002m }, alle.Select(x => ((Vertrag)x.Found).ID.Value));
                Assert.True(alle[0].Dist < alle[1].Dist && alle[1].Dist < alle[2].Dist);
            }
            finally
            {
                listener.Stop();
                using (var c = ConnectionManager.GetConnection()) Aufraeumen(c);
            }
        }
    }
}
