/*
 * Loads every Zufuehrer row together with the names, number and exit dates of the Zufuehrer, the
 * Mitarbeiter and the Bezogener, and serves the rows by employee and reference date. Each entry
 * links these three IDs with a percentage and a validity period, and GetBetrag applies that
 * percentage to a Strukturprovision. MitarbeiterIDs lists every Zufuehrer and Bezogener ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnolin.DBSpecial.Helper;
using BJ.Chronos;
using NORDEREN.Sys;
using NORDEREN.DB;
using System.Data;

namespace Alnolin.Abrechnung.Business {
	public class Zufuehrer {
		public decimal Prozent, ZufuehrerID, MitarbeiterID, BezogenerID;
		public string ZufuehrerName;
		public string ZufuehrerNummer;
		public string MitarbeiterName;
		public string BezogenerName;
		public DateTime ZufuehrerAustritt;
		public Zeitraum Zeitraum;
		public DateTime BezogenerAustritt;

		/// <summary>
		/// Returns true once the exit date is on or before the comparison date, so leaving on that
		/// very day already counts. Without an exit date the SQL supplies a far-future value, so
		/// this stays false for ordinary dates.
		/// </summary>
		public bool IsZAusgeschieden(DateTime Vergleichsdatum) => ZufuehrerAustritt <= Vergleichsdatum;
		public bool IsBAusgeschieden(DateTime Vergleichsdatum) => BezogenerAustritt <= Vergleichsdatum;

		public Zufuehrer(decimal prozent, decimal zufuehrerID, decimal mitarbeiterID, decimal bezogenerID, string zufuehrerName, string zufuehrerNummer, string mitarbeiterName, string bezogenerName, DateTime austritt, DateTime beginn, DateTime ende, DateTime bezogenerAustritt) {
			Prozent = prozent;
			ZufuehrerID = zufuehrerID;
			MitarbeiterID = mitarbeiterID;
			BezogenerID = bezogenerID;
			ZufuehrerName = zufuehrerName;
			ZufuehrerNummer = zufuehrerNummer;
			MitarbeiterName = mitarbeiterName;
			BezogenerName = bezogenerName;
			ZufuehrerAustritt = austritt;
			Zeitraum = new Zeitraum(beginn, ende, true);
			BezogenerAustritt = bezogenerAustritt;
		}

		/// <summary>
		/// Applies Prozent as a share of 100 before MR2, e.g. 250 with Prozent 10 gives 25 ahead of
		/// MR2.
		/// </summary>
		public decimal GetBetrag(decimal Strukturprovision) => Vertrag.MR2(Strukturprovision * Prozent / 100);
	}

	public class ZufuehrerManager : BaseManager {
		List<Zufuehrer> Zufuehrer;

		private List<decimal> _MitarbeiterIDs;
		public List<decimal> MitarbeiterIDs => _MitarbeiterIDs;

		public ZufuehrerManager(DataManager dm) : base(dm) {
			Zufuehrer = LoadZufuehrer();
			// Union of the BezogenerID and ZufuehrerID values without duplicates; MitarbeiterID
			// values are not included.
			_MitarbeiterIDs = Zufuehrer.Select(z => z.BezogenerID).Distinct().Concat(Zufuehrer.Select(z => z.ZufuehrerID).Distinct()).Distinct().ToList();
		}

		private static List<Zufuehrer> LoadZufuehrer() {
			var result = new List<Zufuehrer>();
			// A missing exit date is replaced by a far-future date in SQL. The LEFT JOIN keeps
			// rows whose BezogenerID has no Mitarbeiter record; their BezogenerName turns into an
			// empty string through ToString.
			var sql = @"SELECT z.Prozent, z.ZufuehrerID, IsNull(m.Austrittsdatum, '31.12.9999') As Austrittsdatum, z.Beginn, z.Ende, z.Mitarbeiter, z.BezogenerID, IsNull(m2.Austrittsdatum, '31.12.9999') AS BezogenerAustrittsdatum, dbo.VollerName(m.Vorname, m.Name) AS ZufuehrerName, m.Nummer AS ZufuehrerNummer, dbo.VollerName(m1.Vorname, m1.Name) AS MitarbeiterName, dbo.VollerName(m2.Vorname, m2.Name) AS BezogenerName FROM Zufuehrer z INNER JOIN Mitarbeiter m ON z.ZufuehrerID = m.ID INNER JOIN Mitarbeiter m1 ON z.Mitarbeiter = m1.ID LEFT JOIN Mitarbeiter m2 ON z.BezogenerID = m2.ID";

			DataTable table;
			using (var connection = ConnectionManager.GetConnection()) {
				table = connection.Fill(sql);
			}
			foreach (DataRow r in table.Rows)
				result.Add(new Zufuehrer((decimal)r["Prozent"], (decimal)r["ZufuehrerID"], (decimal)r["Mitarbeiter"], (decimal)r["BezogenerID"], r["ZufuehrerName"].ToString(), r["ZufuehrerNummer"].ToString(), r["MitarbeiterName"].ToString(), r["BezogenerName"].ToString(), (DateTime)r["Austrittsdatum"], (DateTime)r["Beginn"], (DateTime)r["Ende"], (DateTime)r["BezogenerAustrittsdatum"]));
			return result;
		}

		/// <summary>
		/// Filters lazily, so the Where runs again on each enumeration. It matches MitarbeiterID,
		/// BezogenerID and a period containing Stichtag, and several entries can match.
		/// </summary>
		public IEnumerable<Zufuehrer> this[decimal Abschlussvermittler, decimal BezogenerID, DateTime Stichtag] =>
			Zufuehrer.Where(z => z.MitarbeiterID == Abschlussvermittler && z.BezogenerID == BezogenerID && z.Zeitraum.Contains(Stichtag));

		/// <summary>
		/// Same as the three-key indexer without the BezogenerID condition, so it returns the
		/// entries for every Bezogener of the employee.
		/// </summary>
		public IEnumerable<Zufuehrer> this[decimal Mitarbeiter, DateTime Stichtag] => Zufuehrer.Where(z => z.MitarbeiterID == Mitarbeiter && z.Zeitraum.Contains(Stichtag));
	}
}
