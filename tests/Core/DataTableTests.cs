/*
 * Checks the NORDEREN.DB extension methods that turn DataTable rows into typed values, lists,
 * dictionaries, objects, HTML and CSV files. Each test starts from the same three-row table, whose
 * second row has quotes in its name and a DBNull date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NORDEREN.DB;
using Xunit;

namespace Tests.Core
{
    public class DataTableTests
    {
        public class Zeile { public decimal ID { get; set; } public string Name { get; set; } public DateTime? Datum { get; set; } }

        static DataTable Tabelle()
        {
            var dt = new DataTable();
            dt.Columns.Add("ID", typeof(decimal));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Datum", typeof(DateTime));
            dt.Rows.Add(1m, "Anna", new DateTime(2024, 1, 2));
            dt.Rows.Add(2m, "Bert \"B\"", DBNull.Value);
            dt.Rows.Add(3m, "Carl", new DateTime(2024, 3, 4));
            return dt;
        }

        [Fact]
        public void DataRow_Werte_typisiert()
        {
            var dt = Tabelle();
            // Get<T> converts the decimal ID to int. A second argument is the default for a
            // missing column; without one, a missing column throws ArgumentException.
            Assert.Equal(1, dt.Rows[0].Get<int>("ID"));
            Assert.Equal(2m, dt.Rows[1].fd("ID"));
            Assert.Null(dt.Rows[1].Get<DateTime?>("Datum"));
            Assert.Equal("Anna", dt.Rows[0].Get<string>("Fehlt", "Anna"));
            Assert.Throws<ArgumentException>(() => dt.Rows[0].Get<int>("Fehlt"));
        }

        [Fact]
        public void DataTable_als_Liste_Dictionary_und_Objekte()
        {
            var dt = Tabelle();
            Assert.Equal(new List<decimal> { 1, 2, 3 }, dt.AsList<decimal>("ID"));
            // The true flag keeps the DBNull date as null, so all three rows come back.
            Assert.Equal(new List<DateTime?> { new DateTime(2024, 1, 2), null, new DateTime(2024, 3, 4) }, dt.AsList<DateTime?>("Datum", true));
            // c0 and c1 are the column indexes of key and value; the decimal IDs become int keys.
            Assert.Equal("Carl", dt.AsDictionary<int, string>(c0: 0, c1: 1)[3]);
            var objekte = dt.ToObjects<Zeile>();
            Assert.Equal("Anna", objekte[0].Name);
            Assert.Null(objekte[1].Datum);
            Assert.Equal(new DateTime(2024, 3, 4), objekte[2].Datum);
            // RemoveRows returns how many rows matched: IDs 2 and 3.
            Assert.Equal(2, dt.RemoveRows(r => r.fd("ID") > 1));
            // A column the table lacks is left out of the HTML, and only Anna remains after the
            // removal.
            Assert.Equal("<table><tr><th>Name</th></tr><tr><td>Anna</td></tr></table>", dt.AsHtml(new[] { "Name", "Fehlt" }));
            // a column named as the schema spells it ("SELECT *")
            dt.Columns["Name"].ColumnName = "name";
            Assert.Equal("Anna", dt.ToObjects<Zeile>()[0].Name);
            // markup in stored data is shown as text
            dt.Rows[0]["name"] = "<b>Anna</b> & Co";
            Assert.Equal("<table><tr><th>name</th></tr><tr><td>&lt;b&gt;Anna&lt;/b&gt; &amp; Co</td></tr></table>", dt.AsHtml(new[] { "name" }));
            // CreateFromList replaces the table's contents with a single column named value.
            dt.CreateFromList(new List<decimal> { 1.5m, 2.5m });
            Assert.Equal(new List<decimal> { 1.5m, 2.5m }, dt.AsList<decimal>("value"));
            dt.CreateFromList(new List<string> { "Müller", null });
            Assert.Equal(new List<string> { "Müller", null }, dt.AsList<string>("value", true));
            dt.CreateFromList(new List<int?> { 7, null });
            // Without the flag the null entry is dropped, leaving only 7.
            Assert.Equal(new List<int> { 7 }, dt.AsList<int>("value"));
            dt.CreateFromList(new List<int[]> { new[] { 1, 2 }, new[] { 3 } });
            // Array items are flattened into one column named element.
            Assert.Equal(new List<int> { 1, 2, 3 }, dt.AsList<int>("element"));
        }

        [Fact]
        public void SaveCsv_mit_Spaltenfilter()
        {
            // Column names match regardless of case. With no path given SaveCsv returns the file
            // it wrote, quotes text and doubles inner quotes, and leaves numbers bare.
            var datei = Tabelle().SaveCsv(AllowedColumns: new[] { "id", "NAME" });
            Assert.Equal(new[] { "ID;Name", "1;\"Anna\"", "2;\"Bert \"\"B\"\"\"", "3;\"Carl\"" }, File.ReadAllLines(datei));
            // With ' as the quote character, the inner double quotes stay single.
            Tabelle().SaveCsv(datei, "'", AllowedColumns: new[] { "Name" });
            Assert.Equal(new[] { "Name", "'Anna'", "'Bert \"B\"'", "'Carl'" }, File.ReadAllLines(datei));
            File.Delete(datei);
        }
    }
}
