// Stand-in for the package TextFieldParserCore (not served here): only the members that
// csv_tfp.Standard calls, handing the parsing on to Microsoft.VisualBasic.FileIO.TextFieldParser.
using System;
using System.Text;
using VB = Microsoft.VisualBasic.FileIO;

namespace TextFieldParserCore
{
    /// <summary>
    /// Only Delimited exists here, unlike the package, which also has FixedWidth; its value 0
    /// equals VB's Delimited.
    /// </summary>
    public enum FieldType { Delimited }

    public class TextFieldParser : IDisposable
    {
        private readonly VB.TextFieldParser parser;

        public TextFieldParser(string path, Encoding encoding)
        {
            parser = new VB.TextFieldParser(path, encoding);
        }

        public bool HasFieldsEnclosedInQuotes { set { parser.HasFieldsEnclosedInQuotes = value; } }

        public FieldType TextFieldType { set { parser.TextFieldType = (VB.FieldType)value; } }

        public bool TrimWhiteSpace { set { parser.TrimWhiteSpace = value; } }

        public bool EndOfData { get { return parser.EndOfData; } }

        public void SetDelimiters(params string[] delimiters) { parser.SetDelimiters(delimiters); }

        public string[] ReadFields() { return parser.ReadFields(); }

        public void Dispose() { parser.Dispose(); }
    }
}
