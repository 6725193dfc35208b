/*
 * Loads the whole Direktvertraege table into memory at construction and answers lookups by
 * employee, company, SP flag, reference date, number and Spartengruppe. Text columns are trimmed
 * so that comparisons do not see padding. The indexer returns the first matching contract in load
 * order. A requested SP of false accepts either flag, Nummer matches as a substring of the stored
 * number, and a requested Spartengruppe matches ignoring case or whenever the stored group is
 * "alle". A null or empty Nummer or Spartengruppe turns that filter off.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using NORDEREN.DB;
using NORDEREN.Sys;
using System.Data;
using Alnolin.DBSpecial.Helper;
using BJ.Chronos;

namespace Alnolin.Abrechnung.Business {
	public class Direktvertrag {
		public decimal Mitarbeiter, Gesellschaft;
		public bool SP;
		public Zeitraum Zeitraum;
		public string Spartengruppe, Nummer;

		public Direktvertrag(decimal mitarbeiter, decimal gesellschaften, bool sP, DateTime beginn, DateTime ende, string spartengruppe, string nummer) {
			Mitarbeiter = mitarbeiter;
			Gesellschaft = gesellschaften;
			SP = sP;
			Zeitraum = new Zeitraum(beginn, ende, true);
			Spartengruppe = spartengruppe;
			Nummer = nummer;
		}
	}

	public class DirektvertraegeManager : BaseManager {
		private List<Direktvertrag> Direktvertraege;

		public DirektvertraegeManager(DataManager dm) : base(dm) {
			Direktvertraege = LadeAlleDVs();
		}

		/// <summary>
		/// Ignores dm and any selection, so the contracts of every employee are loaded.
		/// </summary>
		private static List<Direktvertrag> LadeAlleDVs() {
			List<Direktvertrag> result = new List<Direktvertrag>();
			string sql = "SELECT Gesellschaften, Mitarbeiter, Beginn, Ende, IsNull(SP, 0) As SP, Spartengruppe, Mitarbeiternummer FROM Direktvertraege";
			DataTable table = null;
			using (var connection = ConnectionManager.GetConnection()) {
				table = connection.Fill(sql);
			}
			// SP is replaced by 0 in SQL when null and read as a short, so only a stored 1 sets
			// the flag.
			foreach (DataRow r in table.Rows)
				result.Add(new Direktvertrag((decimal)r["Mitarbeiter"], (decimal)r["Gesellschaften"], (short)r["SP"] == 1,
					(DateTime)r["Beginn"], (DateTime)r["Ende"], r["Spartengruppe"].ToString().Trim(), r["Mitarbeiternummer"].ToString().Trim()));
			return result;
		}

		/// <summary>
		/// Gibt den ersten Direktvertrag zurück, der die Werte erfüllt
		/// </summary>
		public Direktvertrag this[decimal Mitarbeiter, decimal Gesellschaft, bool SP, DateTime Stichtag, string Nummer = null, string Spartengruppe = null] =>
			Direktvertraege.FirstOrDefault(dv =>
				dv.Mitarbeiter == Mitarbeiter && dv.Gesellschaft == Gesellschaft &&
					(!SP || dv.SP) && dv.Zeitraum.Contains(Stichtag) &&
					(string.IsNullOrEmpty(Nummer) || dv.Nummer.Contains(Nummer)) &&
					(string.IsNullOrEmpty(Spartengruppe) || StringEx.Equali(dv.Spartengruppe, Spartengruppe, StringComparison.InvariantCultureIgnoreCase) ||
						StringEx.Equali(dv.Spartengruppe, "alle", StringComparison.InvariantCultureIgnoreCase)));
	}
}
