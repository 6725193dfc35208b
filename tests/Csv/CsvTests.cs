/*
 * Feeds the same CSV text to three readers and compares the DataTables they build. These are
 * csv_tfp's TFP and Standard and NORDEREN's CSVTool. The theory checks behaviour all three share.
 * The two facts show how TFP and Standard differ on repeated header names.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests.Csv
{
    public class CsvTests
    {
        static string Datei(string inhalt)
        {
            var pfad = Path.GetTempFileName();
            // The text is written as UTF-8, so each reader must decode the umlaut.
            File.WriteAllText(pfad, inhalt, Encoding.UTF8);
            return pfad;
        }

        static DataTable Lies(string kopie, string inhalt)
        {
            var datei = Datei(inhalt);
            // Any name other than "TFP" or "Standard" falls through to CSVTool.
            switch (kopie)
            {
                case "TFP": return csv_tfp.TFP.Csv.ToDataTable(datei, ";");
                case "Standard": return csv_tfp.Standard.Csv.ToDataTable(datei, ";");
                default: return NORDEREN.Text.CSVTool.ToDataTable(datei, ";");
            }
        }

        static string[] Spalten(DataTable dt) => dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();

        [Theory]
        [InlineData("TFP")]
        [InlineData("Standard")]
        [InlineData("CSVTool")]
        public void Liest_Kopfzeile_Anfuehrung_und_Leerfeld(string kopie)
        {
            // The quoted first field contains the separator, and the second field is empty.
            var dt = Lies(kopie, "Name;Ort;PLZ\n\"Müller; GmbH\";;12345\n");
            Assert.Equal(new[] { "Name", "Ort", "PLZ" }, Spalten(dt));
            Assert.Equal("Müller; GmbH", dt.Rows[0]["Name"]);
            // An empty field becomes DBNull, not an empty string.
            Assert.Equal(DBNull.Value, dt.Rows[0]["Ort"]);
            Assert.Equal("12345", dt.Rows[0]["PLZ"]);
        }

        [Fact]
        public void TFP_benennt_wiederholte_Kopfnamen_ohne_Kollision_um()
        {
            var dt = Lies("TFP", "A;A;A2\n1;2;3\n");
            // TFP appends "2" to a repeated name. The second "A" becomes "A2", which clashes with
            // the real "A2", so that one becomes "A22". All three values are kept.
            Assert.Equal(new[] { "A", "A2", "A22" }, Spalten(dt));
            Assert.Equal(new object[] { "1", "2", "3" }, dt.Rows[0].ItemArray);
        }

        [Fact]
        public void Standard_laesst_wiederholten_Kopfnamen_weg_und_Daten_bleiben_unter_ihrem_Kopf()
        {
            var dt = Lies("Standard", "A;B;A;C\n1;2;3;4\n");
            Assert.Equal(new[] { "A", "B", "C" }, Spalten(dt));
            // Standard drops the second "A" column together with its value 3, and "C" still gets
            // 4.
            Assert.Equal(new object[] { "1", "2", "4" }, dt.Rows[0].ItemArray);
        }
    }
}
