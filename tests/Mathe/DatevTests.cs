/*
 * Checks that Zeile.Produce formats six values by the types in the column spec and pads the row to
 * 116 columns.
 */
using System;
using NORDEREN.DATEV;
using Xunit;

namespace Tests.Mathe
{
    public class DatevTests
    {
        [Fact]
        public void Zeile_erzeugt_116_Spalten_in_DATEV_Formaten()
        {
            var z = new Zeile("Betrag;Text;Datum;Konto;Text;Datum8");
            var datum = new DateTime(2024, 7, 3);
            // 12.5 becomes "12,50", text is quoted with inner quotes doubled, Datum is ddMM,
            // Datum8 is ddMMyyyy, and null text becomes "". Six filled fields plus 110 semicolons
            // make 116 columns.
            Assert.Equal("12,50;\"Meier; \"\"GmbH\"\"\";0307;8400;\"\";03072024" + new string(';', 110),
                z.Produce(new object[] { 12.5m, "Meier; \"GmbH\"", datum, 8400, null, datum }));
        }
    }
}
