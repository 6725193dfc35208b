using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;

using NORDEREN.Text.Seiten;

using iTextSharp.text;
using iTextSharp.text.pdf;

namespace NORDEREN.Text.pdf
{
    /// <summary>
    /// Draws a page layout (Seite) with data values onto a PDF whose pages show page 1 of a
    /// template. Values are read from data by the name a SeitenText gives; a table's rows come
    /// from the DataTable of the table's name in Tabellen, or else from data under that name (a
    /// DataTable or a list of DataRows or dictionaries).
    /// </summary>
    public class PdfPage
    {
        public readonly Seite seite;
        public readonly ListDictionary data;
        public readonly DataSet Tabellen;
        public PdfObjektCollection liste = new PdfObjektCollection();

        internal PdfContentByte cb;
        internal PdfReader pr;
        internal Document doc;
        /// <summary>The page being drawn on, from 1.</summary>
        public int Seitennummer { get; private set; }
        // A template laid over each page begun, so that an element is drawn on the page it names
        // even when a table has already run on to a later one.
        readonly List<PdfTemplate> Seiten = new List<PdfTemplate>();
        PdfContentByte direkt;

        public PdfPage(Seite seite, ListDictionary data, DataSet Tabellen)
        {
            this.seite = seite;
            this.data = data ?? new ListDictionary();
            this.Tabellen = Tabellen;
            foreach (SeitenObjekt o in seite.liste)
            {
                var p = PdfObjekt.CreateInstance(o);
                if (p != null) liste.Add(p);
            }
        }

        public object Wert(string name) => data[name];

        public IList Zeilen(string TabellenName)
        {
            object quelle = Tabellen != null && Tabellen.Tables.Contains(TabellenName) ? Tabellen.Tables[TabellenName] : data[TabellenName];
            if (quelle is DataTable t) return t.Rows.Cast<DataRow>().ToList();
            return quelle is IEnumerable e ? e.Cast<object>().ToList() : new List<object>();
        }

        /// <summary>
        /// Draws the objects page by page onto cb, the first page already begun with the
        /// template. A new page shows page 1 of pr again.
        /// </summary>
        public void printout(PdfContentByte cb, PdfReader pr, Document doc)
        {
            direkt = cb;
            this.pr = pr;
            this.doc = doc;
            Seiten.Clear();
            foreach (var o in liste.Cast<PdfObjekt>().OrderBy(o => o.Seitennummer))
            {
                Seitennummer = 0;
                while (Seitennummer < Math.Max(o.Seitennummer, 1))
                    NeueSeite();
                o.printout(this);
            }
        }

        /// <summary>Goes on to the next page, and begins it if it is not begun yet.</summary>
        public void NeueSeite()
        {
            if (Seitennummer == Seiten.Count)
            {
                if (Seiten.Count > 0)
                {
                    doc.NewPage();
                    Pdf.Einlegen(direkt, pr, 1);
                }
                Seiten.Add(direkt.CreateTemplate(doc.PageSize.Width, doc.PageSize.Height));
                direkt.AddTemplate(Seiten[Seitennummer], 0, 0);
            }
            cb = Seiten[Seitennummer++];
        }
    }
}
