/*
 * Exercises the document store against a live database: each fact builds Document objects with
 * details loaders, links details (keywords, relation rows, extranet menus), saves them and then
 * checks the stored rows with raw SQL or by reloading through Document, Documents, DetailBase and
 * RelDef. The helpers at the top create a document with fresh content and a keyword detail, and
 * run single queries or keyword searches on connections from ConnectionManager, each opened and
 * disposed within the call. Each fact uses its own username and relation names, which keeps the
 * per-user counts and lookups of one fact apart from those of the others. Within a fact the order
 * matters: a document is saved before its ID, hash or links are queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Allgemein.Verbindung;
using DMS;
using NORDEREN.DB;
using Xunit;

namespace Tests.DMS
{
    /// <summary>The document store's jobs against the schema in db/ (test.sh starts the server).</summary>
    public class DokumenteTests
    {
        /// <summary>
        /// A GUID string of 36 characters repeated 40 times gives 1440 bytes of highly repetitive
        /// UTF-8, so ZIP visibly shrinks it. The new GUID on every call gives each document
        /// distinct content.
        /// </summary>
        static byte[] Inhalt() => Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(Guid.NewGuid().ToString(), 40)));

        /// <summary>
        /// Every document gets the same name, comment and MIME type, but new content from Inhalt.
        /// The loaders go straight to the Document constructor.
        /// </summary>
        static Document Neu(string user, params IDetailsLoader[] lader) =>
            new Document(lader) { Username = user, Documentname = "Brief.pdf", Comment = "erste Fassung", MimeType = "application/pdf", Content = Inhalt() };

        /// <summary>
        /// The keyword is made through the loader's CreateDetail and cast to Schlagwort, and its
        /// text is set before it is linked.
        /// </summary>
        static Schlagwort Wort(string text) { var w = (Schlagwort)new SchlagworteLoader().CreateDetail(); w.Text = text; return w; }

        /// <summary>
        /// Runs one statement on its own connection and returns what Execute gives, such as a
        /// COUNT(*) as int or a varbinary column as byte[].
        /// </summary>
        static object Wert(string sql, params object[] p) { using (var c = ConnectionManager.GetConnection()) return c.Execute(sql, p); }

        /// <summary>
        /// With exakt false the text may be a pattern such as Rechn*-SW; with true the search is
        /// for the exact keyword.
        /// </summary>
        static List<Schlagwort> Finde(string text, bool exakt = false) { using (var c = ConnectionManager.GetConnection()) return SchlagworteLoader.Find(text, c, exakt); }

        [Fact]
        public void Speichern_komprimiert_entdoppelt_und_laedt_mit_Inhalt()
        {
            // This one loader instance is shared by all three documents in this fact.
            var lader = new SchlagworteLoader();
            var doc = Neu("dms-speichern", lader);
            // The checks after Save show that Content in memory stays the uncompressed bytes while
            // the stored column is shorter.
            doc.Komprimierungstyp = "ZIP";
            var inhalt = doc.Content;
            doc.AddDetailRef(Wort("Speichern"));
            doc.Save();
            Assert.Equal(inhalt, doc.Content);
            Assert.True(((byte[])Wert("SELECT Content FROM DMS_Dokument WHERE ID=@ID", "@ID", doc.DocumentID)).Length < inhalt.Length);

            // the same content again is the same row: its name and comment are updated
            var kopie = Neu("dms-speichern", lader);
            // The copy reuses the first document's exact bytes, so Save finds the existing row and
            // updates its name and comment instead of inserting a new one, as the equal
            // DocumentIDs show.
            kopie.Content = inhalt; kopie.Komprimierungstyp = "ZIP"; kopie.Documentname = "Brief2.pdf"; kopie.Comment = "zweite Fassung";
            kopie.Save();
            Assert.Equal(doc.DocumentID, kopie.DocumentID);
            Assert.Equal(doc.DocumentID, Document.Retrieve(inhalt));

            // Reloading by ID with a fresh loader brings back the keyword saved with the first
            // document, together with the name and comment written by the copy.
            var geladen = new Document(doc.DocumentID, new SchlagworteLoader());
            Assert.Equal(inhalt, geladen.Content);
            Assert.Equal("Brief2.pdf", geladen.Documentname);
            Assert.Equal("zweite Fassung", geladen.Comment);
            Assert.Equal("Speichern", ((Schlagwort)geladen.Details.Values.Single().Single()).Text);
            // Even LoadDocumentWithoutContent returns Content equal to the original bytes here.
            Assert.Equal(inhalt, Documents.LoadDocumentWithoutContent(doc.DocumentID).Content);

            // a veto of CanSave leaves a new document unsaved
            var abgelehnt = Neu("dms-speichern", lader);
            // CanSave receives an ID, and returning false makes Save skip the write; Retrieve then
            // reports -1 for content that is not in the store.
            abgelehnt.CanSave = id => false;
            abgelehnt.Save();
            Assert.Equal(-1m, Document.Retrieve(abgelehnt.Content));

            // Kennzeichen is a non-empty GUID after saving; LoadDocument finds the same row by it
            // and returns null for an unknown GUID.
            Assert.NotEqual(Guid.Empty, kopie.Kennzeichen);
            Assert.Equal(doc.DocumentID, Documents.LoadDocument(kopie.Kennzeichen).DocumentID);
            Assert.Null(Documents.LoadDocument(Guid.NewGuid()));
        }

        [Fact]
        public void Loeschen_entfernt_Dokument_Relationen_und_unbenutzte_Schlagworte()
        {
            var doc = Neu("dms-loeschen", new SchlagworteLoader());
            doc.AddDetailRef(Wort("Loeschen"));
            doc.Save();
            // The hash is read before Delete so that Documents.Find can be asked for it once the
            // row is gone. Delete also removes the DMS_Relation rows and the keyword that no other
            // document uses.
            var hash = doc.Hash;
            doc.Delete();
            Assert.Null(Documents.Find(hash));
            Assert.Equal(0, (int)Wert("SELECT COUNT(*) FROM DMS_Relation WHERE Dokument=@ID", "@ID", doc.DocumentID));
            Assert.Equal(0, (int)Wert("SELECT COUNT(*) FROM DMS_Schlagwort WHERE Schlagwort='Loeschen'"));

            // an error while deleting is reported, and the document row stays
            var fehler = Neu("dms-loeschen", new SchlagworteLoader());
            var wort = Wort("Loeschfehler");
            fehler.AddDetailRef(wort);
            fehler.Save();
            // A throwing connection factory on the keyword makes Delete fail partway. The
            // exception reaches the caller, and the document row can still be found by its hash.
            wort.GetConnection = () => throw new InvalidOperationException("keine Verbindung");
            Assert.Throws<InvalidOperationException>(() => fehler.Delete());
            Assert.NotNull(Documents.Find(fehler.Hash));
        }

        [Fact]
        public void Schlagworte_verknuepfen_finden_und_loesen()
        {
            var lader = new SchlagworteLoader();
            var doc = Neu("dms-schlagwort", lader);
            // a keyword longer than the 50 characters stored is linked under its first 50
            var lang = "Beitragsanpassung der Krankenversicherung zum 01.01.2025 (Tarif KV-Plus)";
            // Three keywords are linked in one call. The long one is kept only as its first 50
            // characters, as the reload at the end checks.
            doc.AddDetailRef(Wort("Rechnung-SW"), Wort("Mahnung-SW"), Wort(lang));
            doc.Save();

            // The -SW suffix keeps the wildcard search to this fact's keywords, so exactly one hit
            // is expected.
            var treffer = Assert.Single(Finde("Rechn*-SW"));
            Assert.Equal("Rechnung-SW", treffer.Text);
            // The hit's Pointer equals the DMS_Schlagwort ID, and its ID is what
            // DetailBase.LoadDocument takes to reach the document.
            Assert.Equal(treffer.Pointer, (decimal)Wert("SELECT ID FROM DMS_Schlagwort WHERE Schlagwort='Rechnung-SW'"));
            Assert.Equal(doc.DocumentID, DetailBase.LoadDocument(treffer.ID, false).DocumentID);

            // DeleteDetail takes the pointer and the detail type name and only takes effect at the
            // next Save; after that, the exact search finds nothing.
            doc.DeleteDetail(treffer.Pointer, "Schlagwort");
            doc.Save();
            Assert.Empty(Finde("Rechnung-SW", true));
            var geladen = new Document(doc.DocumentID, new SchlagworteLoader());
            // OrderBy puts the truncated long keyword, which starts with B, before Mahnung-SW.
            Assert.Equal(new[] { lang.Substring(0, 50), "Mahnung-SW" }, geladen.Details.Values.Single().Cast<Schlagwort>().Select(w => w.Text).OrderBy(t => t));
        }

        [Fact]
        public void Relation_verknuepft_Zeile_und_laedt_Details_samt_assoziierter()
        {
            // Registers two relation definitions, each with a name, target table and sort order,
            // and an association whose ChildSql finds a customer's contracts through @ParentID.
            // Then it adds one customer and one contract with fixed IDs.
            using (var c = ConnectionManager.GetConnection())
            {
                c.Execute("INSERT INTO DMS_Relationen (Relation, Bezeichnung, Tabelle, Sortierung) VALUES ('Kunde-R', 'Kunde', 'Kunden', 1), ('Vertrag-R', 'Vertrag', 'Vertraege', 2)");
                c.Execute("INSERT INTO DMS_RelAss (Relation, Parent, ChildSql) VALUES ('Vertrag-R', 'Kunde-R', 'SELECT ID FROM Vertraege WHERE Kunden=@ParentID')");
                c.Execute("INSERT INTO Kunden (ID, Nummer) VALUES (980101, 'K-980101')");
                c.Execute("INSERT INTO Vertraege (ID, Kunden) VALUES (980201, 980101)");
            }
            // LoadAll reads the definitions back; each one carries its table and a Loader that the
            // documents below are built with.
            var defs = RelDef.LoadAll(0);
            var kunde = defs.Single(r => r.Relation == "Kunde-R");
            var vertrag = defs.Single(r => r.Relation == "Vertrag-R");
            Assert.Equal("Kunden", kunde.Tabelle);

            var kundenDoc = Neu("dms-relation", kunde.Loader);
            kundenDoc.AddDetailRef(new DetailBase(980101, "Kunde-R", "Kunden"));
            kundenDoc.Save();
            var vertragsDoc = Neu("dms-relation", vertrag.Loader);
            vertragsDoc.AddDetailRef(new DetailBase(980201, "Vertrag-R", "Vertraege"));
            vertragsDoc.Save();

            // A plain DetailsLoader for the table and relation name reloads the link as a
            // DetailBase. Its Autor is "(unbekannt)" here, and Exists confirms the Kunden row.
            var geladen = new Document(kundenDoc.DocumentID, new DetailsLoader("Kunden", "Kunde-R"));
            var detail = (DetailBase)geladen.Details.Values.Single().Single();
            Assert.Equal(980101m, detail.Pointer);
            Assert.Equal("(unbekannt)", detail.Autor);
            Assert.True(detail.Exists());

            // LoadDetails maps each RelDef to its details: the customer's own link, plus contract
            // 980201 under Vertrag-R, which is found through the association's ChildSql.
            var details = kunde.LoadDetails(980101);
            Assert.Equal(kundenDoc.DocumentID, DetailBase.LoadDocument(details[kunde].Single().ID, false).DocumentID);
            var assoziiert = details.Single(kv => kv.Key.Relation == "Vertrag-R").Value.Single();
            Assert.Equal(980201m, assoziiert.Pointer);
            Assert.Equal("Vertraege", assoziiert.Tabelle);
        }

        [Fact]
        public void Extranet_Menue_verknuepfen_laden_und_kopieren()
        {
            // An ExtranetMenu is built from two numbers, and its Pointer depends only on them,
            // since a new instance with the same pair gives the same Pointer.
            var doc = Neu("dms-menue", new ExtranetMenusLoader());
            doc.AddDetailRef(new ExtranetMenu(31, 41));
            doc.Save();

            var menue = (ExtranetMenu)new Document(doc.DocumentID, new ExtranetMenusLoader()).Details.Values.Single().Single();
            Assert.Equal(31m, menue.Extranet);
            Assert.Equal(41m, menue.Menu);
            Assert.Equal(menue.Pointer, new ExtranetMenu(31, 41).Pointer);

            // Tools is internal to the DMS assembly
            typeof(Document).Assembly.GetType("DMS.Tools").GetMethod("CopyMenu").Invoke(null, new object[] { menue.Pointer, 42m, 32m, null });
            // CopyMenu got the source pointer, then 42 and then 32, and the target is
            // ExtranetMenu(32, 42). The document then hangs under both 31/41 and 32/42.
            var ziel = new ExtranetMenu(32, 42);
            // DOKMENUE is the relation name under which LoadDocumentIDs finds the document for the
            // copied pointer.
            Assert.Equal(new List<decimal> { doc.DocumentID }, Documents.LoadDocumentIDs("DOKMENUE", ziel.Pointer));
            var menues = new Document(doc.DocumentID, new ExtranetMenusLoader()).Details.Values.Single().Cast<ExtranetMenu>();
            Assert.Equal(new[] { "31/41", "32/42" }, menues.Select(m => m.Extranet + "/" + m.Menu).OrderBy(s => s));
        }

        [Fact]
        public void CopyTo_speichert_ueber_die_gegebene_oder_ohne_sie_ueber_die_aktuelle_Verbindung()
        {
            var lader = new DetailsLoader("Kunden", "Kunde-C");
            // This document is never saved directly; CopyTo does the saving.
            var doc = Neu("dms-kopie", lader);
            doc.AddDetailRef(new DetailBase(811, "Kunde-C", "Kunden"));
            int ziel = 0;
            // The factory counts its calls, which shows that CopyTo opened its connections through
            // it.
            new Documents().CopyTo(new List<Document> { doc }, () => { ziel++; return ConnectionManager.GetConnection(); });
            Assert.True(ziel > 0);
            // With null, CopyTo uses the current connection. After both copies, exactly one
            // document ID is linked to Kunde-C 811.
            new Documents().CopyTo(new List<Document> { doc }, null);
            Assert.Equal(new List<decimal> { doc.DocumentID }, Documents.LoadDocumentIDs("Kunde-C", 811));
        }

        [Fact]
        public void Abfragen_und_Statistik_nach_Relation_und_Benutzer()
        {
            var kunde = new DetailsLoader("Kunden", "Kunde-Q");
            var vertrag = new DetailsLoader("Vertraege", "Vertrag-Q");
            var a = Neu("dms-abfrage", kunde);
            a.AddDetailRef(new DetailBase(801, "Kunde-Q", "Kunden"));
            a.Save();
            var b = Neu("dms-abfrage", vertrag);
            b.AddDetailRef(new DetailBase(802, "Vertrag-Q", "Vertraege"));
            b.Save();

            // The dictionary maps relation names to pointer lists, and the result holds the
            // documents that match any entry. Pointer 803 has no document and adds nothing.
            Assert.Equal(new List<decimal> { a.DocumentID }, Documents.LoadDocumentIDs(new Dictionary<string, List<decimal>> { { "Kunde-Q", new List<decimal> { 801 } } }));
            var beide = Documents.LoadDocumentIDs(new Dictionary<string, List<decimal>> { { "Kunde-Q", new List<decimal> { 801 } }, { "Vertrag-Q", new List<decimal> { 802, 803 } } });
            Assert.Equal(new[] { a.DocumentID, b.DocumentID }, beide.OrderBy(i => i));
            Assert.Equal(1, Documents.AnzDokumente("Vertrag-Q", 802));
            // Neueste returns the documents linked since the given time for a loader and pointer;
            // 801 under the contract loader matches nothing.
            Assert.Equal(b.DocumentID, Documents.Neueste(DateTime.Now.AddHours(-1), vertrag, 802m).Single().DocumentID);
            Assert.Empty(Documents.Neueste(DateTime.Now.AddHours(-1), vertrag, 801m));

            foreach (var kategorie in new[] { Documents.Categories.Month, Documents.Categories.Day })
            {
                // For each category, both documents of this user fall into one row with Number 2.
                // Datum is the first of the month for Month (for example, the 17th plus 1 minus 17
                // days) and today for Day.
                var zeile = Documents.getDocumentsBy(kategorie, "dms-abfrage").Rows.Cast<System.Data.DataRow>().Single();
                Assert.Equal(2, Convert.ToInt32(zeile["Number"]));
                Assert.Equal(DateTime.Today.AddDays(kategorie == Documents.Categories.Month ? 1 - DateTime.Today.Day : 0), (DateTime)zeile["Datum"]);
            }
            // For this user the result has one row per document, so two rows.
            Assert.Equal(2, Documents.getDocumentsByUsername("dms-abfrage", "Q").Rows.Count);
            Assert.Equal(2d, Documents.getStatistics("dms-abfrage")["Anzahl"]);
            // getStatistics returns double values by key; a user with no documents gives 0 for the
            // largest size.
            Assert.Equal(0d, Documents.getStatistics("dms-niemand")["Maximalgroesse MB"]);
        }
    }
}
