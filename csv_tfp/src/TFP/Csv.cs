/*
 * Loads a delimited text file into a DataTable, defaulting to UTF-8 when no encoding is given. The
 * first record supplies the column names, and Unique renames any repeats so every column is
 * distinct. Each later record is added as a row of strings, with quoted fields honored, whitespace
 * trimmed and empty fields stored as nulls.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace csv_tfp.TFP
{
    public class Csv
    {
        public static DataTable ToDataTable(string FileName, string Delimiter = ",", Encoding Encoding = null)
        {
            if (Information.IsNothing(Encoding))
                Encoding = System.Text.Encoding.UTF8;

            var Table = new DataTable();

            using (var Parser = new TextFieldParser(FileName, Encoding)
            {
                HasFieldsEnclosedInQuotes = true,
                TextFieldType = FieldType.Delimited,
                TrimWhiteSpace = true
            })
            {
                Parser.SetDelimiters(Delimiter);

                // Header Id,Name,Name becomes columns Id, Name and Name2.
                Parser.ReadFields().ToList().Unique()
                      .ForEach(x => Table.Columns.Add(x));

                Table.Columns.Cast<DataColumn>().ToList()
                     .ForEach(x => x.AllowDBNull = true);

                while (!Parser.EndOfData)
                {
                    Table.Rows.Add(Parser.ReadFields()
                                         .Select(x => (string)BlankToNothing(x))
                                         .ToArray());
                    Debug.WriteLine(Table.Rows.Count.ToString());
                }
            }

            return Table;
        }

        private static object BlankToNothing(string Value)
        {
            // Blank fields become nulls, which the row stores as DBNull rather than as empty text.
            return string.IsNullOrEmpty(Value) ? null : Value;
        }
    }
}
