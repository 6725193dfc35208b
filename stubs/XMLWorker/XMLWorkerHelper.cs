// Stand-in for the package itextsharp.xmlworker (not served here): only the member that
// NORDEREN.Text.pdf calls, handing the HTML on to iTextSharp.LGPLv2.Core's HtmlWorker.
using System.IO;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;

namespace iTextSharp.tool.xml
{
    public class XMLWorkerHelper
    {
        public static XMLWorkerHelper GetInstance() => new XMLWorkerHelper();

        /// <summary>
        /// Parses the (X)HTML from reader and adds its elements to the open document. The
        /// writer is the document's own and needs no call of its own.
        /// </summary>
        public void ParseXHtml(PdfWriter writer, Document doc, TextReader reader)
        {
            new HtmlWorker(doc).Parse(reader);
        }
    }
}
