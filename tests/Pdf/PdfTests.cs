/*
 * Tests the Pdf class and the Seite line parser. Each test builds its input with the PdfHilfe
 * helpers (Dokument, Formular, Png), runs one Pdf operation, and reads the result back with
 * iTextSharp's PdfReader. It then checks page counts, sizes, field values, raw content-stream
 * operators, or the page text from Text, whose pieces the assertions expect to be each followed by
 * "|". The expected page coordinates come from A4 at 595 x 842 and A5 at 420 x 595.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using NORDEREN.Text.Seiten;
using Xunit;
using static Tests.Pdf.PdfHilfe;

namespace Tests.Pdf
{
    using Pdf = NORDEREN.Text.pdf.Pdf;

    public class PdfTests
    {
        [Fact]
        public void Printout_fuellt_Vorlage_aus_Positionsdatei_und_blaettert_Tabelle_um()
        {
            var positionen = Path.GetTempFileName();
            // Fields are separated by ";" and lines starting with "--" are skipped. A quoted
            // lead-in such as "Datum: " becomes a fixed prefix in front of the data value. A
            // negative width means right-aligned text of that width. The block from TABELLE to
            // ENDE TABELLE is the row layout, repeated for each row of the DataTable named after
            // TABELLE.
            File.WriteAllLines(positionen, new[] {
                "-- Kommentar",
                "Name;1;100;500;200;12;Arial",   // eine Schrift, die die PDF-Bibliothek nicht kennt
                "\"Datum: \"Datum;1;100;480;200;12;;;Date",
                "Betrag;1;250;460;-100;12;Helvetica;;Currency",
                "Linie;1;50;450",
                "TABELLE Posten;1;100;30;25;20",
                "Text;1;100;0;1000;10;;true",
                "ENDE TABELLE",
                "\"Bemerkung\";1;300;60",
                "\"Seite zwei\";2;100;500",
            });
            var posten = new DataTable();
            posten.Columns.Add("Text");
            foreach (var t in new[] { "P1", "P2", "P3", "P4" }) posten.Rows.Add(t);
            // The keys match the names in the positions file; "Posten" must be a DataTable so the
            // table block has rows to repeat.
            var data = new ListDictionary { { "Name", "Anna Muster" }, { "Datum", new DateTime(2024, 2, 1) }, { "Betrag", 1234.56m }, { "Posten", posten } };

            // The template text "Vorlage" is expected under the fields on every output page.
            var ergebnis = new Pdf(Dokument(PageSize.A5, null, "Vorlage"), positionen, data).printout();

            var r = new PdfReader(ergebnis);
            Assert.Equal(2, r.NumberOfPages);
            // Both pages keep the template's A5 size of 420 x 595.
            Assert.Equal((420f, 595f, 420f, 595f), (r.GetPageSize(1).Width, r.GetPageSize(1).Height, r.GetPageSize(2).Width, r.GetPageSize(2).Height));
            var s1 = Text(ergebnis, 1);
            // The date and the amount come out in German form, so the Date and Currency types
            // format with a German culture.
            foreach (var t in new[] { "Vorlage|", "Anna Muster|", "Datum: 01.02.2024|", "1.234,56 €|", "P1|", "P2|", "P3|", "Bemerkung|" })
                Assert.Contains(t, s1);
            // Only three of the four rows fit on page 1; P4 is carried over to page 2. "Bemerkung"
            // names page 1 and must not be repeated there.
            Assert.DoesNotContain("P4|", s1);
            var s2 = Text(ergebnis, 2);
            foreach (var t in new[] { "Vorlage|", "P4|", "Seite zwei|" })
                Assert.Contains(t, s2);
            Assert.DoesNotContain("P3|", s2);
            Assert.DoesNotContain("Bemerkung|", s2);

            // Eine quer gedrehte Vorlage (/Rotate 90) liegt auf jeder Seite so, wie der Betrachter sie zeigt
            r = new PdfReader(new Pdf(Dokument(PageSize.A4.Rotate(), null, "Quer"), positionen, data).printout());
            foreach (int seite in new[] { 1, 2 })
                Assert.Contains("0 -1 1 0 0 595 cm /Xf1", Encoding.ASCII.GetString(r.GetPageContent(seite)));
        }

        [Fact]
        public void Seite_CreateInstance_liest_Text_Linie_und_verschachtelte_Tabelle()
        {
            var seite = new Seite();
            foreach (var z in new[] { "-- x", "\"Nr. \"Kunde;2;10;20;-50;9;Courier;;Currency;0.00", "Linie;1;5;6",
                                      "TABELLE T;1;700", "A;1;1;0", "-- im Innern", "B;1;2;0", "ENDE TABELLE" })
            {
                // Lines inside a TABELLE block yield null here, yet end up in the table. So
                // CreateInstance keeps the open table between calls, and the lines must be fed in
                // file order up to ENDE TABELLE.
                var o = Seite.CreateInstance(z);
                if (o != null) seite.liste.Add(o);
            }
            // Three entries: the text, the line and the table. The comment lines and the table's
            // inner lines add nothing.
            Assert.Equal(3, seite.liste.Count);
            var t = (SeitenText)seite.liste[0];
            // Field by field, "-50" becomes maxWidth 50 with alRight, the empty eighth field is
            // skipped, "Currency" maps to eCurrency and "0.00" is kept as the format.
            Assert.Equal(("Nr. ", "Kunde", 2, 10, 20, 50, SeitenText.eAlignment.alRight, 9, "Courier", SeitenText.eDataType.eCurrency, "0.00"),
                         (t.Prefix, t.Text, t.page, t.x, t.y, t.maxWidth, t.Alignment, t.FontSize, t.FontName, t.Datentyp, t.Format));
            var l = (SeitenLinie)seite.liste[1];
            Assert.Equal((1, 5, 6), (l.page, l.x, l.y));
            var tab = (SeitenTabelle)seite.liste[2];
            // "TABELLE T;1;700" gives StartY 700; with no spacing field the row spacing defaults
            // to 15.
            Assert.Equal(("T", 700, 15), (tab.TabellenName, tab.StartY, tab.Zeilenabstand));
            Assert.Equal(new[] { "A", "B" }, tab.liste.Cast<SeitenText>().Select(x => x.Text));
            // A page field that is not a number, here "eins", is rejected with SeitenParserFehler
            // instead of being read as zero.
            Assert.Throws<SeitenParserFehler>(() => Seite.CreateInstance("X;eins;1;1"));
            // Quotes in a later field do not make a prefix or postfix of the text
            Assert.Equal("Summe", ((SeitenText)Seite.CreateInstance("Summe;2;10;20;-50;9;Courier;;Currency;\"0.00\"")).Text);
        }

        [Fact]
        public void FormFill_flacht_ab_und_FormFillAll_setzt_zusammengesetzte_Felder()
        {
            // The name "Vorname$Name" lists two data keys joined by "$"; both fields start empty.
            var formular = Formular(("Vorname$Name", ""), ("Anrede", ""));
            var ziel = Path.GetTempFileName();
            var quelle = Path.GetTempFileName();
            File.WriteAllBytes(quelle, formular);
            Pdf.FormFill("Anrede", "Frau", quelle, ziel);
            var flach = File.ReadAllBytes(ziel);
            // FormFill reads and writes file paths and flattens the form: no fields remain, but
            // the filled value stays visible as page text.
            Assert.Empty(new PdfReader(flach).AcroFields.Fields);
            Assert.Contains("Frau|", Text(flach, 1));

            var data = new Hashtable { { "Vorname", "Anna" }, { "Name", "Muster" } };
            var r = new PdfReader(Pdf.FormFillAll(data, formular, null, false)).AcroFields;
            // With an empty field value, the parts are simply concatenated: "Anna" + "Muster". A
            // field with no matching key keeps its "" value.
            Assert.Equal("AnnaMuster", r.GetField("Vorname$Name"));
            Assert.Equal("", r.GetField("Anrede"));
        }

        [Fact]
        public void FormFillAll_nimmt_Feldwert_als_Format_und_lehnt_Verschluesseltes_ab()
        {
            var formular = Formular(("Vorname$Name", "{1}, {0}"));
            // A non-empty field value acts as a composite format, with {0} and {1} in the order
            // the "$" parts appear. Keys that differ from the part names only in case still match
            // here.
            var r = new PdfReader(Pdf.FormFillAll(new Hashtable { { "vorname", "Anna" }, { "NAME", "Muster" } }, formular, null, false, true)).AcroFields;
            Assert.Equal("Muster, Anna", r.GetField("Vorname$Name"));

            // Only an owner password is set, so the file opens without one, but it still counts as
            // encrypted.
            var verschluesselt = Dokument(w => w.SetEncryption(null, Encoding.ASCII.GetBytes("geheim"), 0, PdfWriter.STRENGTH128BITS), "x");
            Assert.True(Pdf.IsEncrypted(verschluesselt));
            Assert.False(Pdf.IsEncrypted(formular));
            // Without the password, filling an encrypted form fails with InvalidOperationException
            // instead of writing an unprotected copy.
            Assert.Throws<InvalidOperationException>(() => Pdf.FormFillAll(new Hashtable(), verschluesselt));
            // a protected form is filled with its password
            var passwort = Encoding.ASCII.GetBytes("geheim");
            using (var m = new MemoryStream())
            {
                var st = new PdfStamper(new PdfReader(formular), m);
                st.SetEncryption(null, passwort, 0, PdfWriter.STRENGTH128BITS);
                st.Close();
                // The password passed as the third argument unlocks the form. The result stays
                // encrypted, so reading it needs the same password.
                r = new PdfReader(Pdf.FormFillAll(new Hashtable { { "Vorname", "Anna" }, { "Name", "Muster" } }, m.ToArray(), passwort, false), passwort).AcroFields;
            }
            Assert.Equal("Muster, Anna", r.GetField("Vorname$Name"));
        }

        static string Matrix(byte[] pdf, int seite) =>
            System.Text.RegularExpressions.Regex.Match(Encoding.ASCII.GetString(new PdfReader(pdf).GetPageContent(seite)), @"([\d.]+ ){6}cm\s*/img").Value;

        [Fact]
        public void AddImage_setzt_Bild_an_die_berechnete_Stelle()
        {
            // Png returns a file path. The 266 x 100 image is expected drawn at 133 x 50.
            var png = Png(266, 100);   // scaled to 133 x 50
            var zwei = Dokument("eins", "zwei");
            var a = Pdf.AddImage(zwei, png);
            Assert.Equal(1, Bilder(a, 1));
            // The image sits at the top right of A4: 595 - 54 - 133 = 408 and 842 - 37 - 50 = 755.
            Assert.Contains("133 0 0 50 408 755 cm", Encoding.ASCII.GetString(new PdfReader(a).GetPageContent(1)));
            var b = Pdf.AddImageOn(zwei, png, 2);
            // AddImageOn touches only the page it is given; page 1 gets no image.
            Assert.Equal((0, 1), (Bilder(b, 1), Bilder(b, 2)));
            Assert.Contains("133 0 0 50 408 755 cm", Encoding.ASCII.GetString(new PdfReader(b).GetPageContent(2)));
            // quer gedreht (/Rotate 90, gezeigt 842 x 595): 842 - 54 - 133 und 595 - 37 - 50
            b = Pdf.AddImageOn(Dokument(PageSize.A4.Rotate(), null, "quer"), png, 1);
            Assert.Contains("133 0 0 50 655 508 cm", Encoding.ASCII.GetString(new PdfReader(b).GetPageContent(1)));
            var c = Pdf.AddImageOn2(zwei, png, 1, 60, 60, 10, 20);
            // The image is scaled to width 60 with its ratio kept, 60 * 100 / 266 = 22.56 high,
            // and placed at the given 10, 20.
            Assert.Contains("60 0 0 22.56 10 20 cm", Encoding.ASCII.GetString(new PdfReader(c).GetPageContent(1)));
        }

        [Fact]
        public void Concatenate_haengt_Dokumente_an_und_ueberspringt_leere()
        {
            var a = Dokument("A1");
            var b = Dokument("B1", "B2");
            // All three join variants must give the same result. The null and zero-length inputs
            // are skipped, and the pages keep the order of the arguments.
            foreach (var ergebnis in new[] { Pdf.Concatenate(a, null, new byte[0], b), Pdf.ConcatenateAlt(new[] { a, null, b }), Pdf.Concatenate2(a, b) })
            {
                Assert.Equal(3, Pdf.GetNumberOfPages(ergebnis));
                Assert.Equal("A1|B1|B2|", Text(ergebnis, 1) + Text(ergebnis, 2) + Text(ergebnis, 3));
            }
            // Eine gedrehte Seite (/Rotate 180 oder 270) wird so eingelegt, wie der Betrachter sie zeigt: die Drehung, die der Schreiber vorweg setzt, hebt sich auf
            foreach (var (drehung, matrix) in new[] { (180, "-1 0 0 -1 595 842 cm /Xf1"), (270, "0 1 -1 0 842 0 cm /Xf1") })
            {
                var format = new Rectangle(PageSize.A4);
                // Each Rotate turns the format a quarter. 180 gives two turns and keeps 595 x 842,
                // while 270 gives three and ends at 842 x 595.
                for (int i = 0; i < drehung / 90; i++) format = format.Rotate();
                var gedreht = Dokument(format, null, "G");
                foreach (var ergebnis in new[] { Pdf.Concatenate(gedreht), Pdf.ConcatenateAlt(new[] { gedreht }) })
                    Assert.Contains(matrix, Encoding.ASCII.GetString(new PdfReader(ergebnis).GetPageContent(1)));
            }
            // a corrupt input is an error, not a partial document; nothing to join is an empty result
            var kaputt = Encoding.ASCII.GetBytes("kein PDF");
            Assert.ThrowsAny<Exception>(() => Pdf.Concatenate(a, kaputt));
            Assert.ThrowsAny<Exception>(() => Pdf.ConcatenateAlt(new[] { a, kaputt }));
            // When nothing is left to join, the result is an empty array, not an exception.
            Assert.Empty(Pdf.ConcatenateAlt(new[] { null, new byte[0] }));
        }

        [Fact]
        public void Paginate_schreibt_Seitenzahlen_an_die_Position()
        {
            var drei = Dokument("a", "b", "c");
            var p = Pdf.Paginate(drei);
            // By default the number is written as "page/count" after the page's own text.
            Assert.Equal("c|3/3|", Text(p, 3));
            p = Pdf.Paginate(drei, Pdf.PaginationsPositionen.Unten | Pdf.PaginationsPositionen.Mitte, (i, n) => i == 2 ? "Seite " + i : null);
            // The callback returns custom text for page 2 only; on the other pages its null falls
            // back to the default "i/n".
            Assert.Equal("b|Seite 2|", Text(p, 2));
            var breite = FontFactory.GetFont(FontFactory.HELVETICA, 10, Font.BOLD).BaseFont.GetWidthPoint("1/3", 10);
            var inhalt = Encoding.ASCII.GetString(new PdfReader(p).GetPageContent(1));
            // Page 1 shows the fallback "1/3" in Helvetica bold 10, centred: x = (595 - width) /
            // 2, with y at 20 from the bottom.
            Assert.Matches(@"\b" + ((595 - breite) / 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + @" 20(\.\d+)? Tm", inhalt);
            // Auf einer quer gedrehten Seite (/Rotate 90) zählt die Seite, wie der Betrachter sie sieht: oben ist 595 - 20
            inhalt = Encoding.ASCII.GetString(new PdfReader(Pdf.Paginate(Dokument(PageSize.A4.Rotate(), null, "q"), Pdf.PaginationsPositionen.Oben | Pdf.PaginationsPositionen.Rechts)).GetPageContent(1));
            // Oben on a turned A4 page means 20 below the shown height of 595, so y = 575.
            Assert.Matches(@" 575 Tm", inhalt);
        }

        [Fact]
        public void RemoveBlankPages_entfernt_leere_Seiten()
        {
            // The repeated phrase gives the kept pages plenty of content; the middle page has null
            // text and is blank.
            var lang = string.Join(" ", Enumerable.Repeat("Inhalt der Seite", 30));
            var pdf = Dokument("eins " + lang, null, "drei " + lang);
            var ergebnis = Pdf.RemoveBlankPages(pdf);
            Assert.Equal(2, Pdf.GetNumberOfPages(ergebnis));
            Assert.StartsWith("drei", Text(ergebnis, 2));
            // When every page is blank, the result is an empty array rather than an empty
            // document.
            Assert.Empty(Pdf.RemoveBlankPages(Dokument(new string[] { null, null })));
            // Viele Erzeuger schreiben die Ressourcen einer Seite als eigenes Objekt (/Resources 5 0 R)
            string inhalt = "BT /F1 12 Tf 72 720 Td (" + lang + ") Tj ET";
            // A hand-written one-page PDF whose /Resources is an indirect object (5 0 R). Its text
            // page must be kept, not judged blank.
            pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n" +
                "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources 5 0 R >> endobj\n4 0 obj << /Length " + inhalt.Length + " >> stream\n" + inhalt +
                "\nendstream endobj\n5 0 obj << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF");
            Assert.StartsWith("Inhalt", Text(Pdf.RemoveBlankPages(pdf), 1));
        }

        [Fact]
        public void HtmlToPdf_setzt_Text_und_laedt_Bilder_vom_Server()
        {
            var png = File.ReadAllBytes(Png(40, 20));
            // Binding to port 0 lets the system pick a free port, which the HTTP listener then
            // reuses after the TcpListener is stopped.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            var angefragt = new System.Collections.Concurrent.ConcurrentBag<string>();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Every request gets the same PNG, and its path is recorded so the test
                        // can check which URLs HtmlToPdf resolved.
                        var k = server.GetContext();
                        angefragt.Add(k.Request.Url.AbsolutePath);
                        k.Response.ContentType = "image/png";
                        k.Response.OutputStream.Write(png, 0, png.Length);
                        k.Response.Close();
                    }
                }
                catch (Exception) { }   // the listener was closed
            }) { IsBackground = true }.Start();
            try
            {
                // Pfade behalten ihre Schreibweise, ein Pfad ohne "/" gilt relativ zur Seite
                var pdf = Pdf.HtmlToPdf("<html><body><p>Hallo Welt</p><img src=\"/Bilder/Logo.png\" /><img src='Klein.png' /></body></html>", new Uri($"http://127.0.0.1:{port}/app/seite.aspx"));
                Assert.Contains("/Bilder/Logo.png", angefragt);
                // "Klein.png" resolves against the page URL /app/seite.aspx, giving
                // /app/Klein.png.
                Assert.Contains("/app/Klein.png", angefragt);
                Assert.Contains("Hallo Welt|", Text(pdf, 1));
                // Both fetched images are placed on page 1 next to the text.
                Assert.Equal(2, Bilder(pdf, 1));
            }
            finally { server.Close(); }
        }
    }
}
