/*
 * Loads per-contract constants from the VertragsKonstanten table as string dictionaries and keeps
 * them in a static cache for up to 240 seconds under a lock. It can also overlay values from a
 * Freigabe onto a copy of those constants. A second path recomputes the Faktor column of
 * Provisionsformel. GetData reads changed formulas and upper-cases known column names in them,
 * CalcAlleFaktoren evaluates each row in parallel, and WriteData bulk-loads the results into a
 * global temp table and updates the source table from it.
 */
using NORDEREN.DB;
using NORDEREN.Collections;
using NORDEREN.Mathematik;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace Alnolin.Abrechnung.Business
{
	public class Helper
	{
		public static List<string> Fehler = new List<string>();
		/// <summary>
		/// Shared by every caller and only touched inside lock(lck) in ErmittleAlleKonstanten.
		/// </summary>
		static List<CacheElement> Cache = new List<CacheElement>();

		/// <summary>
		/// Entries older than this many seconds are purged at the start of each
		/// ErmittleAlleKonstanten call.
		/// </summary>
		const int MAX_CACHE_SECONDS = 240;

		static object lck = new object();

		public static Dictionary<string, string> ErmittleKonstanten(DbConnection Connection, decimal VertragsID, Freigabe freigabe = null)
		{
			// Goes through the cache, so the result may be up to 240 seconds old; a contract with
			// no row gives null.
			var vertragskonstanten = ErmittleAlleKonstanten(Connection, new[] { VertragsID });

			return vertragskonstanten.TryGetValue(VertragsID, out var result) ? ErgaenzeFreigabeKonstanten(result, freigabe) : null;
		}

		internal static Dictionary<string, string> ErgaenzeFreigabeKonstanten(Dictionary<string, string> vertragskonstanten, Freigabe freigabe)
		{
			if (vertragskonstanten == null) return null;
			// Copies the cached dictionary so the overlay never changes the cache, and keeps the
			// comparer so key matching behaves as in the source.
			var konstanten = new Dictionary<string, string>(vertragskonstanten, vertragskonstanten.Comparer);
			// A null Freigabe yields no entries, so the copy comes back unchanged; null values are
			// skipped so they cannot blank out a contract constant.
			foreach (var konstante in ErmittleFreigabeKonstanten(freigabe))
			    if (konstante.Value != null) 
					konstanten.Overwrite(konstante.Key, konstante.Value);
			return konstanten;
        }
		
		static Dictionary<string, string> ErmittleFreigabeKonstanten(Freigabe freigabe)
		{
			var konstanten = new Dictionary<string, string>();
			if (freigabe != null)
			{
				// Same-named contract constants get overwritten by these keys.
				konstanten.Add("FEINHEITEN", freigabe.Einheiten.ToString());
				konstanten.Add("FSOLL", freigabe.SollBetrag.ToString());
				konstanten.Add("FIST", freigabe.IstBetrag.ToString());
				konstanten.Add("FTEAM1", freigabe.Team1Betrag.ToString());
				konstanten.Add("FTEAM2", freigabe.Team2Betrag.ToString());
				konstanten.Add("FPROVISIONSART", freigabe.Provisionsart);
			}
			return konstanten;
		}

		internal static Dictionary<decimal, Dictionary<string, string>> LadeAuftragskonstanten(DbConnection connection, IEnumerable<decimal> vertragsIDs)
		{
			// Duplicates are removed first; an empty list returns before querying, since SQL
			// Server rejects an empty IN list.
			var auftragsNrs = vertragsIDs.Distinct().ToArray();
			var konstanten = new Dictionary<decimal, Dictionary<string, string>>();
			if (auftragsNrs.Length == 0) return konstanten;
			// Unlike ErmittleAlleKonstanten, this neither reads nor fills the cache.
			using (var auftragskonstanten = connection.Fill($"SELECT * FROM VertragsKonstanten WHERE VertragsID In ({auftragsNrs.Concatenate(",")})"))
			    for (int i = 0; i < auftragskonstanten.Rows.Count; i++)
			    {
				    decimal vertragsid = (decimal)auftragskonstanten.Rows[i]["VertragsID"];
				    // Only the first row per VertragsID is kept.
				    if (!konstanten.ContainsKey(vertragsid))
					    konstanten.Add(vertragsid, auftragskonstanten.Rows[i].Ceiling<string>());
			    }
			
			return konstanten;
		}

		public static Dictionary<decimal, Dictionary<string, string>> ErmittleAlleKonstanten(DbConnection Connection, IEnumerable<decimal> VertragsIDs)
		{
			lock (lck)
			{
				var now = DateTime.Now;
				// Purging before the hit check keeps expired entries from counting as hits.
				Cache.RemoveAll(ce => (now - ce.Update).TotalSeconds > MAX_CACHE_SECONDS);
				// A hit needs every requested ID cached, and it returns the whole cache, including
				// IDs not asked for; an empty ID list always counts as a hit and runs no query.
				if (VertragsIDs.All(VID => Cache.Exists(ce => ce.VID == VID)))
					return Cache.ToDictionary(cb => cb.VID, cb => cb.VKonstanten);

				var result = new Dictionary<decimal, Dictionary<string, string>>();
				string sql = "SELECT * FROM VertragsKonstanten WHERE VertragsID In ({0})";

				sql = String.Format(sql, VertragsIDs.Concatenate(","));

				foreach (DataRow row in Connection.Fill(sql).Rows)
				{
					decimal VID = (decimal)row["VertragsID"];
					var VKonstanten = row.Ceiling<string>();

					// The first row per ID wins, as in LadeAuftragskonstanten.
					if (!result.ContainsKey(VID))
					{
						result.Add(VID, VKonstanten);
						// Each VID stays in Cache at most once, which ToDictionary on a hit
						// requires, since it throws on duplicate keys.
						Cache.RemoveAll(ce => ce.VID == VID);
						Cache.Add(new CacheElement() { Update = now, VID = VID, VKonstanten = VKonstanten });
					}
				}
				return result;
			}
		}


		public static List<string> GetAllNames(DbConnection Connection)
		{
			// Both branches read the column names of dbo.VertragsKonstanten through the same
			// connection.
			if (Connection is SqlConnection _Connection1)
				return _useConnection1(_Connection1);

			return _useConnection1(Connection);


			List<string> _useConnection1(DbConnection Connection)
			{
				return Connection.GetColumnNames("VertragsKonstanten", "dbo");
			}
		}


		public static void CalcAlleFaktoren(SqlConnection Connection, Action<int, int, double> progressCallback = null)
		{
			// ForAll runs on several threads and DataRow writes are not thread-safe, so results
			// are collected here and written to the rows one by one afterwards.
			var berechneteFaktoren = new ConcurrentDictionary<DataRow, string>();
			int verarbeitet = 0;
			
			var dt = GetData(Connection);
			int gesamtAnzahl = dt.Rows.Count;
			// With zero rows nothing is reported in the loop, which also keeps the division in the
			// percent calculation from using zero.
			bool reportProgress = progressCallback != null && gesamtAnzahl > 0;
			
			if (reportProgress) 
				progressCallback?.Invoke(0, gesamtAnzahl, 0);
			
			dt.AsEnumerable()
			  .AsParallel()
			  .WithDegreeOfParallelism(Environment.ProcessorCount)
			  .ForAll(row => 
			  {
			      try
			      {
			          string Eingang = row.fs("Eingang");
			          string Ausgang = row.fs("Ausgang");
			          var berechneterFaktor = FaktorBerechnen(Eingang, Ausgang);
			          berechneteFaktoren[row] = berechneterFaktor;
			      }
			      catch (Exception ex)
			      {
			          // A failing row gets the message as its factor instead of stopping the run.
			          berechneteFaktoren[row] = "Error: " + ex.Message;
			      }
			      finally
			      {
			          // Fortschritt aktualisieren (thread-sicher)
			          var currentProgress = Interlocked.Increment(ref verarbeitet);
			          // Reports every 100th row and the last; for 250 rows the callbacks come at
			          // 100, 200 and 250 (40%, 80%, 100%).
			          if (reportProgress && (currentProgress % 100 == 0 || currentProgress == gesamtAnzahl))
			          {
				            double percent = (double)currentProgress / gesamtAnzahl * 100;
				            progressCallback?.Invoke(currentProgress, gesamtAnzahl, percent);
			          }
			      }
			  });
			
			foreach (var row in berechneteFaktoren.Keys)
			{
				row["Faktor"] = berechneteFaktoren[row];
			}
			WriteData(Connection, dt);
			
			// Finalen Fortschritt melden
			progressCallback?.Invoke(gesamtAnzahl, gesamtAnzahl, 100);
		}


		private static DataTable GetData(SqlConnection connection)
		{
			// ISNULL lets rows without a FaktorDatum qualify, and '' AS Faktor adds the empty
			// column that CalcAlleFaktoren fills.
			string sql = @"
        SELECT  ID, Eingang, Ausgang, '' AS Faktor 
        FROM    Provisionsformel 
        WHERE   Updatedatum >= ISNULL(FaktorDatum, '1950-01-01')";
			
			var dt = connection.Fill(sql);

			// An empty result skips the column-name lookup.
			if (dt.Rows.Count == 0) return dt;

			var names = GetAllNames(connection);

			foreach (DataRow row in dt.Rows)
			{
				// Rows with a null formula part keep their text unchanged but are still evaluated
				// later.
				if (row.fs("Eingang") == null || row.fs("Ausgang") == null) continue;
				row["Eingang"] = ReplaceNamesWithAllCaps(row.fs("Eingang"), names);
				row["Ausgang"] = ReplaceNamesWithAllCaps(row.fs("Ausgang"), names);
			}

			return dt;
		}

		private static void WriteData(SqlConnection connection, DataTable dt)
		{
			// ## makes a global temp table; dropping it first means each run starts empty.
			connection.ExecuteNonQuery("IF OBJECT_ID('tempdb..##TempProvisionsformel') IS NOT NULL DROP TABLE ##TempProvisionsformel");
			connection.ExecuteNonQuery(@"CREATE TABLE ##TempProvisionsformel (ID DECIMAL, Faktor VARCHAR(MAX))");

			using (SqlBulkCopy sbc = new SqlBulkCopy(connection))
			{
				sbc.DestinationTableName = "##TempProvisionsformel";
				// Only ID and Faktor are copied; Eingang and Ausgang are not mapped.
				sbc.ColumnMappings.Add("ID", "ID");
				sbc.ColumnMappings.Add("Faktor", "Faktor");
				sbc.WriteToServer(dt);
			}

			// GETDATE() raises FaktorDatum, so the row is only selected again by GetData once
			// Updatedatum reaches that date.
			string updateSql = @"
        UPDATE p
        SET    Faktor = tmp.Faktor,
               FaktorDatum = GETDATE()
        FROM   Provisionsformel p
        INNER JOIN ##TempProvisionsformel tmp ON p.ID = tmp.ID";

			connection.ExecuteNonQuery(updateSql);
		}


		static string ReplaceNamesWithAllCaps(string input, List<string> names)
		{
			foreach (string name in names)
			{
				// Word boundaries restrict matches to whole words: with name "Soll", "soll*2"
				// becomes "SOLL*2" but "Sollwert" stays; Escape makes the name match literally.
				string pattern = @"\b" + Regex.Escape(name) + @"\b";
				input = Regex.Replace(input, pattern, name.ToUpper(), RegexOptions.IgnoreCase);
			}
			return input;
		}


		public static string FaktorBerechnen(string strEin, string strAus)
		{
			var result = Formelparser.QFunction(strEin, strAus);
			if (result != null)
			{
				// This only pauses an attached debugger when the result contains a comma;
				// otherwise the result is returned unchanged.
				if (result.Contains(',') && Debugger.IsAttached) Debugger.Break();
			}
			return result;
		}
	}
}
