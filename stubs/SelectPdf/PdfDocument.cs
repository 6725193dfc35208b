// Stand-in for the commercial package Select.Pdf (not served here): only the members that
// NORDEREN.Text.pdf calls to join PDFs, handing the copying on to iTextSharp.LGPLv2.Core's PdfCopy.
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace SelectPdf
{
    public class PdfDocument
    {
        private readonly List<byte[]> teile = new List<byte[]>();

        public PdfDocument(Stream stream)
        {
            using (var m = new MemoryStream())
            {
                stream.CopyTo(m);
                teile.Add(m.ToArray());
            }
        }

        /// <summary>Appends the pages of doc after this document's pages.</summary>
        public void Append(PdfDocument doc) => teile.AddRange(doc.teile);

        /// <summary>Writes all pages, in order, to stream as one PDF; stream stays open.</summary>
        public void Save(Stream stream)
        {
            var document = new Document();
            var copy = new PdfCopy(document, stream);
            copy.CloseStream = false;
            document.Open();
            foreach (var teil in teile)
            {
                var reader = new PdfReader(teil);
                for (int i = 1; i <= reader.NumberOfPages; i++)
                    copy.AddPage(copy.GetImportedPage(reader, i));
                reader.Close();
            }
            document.Close();
        }
    }
}
