// Stand-in for the package TidyManaged (not served here): only the members that
// NORDEREN.Net.Html.Generator calls, handing the work on to HTML Tidy, Debian's libtidy5deb1,
// through P/Invoke. Each setting is passed to tidy under its option name.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TidyManaged
{
    /// <summary>
    /// Each Document holds a native libtidy handle from tidyCreate. Every property setter passes
    /// its value straight to tidy as an option and throws when tidy rejects it. CleanAndRepair
    /// parses the stored bytes, and Save reads the result back.
    /// </summary>
    public enum AutoBool { No, Yes, Auto }
    public enum EncodingType { Utf8 }
    public enum SortStrategy { None, Alphabetical }

    public class Document : IDisposable
    {
        const string Lib = "libtidy.so.5deb1";
        [DllImport(Lib)] static extern IntPtr tidyCreate();
        [DllImport(Lib)] static extern void tidyRelease(IntPtr tdoc);
        [DllImport(Lib)] static extern bool tidyOptParseValue(IntPtr tdoc, string optnam, string val);
        [DllImport(Lib)] static extern int tidyParseString(IntPtr tdoc, byte[] content);
        [DllImport(Lib)] static extern int tidyCleanAndRepair(IntPtr tdoc);
        [DllImport(Lib)] static extern int tidySaveString(IntPtr tdoc, byte[] buffer, ref uint buflen);

        IntPtr doc;
        readonly byte[] inhalt;

        Document(byte[] inhalt)
        {
            this.inhalt = inhalt;
            doc = tidyCreate();
            // Output even where tidy finds errors, and no report on stderr.
            Option("force-output", true);
            Option("show-warnings", false);
            Option("quiet", true);
        }

        /// <summary>Reads the whole stream; it is parsed by CleanAndRepair, after the settings.</summary>
        public static Document FromStream(Stream stream)
        {
            using (var m = new MemoryStream())
            {
                stream.CopyTo(m);
                m.WriteByte(0);
                return new Document(m.ToArray());
            }
        }

        void Option(string name, object wert)
        {
            string s = wert is bool b ? (b ? "yes" : "no") : wert.ToString();
            if (!tidyOptParseValue(doc, name, s))
                throw new ArgumentException("tidy option " + name + ": " + s);
        }

        static string Encoding(EncodingType e) => e.ToString().ToLowerInvariant();

        public bool AddTidyMetaElement { set => Option("tidy-mark", value); }
        public bool AddVerticalSpace { set => Option("vertical-space", value); }
        public AutoBool IndentBlockElements { set => Option("indent", value.ToString().ToLowerInvariant()); }
        public int IndentSpaces { set => Option("indent-spaces", value); }
        public bool LineBreakBeforeBR { set => Option("break-before-br", value); }
        public bool LowerCaseLiterals { set => Option("lower-literals", value); }
        public bool UseColorNames { set => Option("replace-color", value); }
        public int WrapAt { set => Option("wrap", value); }
        public bool OutputXhtml { set => Option("output-xhtml", value); }
        public bool Markup { set => Option("markup", value); }
        public bool AddXmlDeclaration { set => Option("add-xml-decl", value); }
        public EncodingType CharacterEncoding { set => Option("char-encoding", Encoding(value)); }
        public EncodingType InputCharacterEncoding { set => Option("input-encoding", Encoding(value)); }
        public EncodingType OutputCharacterEncoding { set => Option("output-encoding", Encoding(value)); }
        public SortStrategy AttributeSortType { set => Option("sort-attributes", value == SortStrategy.Alphabetical ? "alpha" : "none"); }

        public void CleanAndRepair()
        {
            if (tidyParseString(doc, inhalt) < 0 || tidyCleanAndRepair(doc) < 0)
                throw new InvalidOperationException("tidy could not parse the document");
        }

        /// <summary>The tidied document, read as UTF-8.</summary>
        public string Save()
        {
            uint laenge = 0;
            // The first call has no buffer and only reports the needed length in laenge; the
            // second call fills the buffer.
            tidySaveString(doc, null, ref laenge);
            var puffer = new byte[laenge];
            if (tidySaveString(doc, puffer, ref laenge) < 0)
                throw new InvalidOperationException("tidy could not save the document");
            return System.Text.Encoding.UTF8.GetString(puffer, 0, (int)laenge);
        }

        public void Dispose()
        {
            if (doc != IntPtr.Zero) tidyRelease(doc);
            doc = IntPtr.Zero;
        }
    }
}
