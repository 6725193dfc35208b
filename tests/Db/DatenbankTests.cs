using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Allgemein.Verbindung;
using Xunit;

namespace Tests.Db
{
    /// <summary>The database jobs through ConnectionManager and SqlClient, against the schema in db/ (test.sh starts the server).</summary>
    public class DatenbankTests
    {
        static SqlCommand Befehl(DbConnection c, string sql, params object[] werte)
        {
            var cmd = (SqlCommand)c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < werte.Length; i += 2) cmd.Parameters.AddWithValue((string)werte[i], werte[i + 1] ?? DBNull.Value);
            return cmd;
        }

        [Fact]
        public void GetConnection_oeffnet_die_konfigurierte_SqlConnection()
        {
            using (var c = ConnectionManager.GetConnection())
            {
                Assert.IsType<SqlConnection>(c);
                Assert.Equal(ConnectionState.Open, c.State);
                Assert.Equal(0, (int)Befehl(c, "SELECT COUNT(*) FROM Tabellen WHERE Name = @n", "@n", "gibt es nicht").ExecuteScalar());
            }
        }

        [Fact]
        public void Parameter_und_Temp_Tabelle_ueber_mehrere_Befehle()
        {
            var datum = new DateTime(2024, 2, 29, 13, 14, 15, 123);
            using (var c = ConnectionManager.GetConnection())
            {
                Befehl(c, "CREATE TABLE #tmpWerte (ID numeric(18,0), Name nvarchar(50), Betrag decimal(10,2), Datum datetime, Ok bit, Daten varbinary(max))").ExecuteNonQuery();
                Assert.Equal(1, Befehl(c, "INSERT INTO #tmpWerte VALUES (@id, @name, @betrag, @datum, @ok, @daten)",
                    "@id", 7m, "@name", "Müller's", "@betrag", 1234.5m, "@datum", datum, "@ok", true, "@daten", new byte[] { 1, 2, 0, 255 }).ExecuteNonQuery());
                var t = new DataTable();
                new SqlDataAdapter(Befehl(c, "SELECT TOP 1 * FROM #tmpWerte WHERE Name LIKE '%' + @teil + '%'", "@teil", "ler'")).Fill(t);
                var r = Assert.Single(t.Rows.Cast<DataRow>());
                Assert.Equal(7m, (decimal)r["ID"]);
                Assert.Equal("Müller's", (string)r["Name"]);
                Assert.Equal(1234.50m, (decimal)r["Betrag"]);
                Assert.Equal(datum, (DateTime)r["Datum"]);
                Assert.True((bool)r["Ok"]);
                Assert.Equal(new byte[] { 1, 2, 0, 255 }, (byte[])r["Daten"]);
            }
        }

        [Fact]
        public void BulkCopy_schreibt_alle_Zeilen_in_die_Temp_Tabelle()
        {
            var quelle = new DataTable();
            quelle.Columns.Add("ID", typeof(decimal));
            quelle.Columns.Add("Name", typeof(string));
            quelle.Columns.Add("Datum", typeof(DateTime));
            for (int i = 0; i < 1200; i++) quelle.Rows.Add(i, i % 3 == 0 ? null : "Zeile " + i, new DateTime(2020, 1, 1).AddDays(i));
            using (var c = ConnectionManager.GetConnection())
            {
                Befehl(c, "CREATE TABLE #tmpBulk (Nr int IDENTITY(1,1) PRIMARY KEY, ID numeric(18,0), Name varchar(100), Datum datetime)").ExecuteNonQuery();
                using (var bulk = new SqlBulkCopy((SqlConnection)c) { DestinationTableName = "#tmpBulk" })
                {
                    foreach (DataColumn s in quelle.Columns) bulk.ColumnMappings.Add(s.ColumnName, s.ColumnName);
                    bulk.WriteToServer(quelle);
                }
                Assert.Equal(1200, (int)Befehl(c, "SELECT COUNT(*) FROM #tmpBulk").ExecuteScalar());
                Assert.Equal(400, (int)Befehl(c, "SELECT COUNT(*) FROM #tmpBulk WHERE Name IS NULL").ExecuteScalar());
                Assert.Equal("Zeile 1199", Befehl(c, "SELECT Name FROM #tmpBulk WHERE ID = 1199 AND Datum = @d", "@d", new DateTime(2023, 4, 14)).ExecuteScalar());
            }
        }

        [Fact]
        public void Zurueckgerollte_Transaktion_hinterlaesst_nichts()
        {
            string name = "Test_" + Guid.NewGuid().ToString("N");
            using (var c = ConnectionManager.GetConnection())
            {
                using (var t = c.BeginTransaction(IsolationLevel.Serializable))
                {
                    var cmd = Befehl(c, "INSERT INTO Tabellen (Name, MaxID) VALUES (@n, 5)", "@n", name);
                    cmd.Transaction = (SqlTransaction)t;
                    cmd.ExecuteNonQuery();
                    var zaehlen = Befehl(c, "SELECT COUNT(*) FROM Tabellen WHERE Name = @n", "@n", name);
                    zaehlen.Transaction = (SqlTransaction)t;
                    Assert.Equal(1, (int)zaehlen.ExecuteScalar());
                    t.Rollback();
                }
                Assert.Equal(0, (int)Befehl(c, "SELECT COUNT(*) FROM Tabellen WHERE Name = @n", "@n", name).ExecuteScalar());
            }
        }

        [Fact]
        public void ID_nach_dem_Insert_ist_decimal()
        {
            using (var c = ConnectionManager.GetConnection())
            {
                var id = (decimal)Befehl(c, "INSERT INTO DMS_Schlagwort (Schlagwort) VALUES (LEFT(@s, 50)); SELECT @@IDENTITY", "@s", "Schlagwort " + Guid.NewGuid()).ExecuteScalar();
                Assert.True(id > 0);
                Assert.Equal(id, (decimal)Befehl(c, "SELECT ID FROM DMS_Schlagwort WHERE ID = @id", "@id", id).ExecuteScalar());
                Befehl(c, "DELETE DMS_Schlagwort WHERE ID = @id", "@id", id).ExecuteNonQuery();
            }
        }

        [Fact]
        public void Falsche_Anweisung_wirft_SqlException_und_die_Verbindung_bleibt_nutzbar()
        {
            using (var c = ConnectionManager.GetConnection())
            {
                var ex = Assert.Throws<SqlException>(() => Befehl(c, "SELECT Spalte FROM GibtEsNicht").ExecuteScalar());
                Assert.Equal(208, ex.Number);
                Assert.Throws<SqlException>(() => Befehl(c, "SELEKT 1").ExecuteNonQuery());
                Assert.Equal(ConnectionState.Open, c.State);
                Assert.Equal(2, (int)Befehl(c, "SELECT 1 + 1").ExecuteScalar());
            }
        }

        [Fact]
        public void GetNewID_zaehlt_den_Zaehler_der_Tabelle_hoch()
        {
            string name = "Test_" + Guid.NewGuid().ToString("N");
            using (var c = ConnectionManager.GetConnection())
            {
                Befehl(c, "INSERT INTO Tabellen (Name, MaxID) VALUES (@n, 41)", "@n", name).ExecuteNonQuery();
                var cmd = Befehl(c, "GetNewID", "@Tabellenname", name);
                cmd.CommandType = CommandType.StoredProcedure;
                Assert.Equal(42m, (decimal)cmd.ExecuteScalar());
                Assert.Equal(43m, (decimal)cmd.ExecuteScalar());
                cmd.Parameters[0].Value = "gibt es nicht";
                Assert.Null(cmd.ExecuteScalar());
                Befehl(c, "DELETE FROM Tabellen WHERE Name = @n", "@n", name).ExecuteNonQuery();
            }
        }

        [Fact]
        public void Statusskript_mit_Variablen_Schleife_und_Prozedur_setzt_die_Status()
        {
            // the shape of Vertrag.StatusSetzen: DECLARE, WHILE EXISTS, SELECT TOP 1 @x = ..., EXEC NeuerStatus
            var vid = 900000000m + new Random().Next(1000000);
            using (var c = ConnectionManager.GetConnection())
            {
                Befehl(c, "CREATE TABLE #tmpNeueStatus (VertragsID decimal(18,0), Status varchar(100), AbDatum datetime, Bemerkung varchar(max), Username varchar(100))").ExecuteNonQuery();
                Befehl(c, "INSERT INTO #tmpNeueStatus VALUES (@v, 'Antrag', '01.02.2024', NULL, 'test'); INSERT INTO #tmpNeueStatus VALUES (@v, 'Vertrag', '01.03.2024', 'ok', 'test')", "@v", vid).ExecuteNonQuery();
                Befehl(c, @"DECLARE @VertragsID As decimal(18,0)
DECLARE @AbDatum    As DateTime
DECLARE @Status     As varchar(100)
DECLARE @Bemerkung  As varchar(max)
DECLARE @Username   As varchar(100)
WHILE EXISTS(SELECT 1 FROM #tmpNeueStatus)
BEGIN
   SELECT TOP 1 @VertragsID = VertragsID, @AbDatum = AbDatum, @Status = Status, @Bemerkung = Bemerkung, @Username = Username FROM #tmpNeueStatus ORDER BY AbDatum

	EXEC NeuerStatus @VertragsID, @Status, @AbDatum, @Username, @Bemerkung

   DELETE FROM #tmpNeueStatus WHERE VertragsID=@VertragsID AND AbDatum=@AbDatum AND Status=@Status AND (Bemerkung=@Bemerkung OR (Bemerkung IS NULL AND @Bemerkung IS NULL)) AND Username=@Username
END; DROP TABLE #tmpNeueStatus;").ExecuteNonQuery();
                var t = new DataTable();
                new SqlDataAdapter(Befehl(c, "SELECT Status, Datum, GueltigBis FROM Vertragsstatus WHERE Vertraege = @v ORDER BY Datum", "@v", vid)).Fill(t);
                Assert.Equal(2, t.Rows.Count);
                Assert.Equal(new DateTime(2024, 3, 1), (DateTime)t.Rows[0]["GueltigBis"]);
                Assert.Equal("Vertrag", t.Rows[1]["Status"]);
                Assert.Equal(new DateTime(9999, 12, 31), (DateTime)t.Rows[1]["GueltigBis"]);
                Befehl(c, "DELETE FROM Vertragsstatus WHERE Vertraege = @v", "@v", vid).ExecuteNonQuery();
            }
        }
    }
}
