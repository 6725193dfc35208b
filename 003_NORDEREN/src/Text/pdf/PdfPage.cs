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
            this.cb = cb;
            this.pr = pr;
            this.doc = doc;
            Seitennummer = 1;
            foreach (var o in liste.Cast<PdfObjekt>().OrderBy(o => o.Seitennummer))
            {
                while (Seitennummer < o.Seitennummer)
                    NeueSeite();
                o.printout(this);
            }
        }

        public void NeueSeite()
        {
            doc.NewPage();
            cb.AddTemplate(cb.PdfWriter.GetImportedPage(pr, 1), 0, 0);
            Seitennummer++;
        }
    }
}
