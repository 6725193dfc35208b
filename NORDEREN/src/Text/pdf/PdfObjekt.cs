using System;
using System.Collections;
using System.Data;
using System.Linq;

using NORDEREN.Text.Seiten;

using iTextSharp.text;
using iTextSharp.text.pdf;

namespace NORDEREN.Text.pdf
{
    /// <summary>
    /// PDF twin of SeitenObjekt: draws one object of the page layout onto the PdfPage it belongs
    /// to. CreateInstance picks the twin for each kind of SeitenObjekt.
    /// </summary>
    public abstract class PdfObjekt
    {
        /// <summary>The page (from 1) the object starts on; 0 counts as 1.</summary>
        public abstract int Seitennummer { get; }

        public abstract void printout(PdfPage seite);

        public static PdfObjekt CreateInstance(SeitenObjekt objekt)
        {
            if (objekt is SeitenTabelle tabelle) return new PdfTabelle(tabelle);
            if (objekt is SeitenLinie linie) return new PdfLinie(linie);
            if (objekt is SeitenText text) return new PdfText(text);
            return null;
        }
    }

    /// <summary>
    /// A text or a line, drawn at its own y or, inside a table, at a y the table gives.
    /// </summary>
    public abstract class PdfElement : PdfObjekt
    {
        public abstract SeitenElement Element { get; }

        public override int Seitennummer => Element.page;

        public override void printout(PdfPage seite) => Zeichne(seite, Element.y, seite.Wert);

        /// <summary>Draws the element at y, reading data values through werte.</summary>
        public abstract void Zeichne(PdfPage seite, float y, Func<string, object> werte);
    }

    public class PdfText : PdfElement
    {
        public readonly SeitenText text;
        public PdfText(SeitenText text) { this.text = text; }
        public override SeitenElement Element => text;

        /// <summary>
        /// Text names the data value; Prefix and Postfix stand around it. Without a Text only
        /// Prefix and Postfix are drawn (a label); a missing or null value draws nothing.
        /// </summary>
        public string Wert(Func<string, object> werte)
        {
            string wert = "";
            if (!string.IsNullOrEmpty(text.Text))
            {
                object o = werte(text.Text);
                if (o == null || o == DBNull.Value) return null;
                bool ohneFormat = string.IsNullOrEmpty(text.Format);
                switch (text.Datentyp)
                {
                    case SeitenText.eDataType.eDateTime: wert = Convert.ToDateTime(o).ToString(ohneFormat ? "d" : text.Format); break;
                    case SeitenText.eDataType.eCurrency: wert = Convert.ToDecimal(o).ToString(ohneFormat ? "C" : text.Format); break;
                    default: wert = ohneFormat ? o.ToString() : string.Format("{0:" + text.Format + "}", o); break;
                }
            }
            return text.Prefix + wert + text.Postfix;
        }

        public override void Zeichne(PdfPage seite, float y, Func<string, object> werte)
        {
            string wert = Wert(werte);
            if (wert == null) return;
            // A font the PDF library does not know (e.g. Arial) falls back to its default font.
            var font = FontFactory.GetFont(text.FontName, BaseFont.CP1252, BaseFont.NOT_EMBEDDED, text.FontSize, Font.NORMAL,
                new BaseColor(text.color.R, text.color.G, text.color.B));
            // Right and centred texts are aligned within maxWidth from x.
            float breite = text.maxWidth == Int32.MaxValue ? 0 : text.maxWidth;
            int ausrichtung = iTextSharp.text.Element.ALIGN_LEFT;
            float x = text.x;
            if (text.Alignment == SeitenText.eAlignment.alRight) { ausrichtung = iTextSharp.text.Element.ALIGN_RIGHT; x += breite; }
            if (text.Alignment == SeitenText.eAlignment.alCenter) { ausrichtung = iTextSharp.text.Element.ALIGN_CENTER; x += breite / 2; }
            ColumnText.ShowTextAligned(seite.cb, ausrichtung, new Phrase(wert, font), x, y, 0);
        }
    }

    /// <summary>A horizontal line from x to the page's right border.</summary>
    public class PdfLinie : PdfElement
    {
        public readonly SeitenLinie linie;
        public PdfLinie(SeitenLinie linie) { this.linie = linie; }
        public override SeitenElement Element => linie;

        public override void Zeichne(PdfPage seite, float y, Func<string, object> werte)
        {
            seite.cb.MoveTo(linie.x, y);
            seite.cb.LineTo(seite.doc.PageSize.Width - seite.seite.BorderRight, y);
            seite.cb.Stroke();
        }
    }

    /// <summary>
    /// Draws the table's elements once for each data row, the rows Zeilenabstand apart from
    /// StartY down. Relative elements take their y below the row's y and read the row's values;
    /// the others are drawn once on every page of the table, such as column heads. Rows are
    /// taken from number cAnfang (from 1) in steps of Step. The last row is set Absatzabstand
    /// further down when letztenExtra is set. A row that would come closer than Elementabstand to
    /// the bottom border goes to a new page, again from StartY.
    /// </summary>
    public class PdfTabelle : PdfObjekt
    {
        public readonly SeitenTabelle tabelle;
        public PdfObjektCollection liste = new PdfObjektCollection();

        public PdfTabelle(SeitenTabelle tabelle)
        {
            this.tabelle = tabelle;
            foreach (SeitenObjekt o in tabelle.liste)
            {
                var p = CreateInstance(o);
                if (p != null) liste.Add(p);
            }
        }

        public override int Seitennummer => tabelle.Startseite;

        public override void printout(PdfPage seite)
        {
            var zeilen = seite.Zeilen(tabelle.TabellenName);
            var elemente = liste.OfType<PdfElement>().ToList();
            float y = tabelle.StartY;
            bool kopf = true;
            for (int i = tabelle.cAnfang - 1; i < zeilen.Count; i += tabelle.Step)
            {
                if (tabelle.letztenExtra && i + tabelle.Step >= zeilen.Count) y -= tabelle.Absatzabstand;
                if (y < seite.seite.BorderBottom + tabelle.Elementabstand)
                {
                    seite.NeueSeite();
                    y = tabelle.StartY;
                    kopf = true;
                }
                if (kopf)
                    foreach (var e in elemente.Where(e => !e.Element.relative))
                        e.Zeichne(seite, e.Element.y, seite.Wert);
                kopf = false;
                var zeile = zeilen[i];
                Func<string, object> werte = k => zeile is DataRow r ? (r.Table.Columns.Contains(k) ? r[k] : null)
                    : zeile is IDictionary d ? d[k] : null;
                foreach (var e in elemente.Where(e => e.Element.relative))
                    e.Zeichne(seite, y - e.Element.y, werte);
                y -= tabelle.Zeilenabstand;
            }
        }
    }
}
