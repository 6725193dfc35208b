/*
 * Reads rows of the Produkte table into Produkt objects in three ways. The ID constructor loads
 * one row into itself, Load(params decimal[]) fetches a set of IDs by joining against a temporary
 * ID table, and GetProdukte reads every row. All three queries select the same columns and aliases
 * and pass each row to RowToProdukt, so a column change must be made in every query. The SQL turns
 * a NULL Gesellschaften into -1 and NULL text columns into empty strings.
 */
using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Alnolin.DBSpecial.Helper
{
	/// <summary>
	/// Represents a Produkt from the database
	/// </summary>
	public class Produkt
	{
		public decimal ID { get; set; }
		public decimal Gesellschaft { get; set; }
		public string Nummer { get; set; } = String.Empty;
		public string Langbezeichnung { get; set; } = String.Empty;
		public string Kurzbezeichnung { get; set; } = String.Empty;
		public string Tarif { get; set; } = String.Empty;
		public string Sparte { get; set; } = String.Empty;
		public DateTime Gueltig_ab { get; set; }
		public DateTime Gueltig_bis { get; set; }
		public bool USt { get; set; }

		#region ctor

		/// <summary>
		/// Konstruktor erstellt ein leeres Produkt-Objekt
		/// </summary>
		public Produkt()
		{ }

		/// <summary>
		/// Konstruktor lädt ein bestimmtes Produkt aus der Datenbank
		/// </summary>
		/// <param name="ID"></param>
		public Produkt(decimal ID)
		{
			// ID must be set before Load, because Load binds this.ID as the @ID parameter and then
			// overwrites every field from the row.
			this.ID = ID;
			this.Load();
		}
		#endregion ctor

		#region Laden
		/// <summary>
		/// Lädt die übergebene Produkt-ID
		/// </summary>
		private void Load()
		{
			string sql = "SELECT ID, IsNull(Gesellschaften, -1) AS GID, IsNull(Nummer, '') AS Nummer, IsNull(langbezeichnung, '') AS langbezeichnung, IsNull(kurzbezeichnung, '') AS kurzbezeichnung, IsNull(tarif, '') AS tarif, IsNull(sparte, '') AS sparte, gueltig_ab, gueltig_bis, USt FROM Produkte WHERE ID = @ID";

			using (DbConnection con = ConnectionManager.GetConnection())
			{
				DataTable s = con.Fill(sql, "@ID", this.ID);

				// Only exactly one row is accepted, so a missing ID makes the constructor throw
				// InvalidOperationException rather than leave default values.
				if (s.Rows.Count == 1)
					RowToProdukt(s.Rows[0], this);
				else
					throw new InvalidOperationException($"Produkt {ID} wurde nicht gefunden.");
			}
		}

		/// <summary>
		/// Lädt die Produkte mit den ID aus der übergebenen Liste
		/// </summary>
		public static List<Produkt> Load(params decimal[] IDs)
		{
			#region Datenabruf
			List<Produkt> Produkte = new List<Produkt>();

			// Null or empty input returns an empty list without opening a connection.
			if (IDs == null || IDs.Length == 0)
				return Produkte;

			// Duplicates are removed before the IDs are injected, so 5, 5, 7 becomes 5, 7 and
			// yields at most two products.
			IDs = IDs.Distinct().ToArray();

			string sql = @"SELECT p.ID, IsNull(Gesellschaften, -1) AS GID, IsNull(Nummer, '') AS Nummer, IsNull(langbezeichnung, '') AS langbezeichnung, IsNull(kurzbezeichnung, '') AS kurzbezeichnung, IsNull(tarif, '') AS tarif, IsNull(sparte, '') AS sparte, gueltig_ab, gueltig_bis, USt FROM Produkte p JOIN #tmpProduktIDs t ON t.ID = p.ID";

			using (DbConnection con = ConnectionManager.GetConnection())
			{
				// The temporary table is filled on this same connection before the join runs. IDs
				// with no matching product are simply absent from the result, unlike the single-ID
				// constructor, which throws.
				con.Inject(IDs, "#tmpProduktIDs", "ID");

				DataTable s = con.Fill(sql);

				foreach (DataRow r in s.Rows)
				{
					Produkt neu = new Produkt();
					RowToProdukt(r, neu);
					Produkte.Add(neu);
				}
			}
			#endregion Datenabruf

			return Produkte;
		}

		/// <summary>
		/// Konvertiert eine Datenbankzeile in ein Produkt-Objekt
		/// </summary>
		private static void RowToProdukt(DataRow row, Produkt p)
		{
			// The column names here are the aliases shared by all three queries, such as GID for
			// Gesellschaften.
			p.ID = row.Get<decimal>("ID");
			p.Gesellschaft = row.Get<decimal>("GID");
			p.Nummer = row.Get<string>("Nummer");
			p.Langbezeichnung = row.Get<string>("langbezeichnung");
			p.Kurzbezeichnung = row.Get<string>("kurzbezeichnung");
			p.Tarif = row.Get<string>("tarif");
			p.Sparte = row.Get<string>("sparte");
			p.Gueltig_ab = row.Get<DateTime>("gueltig_ab");
			p.Gueltig_bis = row.Get<DateTime>("gueltig_bis");
			p.USt = row.Get<bool>("USt");
		}
		#endregion Laden

		/// <summary>
		/// Lädt alle Produkt aus der Datenbank
		/// </summary>
		/// <returns></returns>
		public static List<Produkt> GetProdukte()
		{
			#region Datenabruf
			List<Produkt> Produkte = new List<Produkt>();
			string sql = "SELECT ID, IsNull(Gesellschaften, -1) AS GID, IsNull(Nummer, '') AS Nummer, IsNull(langbezeichnung, '') AS langbezeichnung, IsNull(kurzbezeichnung, '') AS kurzbezeichnung, IsNull(tarif, '') AS tarif, IsNull(sparte, '') AS sparte, gueltig_ab, gueltig_bis, USt FROM Produkte";

			using (DbConnection con = ConnectionManager.GetConnection())
			{
				DataTable s = con.Fill(sql);

				foreach (DataRow r in s.Rows)
				{
					Produkt neu = new Produkt();
					RowToProdukt(r, neu);
					Produkte.Add(neu);
				}
			}
			#endregion Datenabruf

			return Produkte;
		}

		/// <summary>
		/// Stellt das Produkt dar.
		/// </summary>
		/// <returns></returns>
		public override string ToString() => $"{this.Langbezeichnung} - {this.Tarif} ({this.Nummer}) //{this.Sparte}";
	}
}
