/*
 * Runs AgentaHelper's key generators and NORDEREN's command helpers against a live connection. The
 * first test works inside one transaction and rolls it back, so the inserted row and the counters
 * do not remain. The asserts show new IDs and numbers as one past the inserted row's values, and
 * stored counters as one past the value set. The second test checks that bad table names and
 * parameter lists are rejected.
 */
using System;
using System.Data;
using Alnolin.DBSpecial.Helper;
using NORDEREN.DB;
using Xunit;

namespace Tests.DBSpecial
{
    /// <summary>New IDs and numbers (AgentaHelper) and the error paths of NORDEREN's DB helpers they run through.</summary>
    public class SchluesselTests
    {
        [Fact]
        public void Neue_IDs_und_Nummern_in_der_Transaktion()
        {
            // Both using blocks dispose the transaction and the connection even when an assert
            // fails.
            using (var c = ConnectionManager.GetConnection())
            using (var t = c.BeginTransaction())
            {
                // The parameters follow the transaction as name/value pairs.
                c.ExecuteNonQuery("INSERT INTO Gesellschaften (ID, Nummer) VALUES (@ID, @Nr)", t, "@ID", 999999990m, "@Nr", "999999980");
                // 999999990 + 1.
                Assert.Equal(999999991m, AgentaHelper.NewId(c, t, "Gesellschaften"));
                // The number column holds text, but "999999980" is counted on as a number and
                // returned as text: "999999981".
                Assert.Equal("999999981", AgentaHelper.NewNummer(c, t, "Gesellschaften"));
                // NewKeys gives the same ID and number as the two separate calls above.
                Assert.Equal((999999991m, "999999981"), AgentaHelper.NewKeys(c, t, "Gesellschaften"));
                // an int ID column, as NewId reads it
                Assert.Equal(AgentaHelper.NewId(c, t, "Provisionsabrechnung"), AgentaHelper.NewKeys(c, t, "Provisionsabrechnung").Id);
                // A table name carrying extra SQL is rejected with ArgumentException.
                Assert.Throws<ArgumentException>(() => AgentaHelper.NewId(c, t, "Gesellschaften; DROP TABLE Kunden"));

                // The stored counter is set to 41, so the next ID is 42; after setting it to 100,
                // the next is 101.
                AgentaHelper.UpdateTabellen(c, t, "DBSpecialTest", 41, "41");
                Assert.Equal(42m, AgentaHelper.GetNewID("DBSpecialTest", c, t));
                AgentaHelper.UpdateTabellen(c, t, "DBSpecialTest", 100, "100");
                Assert.Equal(101m, AgentaHelper.GetNewID("DBSpecialTest", c, t));
                // A name with no counter row raises DataException.
                Assert.Throws<DataException>(() => AgentaHelper.GetNewID("gibt es nicht", c, t));
                // Rollback discards the inserted row and both counter updates.
                t.Rollback();
            }
        }

        [Fact]
        public void Inject_und_Parameter_Fehlerpfade()
        {
            using (var c = ConnectionManager.GetConnection())
            {
                // a table of that name exists already
                Assert.Throws<InvalidOperationException>(() => c.Inject(new[] { 1m }, "Tabellen"));
                // a name without a value
                Assert.Throws<ArgumentException>(() => c.Execute("SELECT @a", "@a"));
                // Inject fills a temporary table, named with '#', with the given values in column
                // ID; 3 + 4 gives the 7 below.
                c.Inject(new[] { 3m, 4m }, "#tmpFehler");
                // Execute returns a single value, converted here because its exact numeric type is
                // not fixed.
                Assert.Equal(7m, Convert.ToDecimal(c.Execute("SELECT SUM(ID) FROM #tmpFehler")));
            }
        }
    }
}
