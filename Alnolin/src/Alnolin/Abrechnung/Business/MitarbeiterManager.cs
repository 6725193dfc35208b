/*
 * Holds the employees requested by ID, plus, for all employees, the periods in which they were
 * flagged Kleinunternehmer. Callers use it to get an employee and to check whether the flag
 * applied on a given date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BJ.Chronos;
using NORDEREN.DB;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business {
	public class MitarbeiterManager : BaseManager {
		private List<Mitarbeiter> Mitarbeiter;
		private Dictionary<decimal, List<Zeitraum>> Kleinunternehmer;

		public MitarbeiterManager(DataManager dm, params decimal[] IDs) : base(dm) {
			Mitarbeiter = Alnolin.DBSpecial.Helper.Mitarbeiter.Load(IDs);
			// LEAD runs on all rows before the in-memory filter, so a period ends at the
			// employee's next history entry, whatever its flag. The latest entry runs to the
			// server's current time, e.g. entries A (flag 1) and B (flag 0) yield one period from
			// A to B.
			string sql = "SELECT Mitarbeiter, Seit, LEAD(Seit, 1, GETDATE()) OVER (PARTITION BY Mitarbeiter ORDER BY Seit) AS NaechstesSeit, Kleinunternehmer FROM Kleinunternehmer";
			using (var connection = ConnectionManager.GetConnection()) {
				DataRow[] table = connection.Fill(sql).Select("Kleinunternehmer = 1");
				Kleinunternehmer = new Dictionary<decimal, List<Zeitraum>>();
				for (int index = 0; index < table.Length; index++) {
					DataRow r = table[index];
					decimal m = r.fd("Mitarbeiter");
					DateTime s = r.ft("Seit");
					DateTime n = r.ft("NaechstesSeit");
					Zeitraum z = new Zeitraum(s, n, true);
					if (!Kleinunternehmer.ContainsKey(m)) Kleinunternehmer[m] = new List<Zeitraum>();
					Kleinunternehmer[m].Add(z);
				}
			}
		}

		/// <summary>
		/// Returns null for an ID that was not passed to the constructor.
		/// </summary>
		public Mitarbeiter this[decimal ID] => Mitarbeiter.FirstOrDefault(m => m.MitarbeiterID == ID);

		/// <summary>
		/// Returns false for employees with no flagged period at all.
		/// </summary>
		public bool IsKleinunternehmer(decimal MitarbeiterID, DateTime Stichtag) {
			if (Kleinunternehmer.ContainsKey(MitarbeiterID))
				return Kleinunternehmer[MitarbeiterID].Any(z => z.Contains(Stichtag));
			else return false;
		}
	}
}
