using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using TextFieldParserCore;
namespace csv_tfp.Standard
{
    public class Csv
    {
        public static DataTable ToDataTable(string FileName, string Delimiter = ",", Encoding encoding = null)
        {
            // A null encoding falls back to UTF-8.
            encoding = encoding ?? Encoding.UTF8;

            DataTable dataTable = new DataTable();
            using (TextFieldParser parser = new TextFieldParser(FileName, encoding)
            {
                HasFieldsEnclosedInQuotes = true,
                TextFieldType = FieldType.Delimited,
                TrimWhiteSpace = true
            })
            {
                parser.SetDelimiters(Delimiter);
                // Distinct keeps the first occurrence of each header name; the fields under a
                // repeated name are left out of every row, so the data stays under its header.
                List<string> header = parser.ReadFields().ToList();
                dataTable.Columns.AddRange(header.Distinct().Select(colName => new DataColumn(colName) { AllowDBNull = true }).ToArray());
                bool[] ersteSpalte = header.Select((colName, i) => header.IndexOf(colName) == i).ToArray();

                // Each data row is passed to Rows.Add as an object array, so a row with more
                // fields than the table has columns throws, while shorter rows leave the remaining
                // columns null.
                while (!parser.EndOfData)
                    dataTable.Rows.Add(parser.ReadFields().Where((s, i) => i >= ersteSpalte.Length || ersteSpalte[i]).Select((s) => string.IsNullOrEmpty(s) ? null : s).ToArray());
            }
            return dataTable;
        }
    }
}
