using System;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    public class CsvTests
    {
        static string Datei(string inhalt)
        {
            var pfad = Path.GetTempFileName();
            File.WriteAllText(pfad, inhalt, Encoding.UTF8);
            return pfad;
        }

        [Fact]
        public void TFP_liest_Kopfzeile_Anfuehrung_und_Leerfeld()
        {
            var dt = csv_tfp.TFP.Csv.ToDataTable(Datei("Name;Ort;PLZ\n\"Müller; GmbH\";;12345\n"), ";");
            Assert.Equal(new[] { "Name", "Ort", "PLZ" }, new[] { dt.Columns[0].ColumnName, dt.Columns[1].ColumnName, dt.Columns[2].ColumnName });
            Assert.Equal("Müller; GmbH", dt.Rows[0]["Name"]);
            Assert.Equal(DBNull.Value, dt.Rows[0]["Ort"]);
            Assert.Equal("12345", dt.Rows[0]["PLZ"]);
        }
    }
}
