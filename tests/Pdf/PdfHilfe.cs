/*
 * Writes small PDFs in memory with iTextSharp and reads their content back by parsing content
 * streams directly: the strings on a page, including those in form XObjects, and the count of
 * images the page draws. Text extraction takes only literal strings in parentheses, decoded as
 * Windows-1252 and unescaped, so hex strings are not returned. Form and Png give test inputs with
 * text fields or an image file of a set size.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Tests.Pdf
{
    /// <summary>Makes small test PDFs with the library and reads their text back.</summary>
    static class PdfHilfe
    {
        /// <summary>One page (A4 unless given) per text; a page text of null leaves the page blank.</summary>
        public static byte[] Dokument(params string[] seiten) => Dokument(null, seiten);

        public static byte[] Dokument(Action<PdfWriter> vorbereiten, params string[] seiten) => Dokument(PageSize.A4, vorbereiten, seiten);

        public static byte[] Dokument(Rectangle format, Action<PdfWriter> vorbereiten, params string[] seiten)
        {
            using (var m = new MemoryStream())
            {
                var doc = new Document(format);
                var w = PdfWriter.GetInstance(doc, m);
                // The hook gets the writer before Open, while its settings can still be changed.
                vorbereiten?.Invoke(w);
                doc.Open();
                foreach (var s in seiten)
                {
                    // A new page is started for each text. For a null text, PageEmpty = false
                    // makes iText keep the page it would otherwise skip as empty.
                    doc.NewPage();
                    if (s == null) w.PageEmpty = false;
                    else doc.Add(new Paragraph(s));
                }
                doc.Close();
                // The bytes are taken after Close, once the whole document has been written to the
                // stream.
                return m.ToArray();
            }
        }

        /// <summary>A page with text fields named by the keys, each holding its value.</summary>
        public static byte[] Formular(params (string name, string wert)[] felder)
        {
            using (var m = new MemoryStream())
            {
                var doc = new Document(PageSize.A4);
                var w = PdfWriter.GetInstance(doc, m);
                doc.Open();
                doc.Add(new Paragraph("Formular"));
                // Fields stack downward from y = 700 in steps of 40 points; each is 300 points
                // wide and 20 high.
                int y = 700;
                foreach (var f in felder)
                {
                    var tf = new TextField(w, new Rectangle(100, y, 400, y + 20), f.name) { Text = f.wert };
                    w.AddAnnotation(tf.GetTextField());
                    y -= 40;
                }
                doc.Close();
                return m.ToArray();
            }
        }

        /// <summary>
        /// A single-byte code page maps each byte of a content stream to one char before the regex
        /// runs.
        /// </summary>
        static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

        /// <summary>The strings shown on a page, its form XObjects included, joined by "|".</summary>
        public static string Text(byte[] pdf, int seite)
        {
            var r = new PdfReader(pdf);
            // The page's own strings come first, followed by those of its form XObjects.
            var sb = new StringBuilder(Zeichenketten(r.GetPageContent(seite)));
            Formen(r.GetPageN(seite).GetAsDict(PdfName.Resources), sb);
            return sb.ToString();
        }

        /// <summary>
        /// Recurses into nested forms through their own resources; XObjects that are not forms are
        /// skipped.
        /// </summary>
        static void Formen(PdfDictionary res, StringBuilder sb)
        {
            var xo = res?.GetAsDict(PdfName.Xobject);
            if (xo == null) return;
            foreach (PdfName k in xo.Keys)
                if (PdfReader.GetPdfObject(xo.Get(k)) is PrStream s && PdfName.Form.Equals(s.Get(PdfName.Subtype)))
                {
                    sb.Append(Zeichenketten(PdfReader.GetStreamBytes(s)));
                    Formen(s.GetAsDict(PdfName.Resources), sb);
                }
        }

        /// <summary>
        /// The regex takes parenthesized literals, allowing backslash escapes such as \). The
        /// replace then drops every backslash, so \( becomes ( and \n becomes n, and each string
        /// ends with |.
        /// </summary>
        static string Zeichenketten(byte[] inhalt) =>
            string.Concat(Regex.Matches(Cp1252.GetString(inhalt), @"\(((?:\\.|[^\\)])*)\)")
                .Cast<Match>().Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") + "|"));

        /// <summary>The images a page draws directly, from its resources.</summary>
        public static int Bilder(byte[] pdf, int seite)
        {
            var xo = new PdfReader(pdf).GetPageN(seite).GetAsDict(PdfName.Resources)?.GetAsDict(PdfName.Xobject);
            // Counts only the XObjects with Subtype Image in the page's own resources, not images
            // inside forms.
            return xo == null ? 0 : xo.Keys.Cast<PdfName>().Count(k => PdfName.Image.Equals(((PdfDictionary)PdfReader.GetPdfObject(xo.Get(k))).Get(PdfName.Subtype)));
        }

        /// <summary>A PNG of the given size in pixels, written to a temporary file.</summary>
        public static string Png(int breite, int hoehe)
        {
            // The returned path is the temporary file name with .png appended, and the blank
            // 24-bit RGB bitmap is saved there.
            var pfad = Path.GetTempFileName() + ".png";
            using (var b = new System.Drawing.Bitmap(breite, hoehe, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                b.Save(pfad, System.Drawing.Imaging.ImageFormat.Png);
            return pfad;
        }
    }
}
