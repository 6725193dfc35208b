/*
 * Loads the rules from the Prozente table, optionally limited to given mandates, and groups them
 * by mandate. Each rule carries its rates, validity period, product, step, employee, Sparte,
 * formula and ProvArt. A null employee, product or step becomes -1 and a null formula an empty
 * string, so callers test for -1 rather than null. The indexer hands out the stored list for one
 * mandate.
 */
using System;
using System.Data;
using System.Collections.Generic;
using NORDEREN.Collections;
using NORDEREN.DB;
using BJ.Chronos;
using NORDEREN.Sys;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business {
	public class Prozente {
		public decimal Prozent, BPProzent, Stornoreserve, Mitarbeiter, Produkt, Stufe, Mandant;
		public string Sparte, Formel, ProvArt;
		public Zeitraum Zeitraum;
		public bool Pauschal;
		public string Spartengruppe;

		public Prozente(decimal prozent, decimal bPProzent, decimal stornoreserve, decimal mitarbeiter, decimal produkt,
			decimal stufe, decimal mandant, DateTime beginn, DateTime ende, string sparte, string formel, string provArt, bool pauschal, string spartengruppe) {
			Prozent = prozent;
			BPProzent = bPProzent;
			Stornoreserve = stornoreserve;
			Mitarbeiter = mitarbeiter;
			Produkt = produkt;
			Stufe = stufe;
			Mandant = mandant;
			Zeitraum = new Zeitraum(beginn, ende, true);
			Sparte = sparte;
			Formel = formel;
			ProvArt = provArt;
			Pauschal = pauschal;
			Spartengruppe = spartengruppe;
		}
	}

	public class ProzenteManager : BaseManager {
		private Dictionary<decimal, List<Prozente>> Prozente;

		public ProzenteManager(DataManager dm, params decimal[] Mandanten) : base(dm) =>
			Prozente = ProzenteLaden(Mandanten);

		public static Dictionary<decimal, List<Prozente>> ProzenteLaden(params decimal[] Mandanten) {
			Dictionary<decimal, List<Prozente>> result = new Dictionary<decimal, List<Prozente>>();
			// Both placeholders receive the same list. When it is empty the filter reads '' = ''
			// OR Mandanten IN (NULL), which holds for every row, so all mandates are loaded;
			// otherwise only rows whose Mandanten is in the list pass.
			string sql = "SELECT Prozent, BPProzent, Stornoreserve, IsNull(Mitarbeiter, -1) As Mitarbeiter, IsNull(Produkt, -1) As Produkt, IsNull(Stufe, -1) As Stufe, GueltigAb, GueltigBis, Mandanten, Sparte, IsNull(Formel, '') As Formel, ProvArt, IsNull(Pauschal, 0) As Pauschal, Spartengruppe FROM Prozente WHERE ('{0}' = '' OR Mandanten IN ({1}))";
			DataTable table;
			string liste = Mandanten.Concatenate(",");
			using (var connection = ConnectionManager.GetConnection())
				table = connection.Fill(string.Format(sql, liste, liste == "" ? "NULL" : liste));
			foreach (DataRow r in table.Rows) {
				decimal mand = (decimal)r["Mandanten"];
				if (!result.ContainsKey(mand)) result.Add(mand, new List<Prozente>());
				// Pauschal is read as a decimal, and only a stored 1 counts as true.
				result[mand].Add(new Prozente((decimal)r["Prozent"], (decimal)r["BPProzent"], (decimal)r["Stornoreserve"], (decimal)r["Mitarbeiter"], (decimal)r["Produkt"], (decimal)r["Stufe"], (decimal)r["Mandanten"], (DateTime)r["GueltigAb"], (DateTime)r["GueltigBis"], r["Sparte"].ToString(), r["Formel"].ToString(), r["ProvArt"].ToString(), (decimal)r["Pauschal"] == 1, r["Spartengruppe"].ToString()));
			}
			return result;
		}

		/// <summary>
		/// Throws KeyNotFoundException for a mandate with no loaded rules, including one left out
		/// by the constructor's list. The cached list itself is returned, so changes to it affect
		/// later calls.
		/// </summary>
		public List<Prozente> this[decimal Mandant] => Prozente[Mandant];
	}
}
