/*
 * Builds PDF output with iTextSharp: an instance reads layout entries from a positions file, hands
 * them with caller data to a PdfPage, and draws that page over page 1 of a template. The static
 * helpers work on whole PDFs passed as byte arrays. Most of them open the input with a PdfReader,
 * write through a PdfStamper or a new Document into a MemoryStream, and return its bytes. Form
 * filling maps each AcroForm field name, split at '$', to values from a dictionary. Concatenation
 * and template printing place imported pages upright via Einlegen, and other helpers stamp text,
 * images and page numbers, convert HTML, or drop pages judged blank.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using NORDEREN.Collections;
using NORDEREN.Text.Seiten;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.io;
using iTextSharp.tool.xml;

namespace NORDEREN.Text.pdf
{
    /// <summary>
    /// An instance is usable once constructed, because the constructor reads the positions file and
    /// builds pdfseite. The static members need no instance.
    /// </summary>
    public class Pdf
    {
        #region Felder
        /// <summary>
        /// Path read by readPositions. Each trimmed line becomes at most one entry of seite.
        /// </summary>
        string PositionsFileName;
        /// <summary>
        /// Raw template PDF. printout opens a new PdfReader over it on every call, so repeated
        /// printouts reuse the same bytes.
        /// </summary>
        private byte[] TemplateData;
        /// <summary>
        /// Created in the constructor from seite and the caller's data. printout calls it to draw
        /// over the template page.
        /// </summary>
        public PdfPage pdfseite;
        /// <summary>
        /// Collects the SeitenObjekt entries parsed from the positions file. It is filled before
        /// pdfseite is created from it.
        /// </summary>
        private readonly Seite seite = new Seite();
        #endregion

        #region Konstruktoren
        /// <summary>
        /// Reads the whole template file into memory and continues with the byte-array constructor,
        /// so the template file is not needed after construction.
        /// </summary>
        public Pdf(string TemplateFileName, string PositionsFileName, ListDictionary data) : this(File.ReadAllBytes(TemplateFileName), PositionsFileName, data) { }

        public Pdf(byte[] TemplateData, string PositionsFileName, ListDictionary data)
        {
            this.TemplateData = TemplateData;
            this.PositionsFileName = PositionsFileName;
            // Runs before PdfPage is created, so seite's list already holds every parsed entry
            // when it is handed over.
            readPositions();
            pdfseite = new PdfPage(seite, data, null);
        }
        #endregion
        #region Methoden
        /// <summary>
        /// Each line is trimmed and passed to Seite.CreateInstance. Lines for which it returns null
        /// are skipped, so blank or unrecognised lines add nothing. Calling it again appends the
        /// same entries a second time.
        /// </summary>
        public void readPositions()
        {
            // A missing or unreadable positions file raises its I/O exception here, which makes
            // the constructor fail.
            using (StreamReader sr = new StreamReader(PositionsFileName))
            {
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();
                    SeitenObjekt seitenObjekt;
                    if ((seitenObjekt = Seite.CreateInstance(line)) != null)
                        seite.liste.Add(seitenObjekt);
                }
                sr.Close();
            }
        }

        /// <summary>
        /// Separates source names in a form field name, so a field named "A$B" draws its values
        /// from the data keys A and B.
        /// </summary>
        const char FELDTRENNER = '$';

        /// <summary>
        /// Uses a portrait A4 document, which printout(bool) then resizes to the template's first
        /// page.
        /// </summary>
        public byte[] printout() => printout(false);
        public byte[] printout(bool Landscape)
        {
            // Only page 1 of the template is used. The reader is disposed when the method returns.
            using (PdfReader pr = new PdfReader(TemplateData))
            {

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (Document doc = new Document(Landscape ? PageSize.A4.Rotate() : PageSize.A4))
                    {
                        PdfWriter writer = PdfWriter.GetInstance(doc, memoryStream);
                        // Runs before Open, so the output page takes the size of the template's
                        // first page as shown, with its rotation included.
                        doc.SetPageSize(pr.GetPageSizeWithRotation(1));
                        doc.Open();
                        PdfContentByte cb = writer.DirectContent;
                        // NewPage is issued before any content is drawn, so the template and the
                        // overlay land on the same single page.
                        doc.NewPage();
                        // Draws the template first, so everything pdfseite.printout draws
                        // afterwards lies on top of it.
                        Einlegen(cb, pr, 1);

                        pdfseite.printout(cb, pr, doc);
                        // Close writes the remaining PDF structure into memoryStream. ToArray
                        // reads it afterwards and still works if the writer has closed the stream.
                        doc.Close();
                        return memoryStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Stamps Text at Position in PDF units, measured from the lower-left corner, on each page.
        /// A null input returns null and an empty array returns an empty array without opening a
        /// reader.
        /// </summary>
        public static byte[] AddOnEveryPage(byte[] PDF, System.Drawing.Point Position, float Groesse, string Text, byte[] Password = null)
        {
            if (PDF == null) return null;
            if (PDF.Length == 0) return new byte[0];
            using (MemoryStream m = new MemoryStream())
            using (PdfReader pr = Password == null ? new PdfReader(PDF) : new PdfReader(PDF, Password))
            using (PdfStamper st = new PdfStamper(pr, m))
            {
                int n = pr.NumberOfPages,
                    i = 0;
                PdfContentByte pcb;
                // The font is created once and reused on every page. CP1252 limits Text to the
                // characters of that code page.
                var fnt = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.EMBEDDED);
                // Page numbers in iText start at 1, so i is incremented before it is used. It runs
                // from 1 to n inclusive.
                while (i < n)
                {
                    i++;
                    // Over-content is drawn above the existing page content, so the text stays
                    // visible over filled areas.
                    pcb = st.GetOverContent(i);
                    pcb.BeginText();
                    pcb.SetFontAndSize(fnt, Groesse);
                    pcb.SetTextMatrix(Position.X, Position.Y);
                    pcb.ShowText(Text);
                    pcb.EndText();
                }
                // Closing the stamper writes the changed document into m, so ToArray must follow
                // it.
                st.Close();
                return m.ToArray();
            }
        }
        /// <summary>
        /// Fills a single field of a form file and writes the flattened result to ResultFile, which
        /// is created or overwritten. Flattening turns every field of the result into static
        /// content, not just the one that was set.
        /// </summary>
        public static void FormFill(string FieldName, string FieldValue, string FormFile, string ResultFile, byte[] Password = null)
        {
            PdfReader reader;
            if (Password == null)
                reader = new PdfReader(FormFile);
            else
                reader = new PdfReader(FormFile, Password);
            using (PdfStamper stamper = new PdfStamper(reader, new FileStream(ResultFile, FileMode.Create)))
            {
                var form = stamper.AcroFields;
                form.SetField(FieldName, FieldValue);
                stamper.FormFlattening = true;
                stamper.Close();
            }
        }
        /// <summary>
        /// The overload chain defaults to no password, flattening on and case-sensitive key
        /// matching.
        /// </summary>
        public static byte[] FormFillAll(IDictionary data, byte[] PDF) => FormFillAll(data, PDF, null, true);
        public static byte[] FormFillAll(IDictionary data, byte[] PDF, byte[] Password) => FormFillAll(data, PDF, Password, true);
        public static byte[] FormFillAll(IDictionary data, byte[] PDF, byte[] Password, bool flatten) => FormFillAll(data, PDF, Password, flatten, false);
        /// <summary>
        /// IgnoreCase uses current-culture comparison for the match between field source names and
        /// data keys. An encrypted PDF without a Password raises InvalidOperationException.
        /// </summary>
        public static byte[] FormFillAll(IDictionary data, byte[] PDF, byte[] Password, bool flatten, bool IgnoreCase = false)
        {
            // Fills every field of the form in place. A field's existing value, read by ci, serves
            // as its composite format string.
            void de(AcroFields fields)
            {
                Func<string, string, bool> CaseGleich = (s, t) => t.Equals(s, IgnoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture);
                // Lazily yields data values in the order of QuellNamen. Each source name yields at
                // most the first key that matches it. With IgnoreCase, keys "x" and "X" both match
                // source "x", but only the first one is used. gesehen is created anew for each
                // enumeration.
                IEnumerable<object> dh(string[] QuellNamen)
                {
                    List<string> gesehen = new List<string>();
                    // A key matches only if it equals QuellName and no earlier match for an equal
                    // name was recorded. A source name repeated in one field, as in "A$A",
                    // therefore yields its value only once.
                    bool di(string s, string QuellName)
                    {
                        bool c2(string t) => CaseGleich(QuellName, t);
                        bool c = !gesehen.Any(c2) && c2(s);
                        if (c) gesehen.Add(s);
                        return c;
                    }
                    foreach (var QuellName in QuellNamen)
                        foreach (var key in data.Keys)
                            if (di(key.ToString(), QuellName))
                                yield return data[key];
                }
                // Example: with data X="1" and Y="2", field "X$Y" whose value is "{1}-{0}" becomes
                // "2-1". Without a value it becomes the plain concatenation "12".
                foreach (var f in fields.Fields.Keys)
                {
                    var get = dh(f.Split(FELDTRENNER));
                    // If the format string refers to more values than were matched, string.Format
                    // throws FormatException and no PDF is returned.
                    string format = ci(fields.Fields[f]);
                    string value = string.IsNullOrWhiteSpace(format) ? IEnumerableEx.Concatenate(get, "") : string.Format(format, get.ToArray());
                    fields.SetField(f, value);
                }
            }
            // The password overload is chosen here. The encryption check below only applies when
            // no password was given.
            PdfReader r;
            if (Password == null)
                r = new PdfReader(PDF);
            else
                r = new PdfReader(PDF, Password);
            // Encrypted input without its password is rejected before any field is touched.
            if (Password == null && r.IsEncrypted())
                throw new InvalidOperationException("PDF darf nicht verschlüsselt sein!");
            using (var m = new MemoryStream())
            {
                using (PdfStamper stamper = new PdfStamper(r, m))
                {
                    var form = stamper.AcroFields;
                    de(form);
                    if (flatten) stamper.FormFlattening = true;
                    // Keeps m open when the stamper closes, so its bytes can still be read after
                    // Close.
                    stamper.Writer.CloseStream = false;
                    stamper.Close();
                    return m.ToArray();
                }
            }
        }
        /// <summary>
        /// Returns the /V entry of the field's first widget dictionary as text. When that
        /// dictionary has no /V key, null is returned, and FormFillAll then concatenates instead of
        /// formatting.
        /// </summary>
        internal static string ci(AcroFields.Item Feld)
        {
            // GetValue(0) is the merged dictionary of the first widget. Other widgets of the same
            // field are not consulted.
            var p = Feld.GetValue(0);
            var k = p.Keys.Where(a => a.ToString().Equals("/V"));
            if (k.Count() != 1)
                return null;
            return p.Get(k.ElementAt(0)).ToString();
        }
        /// <summary>
        /// Places the image under the existing content of page 1 only. Its top-right corner sits at
        /// the fixed point (541, 805), which equals AddImageOn's default corner on an A4 page.
        /// </summary>
        public static byte[] AddImage(byte[] PDF, string ImageFileName, byte[] Password = null)
        {
            PdfReader r;
            if (Password == null)
                r = new PdfReader(PDF);
            else
                r = new PdfReader(PDF, Password);
            using (var m = new MemoryStream())
            {
                using (PdfStamper stamper = new PdfStamper(r, m))
                {
                    iTextSharp.text.Image i = iTextSharp.text.Image.GetInstance(ImageFileName);
                    // ScaleToFit keeps the aspect ratio, so at most one side reaches its limit. A
                    // 266 x 100 image becomes 133 x 50.
                    i.ScaleToFit(133, 71);
                    // Subtracting the scaled size anchors the top-right corner. The 133 x 50
                    // example lands at (408, 755).
                    i.SetAbsolutePosition(541 - i.ScaledWidth, 805 - i.ScaledHeight);
                    // Under-content lies beneath the page content, so opaque page content can
                    // cover the image.
                    PdfContentByte page = stamper.GetUnderContent(1);
                    page.AddImage(i);
                    stamper.Writer.CloseStream = false;
                    stamper.Close();
                    return m.ToArray();
                }
            }
        }
        /// <summary>
        /// PageNum is 1-based. The image is drawn over the page content, and its top-right corner
        /// is kept at distance rechts from the right edge and oben from the top.
        /// </summary>
        public static byte[] AddImageOn(byte[] PDF, string ImageFileName, int PageNum, float Width = 133, float Height = 71, float rechts = 54, float oben = 37)
        {
            var r = new PdfReader(PDF);
            {
                using (var m = new MemoryStream())
                {
                    using (PdfStamper stamper = new PdfStamper(r, m))
                    {
                        iTextSharp.text.Image i = iTextSharp.text.Image.GetInstance(ImageFileName);
                        var s = r.GetPageSizeWithRotation(PageNum);
                        i.ScaleToFit(Width, Height);
                        // The offsets are measured from the right and top edges of the given page
                        // as it is shown (its rotation included). For example, on A4 (595 x 842)
                        // an image scaled to 133 x 50 with the defaults lands at x = 595 - 54 -
                        // 133 = 408 and y = 842 - 37 - 50 = 755.
                        i.SetAbsolutePosition(s.Width - rechts - i.ScaledWidth, s.Height - oben - i.ScaledHeight);
                        PdfContentByte page = stamper.GetOverContent(PageNum);
                        page.AddImage(i);
                        stamper.Writer.CloseStream = false;
                        stamper.Close();
                        return m.ToArray();
                    }
                }
            }
        }
        /// <summary>
        /// Places the scaled image with its lower-left corner at (links, unten) in PDF units from
        /// the page's lower-left corner. With the defaults it sits in that corner.
        /// </summary>
        public static byte[] AddImageOn2(byte[] PDF, string ImageFileName, int PageNum, float Width = 133, float Height = 71, float links = 0, float unten = 0)
        {
            PdfReader r = new PdfReader(PDF);
            using (MemoryStream m = new MemoryStream())
            using (PdfStamper stamper = new PdfStamper(r, m))
            {
                iTextSharp.text.Image i = iTextSharp.text.Image.GetInstance(ImageFileName);
                var s = r.GetPageSize(PageNum);
                i.ScaleToFit(Width, Height);
                i.SetAbsolutePosition(links, unten);
                PdfContentByte page = stamper.GetOverContent(PageNum);
                page.AddImage(i);
                stamper.Writer.CloseStream = false;
                stamper.Close();
                return m.ToArray();
            }
        }

        /// <summary>
        /// The document is opened without a password to read its encryption flag. The reader is
        /// disposed before the result is returned.
        /// </summary>
        public static bool IsEncrypted(byte[] PDF)
        {
            using (PdfReader r = new PdfReader(PDF))
            {
                return r.IsEncrypted();
            }
        }

        /// <summary>
        /// Opens PDF once without a password. Only if it turns out encrypted is it reopened with
        /// Password. Encrypted input without a password throws InvalidOperationException.
        /// </summary>
        [CLSCompliant(false)]
        public static PdfReader CreateReader(byte[] PDF, byte[] Password)
        {
            PdfReader r = new PdfReader(PDF);
            if (r.IsEncrypted())
                if (Password != null)
                    r = new PdfReader(PDF, Password);
                else
                    throw new InvalidOperationException("PDF darf nicht verschlüsselt sein!");
            return r;
        }
        /// <summary>
        /// Lays page p of reader onto cb as a viewer shows it: the matrix turns the imported
        /// content a quarter turn clockwise for /Rotate 90, shifted up by the rotated page height
        /// so it lands inside the page, counter-clockwise for 270 and a half turn for 180. Other
        /// pages are copied unchanged.
        /// </summary>
        internal static void Einlegen(PdfContentByte cb, PdfReader reader, int p)
        {
            var page = cb.PdfWriter.GetImportedPage(reader, p);
            var size = reader.GetPageSizeWithRotation(p);
            int rotation = reader.GetPageRotation(p);
            if (rotation == 90)
            {
                // Worked example: an A4 page with /Rotate 90 has a shown size of 842 x 595. Its
                // corner (0,0) maps to (0,595) and its corner (595,842) maps to (842,0).
                cb.AddTemplate(page, 0, -1f, 1f, 0, 0, size.Height);
            }
            else if (rotation == 270)
            {
                // For /Rotate 270 on A4 the corner (0,0) maps to (842,0) and (595,842) maps to
                // (0,595).
                cb.AddTemplate(page, 0, 1f, -1f, 0, size.Width, 0);
            }
            else if (rotation == 180)
            {
                // A half turn maps (x,y) to (width - x, height - y), keeping the page within its
                // own bounds.
                cb.AddTemplate(page, -1f, 0, 0, -1f, size.Width, size.Height);
            }
            else
            {
                cb.AddTemplate(page, 1f, 0, 0, 1f, 0, 0);
            }
        }
        public static byte[] Concatenate(params byte[][] args) => Concatenate(args, null);
        /// <summary>
        /// Null and empty entries of args are skipped. With none left the result is an empty array.
        /// Every input goes through CreateReader, so encrypted inputs need Password. A null args
        /// array throws before any reader is opened.
        /// </summary>
        [CLSCompliant(false)]
        public static byte[] Concatenate(byte[][] args, byte[] Password = null)
        {
            List<byte[]> l;
            using (var m = new MemoryStream())
            {
                l = new List<byte[]>();
            // The filter runs before any reader is opened, so l[0] is always a real input when the
            // loop starts.
            foreach (var x in args)
                if ((x != null) && (x.Length > 0))
                    l.Add(x);
            if (l.Count > 0)
            {
                try
                {
                    int i = 0;
                    PdfReader reader = CreateReader(l[i], Password);
                    int n = reader.NumberOfPages;
                    // The initial size only matters until SetPageSize is called for the first
                    // page.
                    using (var document = new Document(reader.GetPageSizeWithRotation(1)))
                    {
                        PdfWriter writer = PdfWriter.GetInstance(document, m);
                        document.Open();
                        PdfContentByte cb = writer.DirectContent;
                        while (i < l.Count)
                        {
                            int p = 0;
                            while (p < n)
                            {
                                p++;
                                // Each output page takes the size of its source page as shown,
                                // before NewPage starts it, so mixed sizes and rotations are kept.
                                document.SetPageSize(reader.GetPageSizeWithRotation(p));
                                document.NewPage();
                                Einlegen(cb, reader, p);
                            }
                            i++;
                            // After the last input the document is closed and the bytes are
                            // returned from inside the loop.
                            if (i < l.Count)
                            {
                                reader = CreateReader(l[i], Password);
                                n = reader.NumberOfPages;
                            }
                            else
                            {
                                document.Close();
                                return m.ToArray();
                            }
                        }
                        document.Close();
                    }
                }
                catch (Exception e)
                {
                    // Message and stack trace go to standard error before the exception is
                    // rethrown unchanged.
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);
                    // Errors are written to stderr and passed on to the caller.
                    throw;
                }
            }
            // Reached when every input was null or empty, and then returns an empty array.
            return m.ToArray();
            }
        }
        /// <summary>
        /// Joins the inputs with the SelectPdf library instead of iTextSharp. Null and empty
        /// entries are dropped, and the first remaining document receives the others in order. A
        /// null or fully empty args returns an empty array.
        /// </summary>
        public static byte[] Concatenate2(params byte[][] args)
        {
             using (var m = new MemoryStream())
            {
            var l = args?.Where(x => x != null && x.Length > 0).ToList();
            if (l == null || l.Count == 0)
                return Array.Empty<byte>();
            // Each input is wrapped in its own MemoryStream over the caller's array.
            var p = new SelectPdf.PdfDocument(new MemoryStream(l[0]));
            for (int i = 1; i < l.Count; i++)
            {
                var q = new SelectPdf.PdfDocument(new MemoryStream(l[i]));
                p.Append(q);
            }
            p.Save(m);
            return m.ToArray();
            }
        }

        /// <summary>
        /// Concatenates like Concatenate but without password support. The first input is opened
        /// directly without an encryption check, while later inputs are checked.
        /// </summary>
        public static byte[] ConcatenateAlt(byte[][] args)
        {
            using (var m = new MemoryStream())
            {
            try
            {
                int i = 0;
                // Skips leading null or empty entries before the first reader is opened; with none
                // left the empty result is returned.
                while ((i >= args.Length) || (args[i] == null) || (args[i].Length == 0))
                    if (i < args.Length)
                        i++;
                    else
                        return m.ToArray();
                // At this point args[i] is the first non-null, non-empty entry.
                PdfReader reader = new PdfReader(args[i]);
                int n = reader.NumberOfPages;
                using (var document = new Document(reader.GetPageSizeWithRotation(1)))
                {
                    PdfWriter writer = PdfWriter.GetInstance(document, m);
                    document.Open();
                    PdfContentByte cb = writer.DirectContent;
                    while (i < args.Length)
                    {
                        int p = 0;
                        while (p < n)
                        {
                            p++;
                            document.SetPageSize(reader.GetPageSizeWithRotation(p));
                            document.NewPage();
                            Einlegen(cb, reader, p);
                        }
                        // Advances past null or empty entries. Reaching the end of args closes the
                        // document and returns the result.
                        do
                        {
                            i++;
                            if (i >= args.Length)
                            {
                                document.Close();
                                return m.ToArray();
                            }
                        }
                        while (args[i] == null || args[i].Length == 0);
                        if (i < args.Length)
                        {
                            reader = new PdfReader(args[i]);
                            // Encrypted inputs after the first are rejected. The exception is
                            // caught below, logged, and passed on.
                            if (reader.IsEncrypted())
                                throw new InvalidOperationException("PDF darf nicht verschlüsselt sein!");
                            n = reader.NumberOfPages;
                        }
                    }
                    document.Close();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                throw;
            }
            return m.ToArray();
        }
        }
        /// <summary>
        /// Converts HTML to an A4 PDF. Relative image sources are resolved against RequestUri
        /// first, so XMLWorker can load them.
        /// </summary>
        public static byte[] HtmlToPdf(string strHtml, Uri RequestUri) => ConvertHTMLToPDF(strHtml, RequestUri);

        /// <summary>
        /// A parse error does not throw. The PDF then contains a red "Error!" paragraph with the
        /// exception message, along with whatever content was parsed before the error.
        /// </summary>
        private static byte[] ConvertHTMLToPDF(string HTMLCode, Uri RequestUri, Rectangle format = null)
        {
            format = format ?? PageSize.A4;

            string strHtml = MakeImgTagsRelative(HTMLCode, RequestUri);
            using (StringReader sr = new StringReader(strHtml))
            using (MemoryStream msReturn = new MemoryStream())
            {
                // The four numbers are the left, right, top and bottom margins in points.
                // SetMargins repeats the same values.
                using (Document pdfDoc = new Document(format, 56.69f, 42.52F, 85.04f, 56.69f))
                {
                    pdfDoc.SetMargins(56.69f, 42.52F, 85.04f, 56.69f);
                    PdfWriter pdfWriter = PdfWriter.GetInstance(pdfDoc, msReturn);
                    pdfDoc.Open();
                    try
                    {
                        // XMLWorker expects XHTML, so markup that is not well-formed is likely to
                        // end in the catch branch.
                        XMLWorkerHelper.GetInstance().ParseXHtml(pdfWriter, pdfDoc, sr);
                    }
                    catch (Exception ee)
                    {
                        //Create PDF Error
                        Paragraph p = new Paragraph("Error!" + ee.Message);
                        // A Paragraph built from one string holds a single chunk, whose font is
                        // coloured red.
                        Chunk c = p.Chunks[0];
                        if (c != null)
                        {
                            c.Font.Color = BaseColor.Red;
                        }
                        pdfDoc.Add(p);
                    }
                    finally
                    {
                        // Closing in finally writes the document into msReturn in both outcomes,
                        // before ToArray reads it.
                        pdfDoc.Close();
                    }
                    return msReturn.ToArray();
                }
            }
        }
        private static string MakeImgTagsRelative(string strHtml, Uri RequestUri)
        {
            if (string.IsNullOrEmpty(strHtml))
                return string.Empty;

            string s = strHtml;
            // Matches from "<img" lazily up to the first ">". Line breaks inside a tag are covered
            // by the \n alternative.
            string pattern = "<img(.|\\n)+?>";
            string str2 = string.Empty;
            // RightToLeft yields the tags from the end of the string backwards. Replacing a later
            // tag with a longer one therefore never shifts the indices of tags still to be
            // processed.
            MatchCollection all = Regex.Matches(strHtml, pattern, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
            foreach (Match match2 in all)
            {
                if (match2.Success)
                {
                    string input = match2.Value;
                    // Captures the value between the first quote after src= and the next quote.
                    // The character class also accepts '|' as a quote.
                    string pattern2 = @"src=['|\""](.+?)['|\""]";
                    Regex regex = new Regex(pattern2,RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    Match match = regex.Match(match2.Value);
                    if (match.Success)
                    {
                        // The path keeps its case; a path relative to the page is resolved
                        // against RequestUri.
                        str2 = match.Groups[1].Value;
                        // The scheme test is case-insensitive and looks anywhere in the path, so
                        // an absolute path with another scheme is still resolved against
                        // RequestUri.
                        if (!str2.ToLower().Contains("http://") && !str2.ToLower().Contains("https://"))
                        {
                            // Example: with a request URI ending in /app/page.aspx, src
                            // "img/a.png" becomes that host's /app/img/a.png. The new attribute
                            // always uses double quotes.
                            str2 = "src=\"" + new Uri(RequestUri, str2).AbsoluteUri + "\"";
                            input = input.Remove(match.Index, match.Length);
                            input = input.Insert(match.Index, str2);
                            // match2.Index refers to the unchanged original string. This is valid
                            // because only later parts of s have been changed so far.
                            s = s.Remove(match2.Index, match2.Length);
                            s = s.Insert(match2.Index, input);
                        }
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Writes a page number centred on (x, y) on every page, with the same point for all page
        /// sizes. Null input returns null and empty input returns an empty array.
        /// </summary>
        public static byte[] Paginate(byte[] PDF, float x = 510, float y = 15, Func<int, int, string> GetText = null, byte[] Password = null)
        {
            if (PDF == null) return null;
            if (PDF.Length == 0) return new byte[0];
            using (MemoryStream m = new MemoryStream())
            using (PdfReader pr = Password == null ? new PdfReader(PDF) : new PdfReader(PDF, Password))
            using (PdfStamper st = new PdfStamper(pr, m))
            {
                // Bold 10-point Helvetica is used for every page number.
                var Font = FontFactory.GetFont(FontFactory.HELVETICA, 10, iTextSharp.text.Font.BOLD);

                int n = pr.NumberOfPages;
                for (int i = 1; i <= n; i++)
                {
                    string Text = null;
                    if (GetText != null)
                        Text = GetText(i, n);
                    // GetText receives the 1-based page and the total. Returning null falls back
                    // to the default, for example "3/7" on page 3 of 7.
                    Text = Text ?? i.ToString() + "/" + n.ToString();

                    // Rotation 0 keeps the text horizontal in page space, which ignores any
                    // /Rotate of the page.
                    ColumnText.ShowTextAligned(st.GetOverContent(i), Element.ALIGN_CENTER, new Phrase(Text, Font), x, y, 0);
                }
                st.Close();
                return m.ToArray();
            }
        }

        public static byte[] Paginate(byte[] PDF, PaginationsPositionen PaginationsPosition, Func<int, int, string> GetText = null, byte[] Password = null, System.Drawing.Rectangle padding = default)
        {
            if (PDF == null) return null;
            if (PDF.Length == 0) return new byte[0];
            using (MemoryStream m = new MemoryStream())
            using (PdfReader pr = Password == null ? new PdfReader(PDF) : new PdfReader(PDF, Password))
            using (PdfStamper st = new PdfStamper(pr, m))
            {
                var Font = FontFactory.GetFont(FontFactory.HELVETICA, 10, iTextSharp.text.Font.BOLD);
                int n = pr.NumberOfPages;
                for (int i = 1; i <= n; i++)
                {
                    string Text = null;
                    if (GetText != null)
                        Text = GetText(i, n);
                    Text = Text ?? i.ToString() + "/" + n.ToString();
                    // The position is computed per page, as the page is shown (its rotation
                    // included), so mixed page sizes each get their own position.
                    var (x, y) = CalcPaginationsPosition(pr.GetPageSizeWithRotation(i), PaginationsPosition, padding);
                    ColumnText.ShowTextAligned(st.GetOverContent(i), Element.ALIGN_CENTER, new Phrase(Text, Font), x, y, 0);
                }
                st.Close();
                return m.ToArray();
            }
        }

        /// <summary>
        /// Meant to combine one vertical flag (Oben or Unten) with one horizontal flag (Links,
        /// Mitte or Rechts), as in Unten | Rechts.
        /// </summary>
        [Flags]
        public enum PaginationsPositionen
        {
            Oben = 1,
            Unten = 2,

            Links = 4,
            Mitte = 8,
            Rechts = 16
        }

        /// <summary>
        /// x is the centre point of the centred text and y its baseline, both in PDF units on the
        /// rectangle passed in.
        /// </summary>
        private static (float x, float y) CalcPaginationsPosition(Rectangle rectangle, PaginationsPositionen paginationsPosition, System.Drawing.Rectangle padding = default)
        {
            // The padding's X, Y, Width and Height are the distances from the left, top, right
            // and bottom edges.
            if (padding == default)
                padding = new System.Drawing.Rectangle(20, 20, 20, 20);

            float t = rectangle.Top;
            float r = rectangle.Right;

            float x = 0, y = 0;

            // Oben wins over Unten, and Links over Mitte over Rechts. A missing vertical or
            // horizontal flag leaves that coordinate at 0. With the default padding on A4 (595 x
            // 842): Unten|Rechts gives (575, 20), Oben|Mitte gives (297.5, 822).
            if (paginationsPosition.HasFlag(PaginationsPositionen.Oben))
                y = t - padding.Top;
            else if (paginationsPosition.HasFlag(PaginationsPositionen.Unten))
                y = padding.Height;
            // For Mitte the centre is shifted by the right padding minus the left padding. Padding
            // (10, 20, 30, 20) on A4 gives x = 297.5 + 30 - 10 = 317.5.
            if (paginationsPosition.HasFlag(PaginationsPositionen.Links))
                x = padding.Left;
            else if (paginationsPosition.HasFlag(PaginationsPositionen.Mitte))
                x = (r / 2) + padding.Width - padding.Left;
            else if (paginationsPosition.HasFlag(PaginationsPositionen.Rechts))
                x = r - padding.Width;

            return (x, y);
        }

        /// <summary>
        /// Opens the document without a password. The reader is not disposed here.
        /// </summary>
        public static int GetNumberOfPages(byte[] PDF)
            => new PdfReader(PDF).NumberOfPages;

        /// <summary>
        /// Copies only pages that have font or XObject resources and a content stream longer than
        /// 160 bytes. A page without a resource dictionary is always dropped. If no page qualifies,
        /// an empty array is returned.
        /// </summary>
        public static byte[] RemoveBlankPages(byte[] PDF)
        {
            using (var m = new MemoryStream())
            {
                PdfReader reader = null;
                RandomAccessSourceFactory sourceFactory = null;
                RandomAccessFileOrArray raf = null;
                Document document = null;
                PdfCopy writer = null;
                PdfImportedPage page = null;
                try
                {
                    reader = new PdfReader(PDF);
                    sourceFactory = new RandomAccessSourceFactory();
                    raf = new RandomAccessFileOrArray(PDF);
                    document = new Document(reader.GetPageSizeWithRotation(1));
                    writer = new PdfCopy(document, m);
                    document.Open();

                    for (int i2 = 1; i2 <= reader.NumberOfPages; ++i2)
                    {
                        // GetPageN returns the page's dictionary, whose /Resources decide whether
                        // the page can show text or images.
                        var dict = reader.GetPageN(i2);
                        var resources = dict.GetAsDict(PdfName.Resources);
                        // Starts as true, so a page whose /Resources entry is missing counts as
                        // having nothing to show.
                        var noFontsOrImages = true;
                        if (resources != null)
                        {
                            noFontsOrImages = (resources.Get(PdfName.Font) == null && resources.Get(PdfName.Xobject) == null);
                        }

                        // Each page's decision is printed to standard output.
                        Console.WriteLine(i2 + " noFontsOrImages " + noFontsOrImages);
                        if (!noFontsOrImages)
                        {
                            // The raw content stream of the page is read through raf, and its byte
                            // length decides whether the page is kept.
                            byte[] content = reader.GetPageContent(i2, raf);


                            using (var baos = new MemoryStream())
                            {
                                baos.Write(content, 0, content.Length);
                                Console.WriteLine((i2 + baos.Length) + " > BLANK_THRESHOLD " + (baos.Length > 160));

                                // Example: a page with fonts but only 120 bytes of content is
                                // dropped, while one with 161 bytes is kept.
                                if (baos.Length > 160)
                                {
                                    // PdfCopy imports the page unchanged, including its own size
                                    // and rotation.
                                    page = writer.GetImportedPage(reader, i2);
                                    writer.AddPage(page);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The document is closed before the writer and sources, so the copied pages
                    // are written to m before the reader is released. A document without a
                    // kept page cannot be closed; the result is then empty.
                    if (page != null)
                    {
                        document?.Close();
                        writer?.Close();
                    }
                    raf?.Close();
                    reader?.Close();
                }
                // page stays null only when no page was copied, and then the empty array is
                // returned instead of an unfinished stream.
                return page == null ? Array.Empty<byte>() : m.ToArray();
            }
        }
        #endregion
    }
}
