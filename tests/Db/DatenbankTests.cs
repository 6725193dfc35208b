/*
 * Checks the NORDEREN.DB connection extensions on a SQL Server connection from ConnectionManager:
 * name/value parameters, result types, DataTable injection, bulk copy and the Guard transaction
 * wrapper. Most facts work on #-prefixed temporary tables, which belong to the connection and
 * disappear with it. The Guard fact writes to Gesellschaften with IDs 990001 and 990002 and
 * deletes its one committed row at the end. One fact also opens a MySqlConnector connection to
 * check that Inject refuses a connection from another provider.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Allgemein.Verbindung;
using NORDEREN.DB;
using Xunit;

namespace Tests.Db
{
    /// <summary>003's DB helpers (NORDEREN.DB) on the connection ConnectionManager opens from the config.</summary>
    public class DatenbankTests
    {
        [Fact]
        public void Execute_Fill_und_ExecuteList_mit_Name_Wert_Parametern()
        {
            // SQL Server datetime keeps milliseconds only in steps ending in 0, 3 or 7, so .123
            // comes back unchanged and the equality checks below hold.
            var datum = new DateTime(2024, 2, 29, 13, 14, 15, 123);
            using (var c = ConnectionManager.GetConnection())
            {
                Assert.IsType<SqlConnection>(c);
                // The numeric(18,0) IDENTITY column makes @@IDENTITY and ID come back as decimal,
                // which id + 1 and ExecuteList<decimal> rely on.
                c.ExecuteNonQuery("CREATE TABLE #tmpWerte (ID numeric(18,0) IDENTITY(1,1), Name nvarchar(50), Betrag decimal(10,2) NULL, Datum datetime, Ok bit, Daten varbinary(max))");
                // the ID after an insert comes back as decimal
                var id = Assert.IsType<decimal>(c.Execute("INSERT INTO #tmpWerte (Name, Betrag, Datum, Ok, Daten) VALUES (@name, @betrag, @datum, @ok, @daten); SELECT @@IDENTITY",
                    "@name", "Müller's", "@betrag", 1234.5m, "@datum", datum, "@ok", true, "@daten", new byte[] { 1, 2, 0, 255 }));
                // A null parameter value stores SQL NULL in Betrag, and ExecuteNonQuery returns
                // the affected row count, 1.
                Assert.Equal(1, c.ExecuteNonQuery("INSERT INTO #tmpWerte (Name, Betrag, Datum, Ok) VALUES (@name, @betrag, @datum, 0)", "@name", "Schmidt", "@betrag", null, "@datum", datum));

                // Passed as a parameter, the apostrophe in the pattern needs no escaping. Single
                // also shows that Schmidt does not match.
                var r = Assert.Single(c.Fill("SELECT TOP 1 * FROM #tmpWerte WHERE Name LIKE '%' + @teil + '%'", "@teil", "ler'").Rows.Cast<DataRow>());
                Assert.Equal(("Müller's", 1234.50m, datum, true), ((string)r["Name"], (decimal)r["Betrag"], (DateTime)r["Datum"], (bool)r["Ok"]));
                Assert.Equal(new byte[] { 1, 2, 0, 255 }, (byte[])r["Daten"]);

                // Both rows share the date, so ordering by ID gives id and then id + 1, the second
                // insert's identity.
                Assert.Equal(new List<decimal> { id, id + 1 }, c.ExecuteList<decimal>("SELECT ID FROM #tmpWerte WHERE Datum = @d ORDER BY ID", "@d", datum));
                // Retrieve: a NULL value and no row at all give the default that the caller names
                Assert.Equal(20m, c.Retrieve("SELECT Betrag FROM #tmpWerte WHERE ID = @id", 20m, "@id", id + 1));
                Assert.Equal(20m, c.Retrieve("SELECT Betrag FROM #tmpWerte WHERE ID = @id", 20m, "@id", 0m));
                // Without a default, Retrieve<decimal?> gives the value, or null for the NULL
                // column.
                Assert.Equal(1234.5m, c.Retrieve<decimal?>("SELECT Betrag FROM #tmpWerte WHERE ID = @id", "@id", id));
                Assert.Null(c.Retrieve<decimal?>("SELECT Betrag FROM #tmpWerte WHERE ID = @id", "@id", id + 1));
            }
        }

        [Fact]
        public void Inject_einer_DataTable_Append_ExecuteDictionary_und_SingleID()
        {
            var dt = new DataTable();
            dt.Columns.Add("VID", typeof(decimal));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Betrag", typeof(decimal));
            dt.Rows.Add(990001m, "eins", 1.5m);
            dt.Rows.Add(990002m, null, 0.125m);
            using (var c = ConnectionManager.GetConnection())
            {
                // Inject creates #tmpListe from the DataTable's columns and fills it with both
                // rows.
                c.Inject(dt, "#tmpListe");
                // Name IS NULL OR Name = 'eins' selects both rows, so the dictionary holds both
                // VIDs with their amounts.
                Assert.Equal(new Dictionary<decimal, decimal> { { 990001m, 1.5m }, { 990002m, 0.125m } },
                    c.ExecuteDictionary<decimal, decimal>("SELECT VID, Betrag FROM #tmpListe WHERE Name IS NULL OR Name = @n", "@n", "eins"));
                // Append creates nothing and adds the rows to the table there is (DataManager's IDs)
                dt.Rows[0]["VID"] = 990003m;
                // Appending the same two rows with the first VID changed makes four rows: 990001,
                // 990002, 990003 and 990002 again.
                DbConnectionExtension.Inject(c, null, dt, "#tmpListe", DbConnectionExtension.InjectOption.Append);
                Assert.Equal(4, c.Execute("SELECT COUNT(*) FROM #tmpListe"));
                // the one candidate that exists, found by the key column that is named
                Assert.Equal(990003m, c.SingleID("#tmpListe", new List<decimal> { 990003m, 990009m }, 0m, "VID"));
                Assert.Equal(0m, c.SingleID("#tmpListe", new List<decimal> { 990002m }, 0m, "VID"));
                Assert.Equal(0m, c.SingleID("#tmpListe", new List<decimal>(), 0m, "VID"));
            }
            // another provider's connection (the MariaDB behind the stand-in, test.sh) is refused before Overwrite drops its table
            using (var m = new MySqlConnector.MySqlConnection("Server=127.0.0.1;Port=13306;User ID=standin;Database=Alnolin"))
            {
                m.Open();
                m.ExecuteNonQuery("CREATE TEMPORARY TABLE tmpFremd (ID int); INSERT INTO tmpFremd VALUES (1)");
                // Overwrite throws InvalidOperationException on this connection, and the count
                // afterwards shows tmpFremd still has its row.
                Assert.Throws<InvalidOperationException>(() => DbConnectionExtension.Inject(m, null, dt, "tmpFremd", DbConnectionExtension.InjectOption.Overwrite));
                // MySqlConnector returns COUNT(*) as a long, hence 1L.
                Assert.Equal(1L, m.Execute("SELECT COUNT(*) FROM tmpFremd"));
            }
        }

        [Fact]
        public void BulkInsert_mit_Mapping_und_der_Fehler_ohne_AggregateException()
        {
            var quelle = new DataTable();
            quelle.Columns.Add("Nr", typeof(decimal));
            quelle.Columns.Add("Text", typeof(string));
            // In 1200 rows, every third Text (i = 0, 3, … 1197) is null, which gives the 400 NULL
            // names counted below.
            for (int i = 0; i < 1200; i++) quelle.Rows.Add(990000m + i, i % 3 == 0 ? null : "Zeile " + i);
            using (var c = ConnectionManager.GetConnection())
            {
                c.ExecuteNonQuery("CREATE TABLE #tmpBulk (Lfd int IDENTITY(1,1) PRIMARY KEY, ID numeric(18,0), Name varchar(100))");
                // The mapping sends Nr to ID and Text to Name; the identity column Lfd is left to
                // the server.
                quelle.BulkInsert(c, "#tmpBulk", new Dictionary<string, string> { { "Nr", "ID" }, { "Text", "Name" } });
                Assert.Equal(1200, c.Execute("SELECT COUNT(*) FROM #tmpBulk"));
                Assert.Equal(400, c.Execute("SELECT COUNT(*) FROM #tmpBulk WHERE Name IS NULL"));
                // Row i = 1199 has ID 990000 + 1199 = 991199 and, since 1199 % 3 is 2, a name that
                // is not null.
                Assert.Equal("Zeile 1199", c.Execute("SELECT Name FROM #tmpBulk WHERE ID = @id", "@id", 991199m));

                // the sync form hands on the copy's own exception, not an AggregateException; the
                // client reports the missing table as the server's SqlException or wraps it in an
                // InvalidOperationException ("Cannot access destination table"), as timing has it
                var fehler = Assert.ThrowsAny<Exception>(() => quelle.BulkInsert(c, "#tmpGibtEsNicht"));
                // When the client has wrapped the error, one level is unwrapped, so either form
                // passes.
                Assert.IsType<SqlException>(fehler is InvalidOperationException ? fehler.InnerException : fehler);
            }
        }

        [Fact]
        public void Guard_rollt_bei_Fehler_alles_zurueck_und_die_Verbindung_bleibt_nutzbar()
        {
            var dt = new DataTable();
            dt.Columns.Add("ID", typeof(decimal));
            dt.Columns.Add("Nummer", typeof(string));
            dt.Rows.Add(990002m, "990002");
            const string zaehlen = "SELECT COUNT(*) FROM Gesellschaften WHERE ID BETWEEN 990001 AND 990002";
            using (var c = ConnectionManager.GetConnection())
            {
                // the shape of Freigabe.Speichern and the managers' BulkInsertAsync in the transaction
                var ex = c.Guard(t =>
                {
                    // Every statement in the lambda takes the transaction t, so the insert of
                    // 990001 and the bulk copy of 990002 both run inside it.
                    c.ExecuteNonQuery("INSERT INTO Gesellschaften (ID, Nummer) VALUES (@ID, @Nr)", t, "@ID", 990001m, "@Nr", "990001");
                    dt.BulkInsertAsync(c, "Gesellschaften", t, 240).Wait();
                    // Inside the transaction both rows are visible.
                    Assert.Equal(2, c.Execute(zaehlen, t));
                    // The query on a missing table fails. Guard rolls back and returns the
                    // exception instead of throwing it, and SQL Server error 208 is "invalid
                    // object name".
                    c.ExecuteNonQuery("SELECT Spalte FROM GibtEsNicht", t);
                });
                Assert.Equal(208, Assert.IsType<SqlException>(ex).Number);
                // After the rollback, neither row remains.
                Assert.Equal(0, c.Execute(zaehlen));

                // a wrong statement outside a transaction: the same connection goes on
                Assert.Throws<SqlException>(() => c.Fill("SELEKT 1"));
                // The failed SELEKT leaves the connection open and usable.
                Assert.Equal(ConnectionState.Open, c.State);
                // A Guard that succeeds returns null and commits, so 990001 with a null Nummer is
                // counted once and then removed again.
                Assert.Null(c.Guard(t => c.ExecuteNonQuery("INSERT INTO Gesellschaften (ID, Nummer) VALUES (@ID, @Nr)", t, "@ID", 990001m, "@Nr", null)));
                Assert.Equal(1, c.Execute(zaehlen));
                c.ExecuteNonQuery("DELETE FROM Gesellschaften WHERE ID = @ID", "@ID", 990001m);
            }
        }
    }
}
