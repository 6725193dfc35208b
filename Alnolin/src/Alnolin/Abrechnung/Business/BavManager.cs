/*
 * Loads the bAV contracts among the DataManager's selected contract IDs once, at construction, and
 * keys them by contract ID. Each entry holds the financing type, the Arbeitgeber advisor and the
 * Arbeitnehmer advisor. For each person, the advisor is the Mitarbeiter of a linked customer,
 * preferring the customer whose own person is that person and then the lowest customer ID.
 * BetreuerIDs and the indexer read only this cache, so later database changes are not seen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
using NORDEREN.Sys;
using NORDEREN.DB;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business {
	public class BavManager : BaseManager {
		private Dictionary<decimal, BavVertragsdaten> Vertraege { get; set; }
		/// <summary>
		/// Collects both advisor IDs of every contract, skips missing ones and removes duplicates,
		/// e.g. two contracts with advisors (7, 9) and (7, null) give 7 and 9.
		/// </summary>
		public IEnumerable<decimal> BetreuerIDs => Vertraege.Values.SelectMany(v => new[] { v.ArbeitgeberBetreuer, v.ArbeitnehmerBetreuer })
			.Where(id => id.HasValue).Select(id => id.Value).Distinct();

		public BavManager(DataManager dm) : base(dm) {
			Vertraege = LoadVertraege();
		}

		private Dictionary<decimal, BavVertragsdaten> LoadVertraege() {
			// INNER JOIN auf VersLV: nur Datensätze mit gültigen LV-Versicherungsdaten
			// LV_VersPerson = versicherte Person (nicht bezugsberechtigte Person LV_Namensnummer)
			string sql = @"
SELECT v.ID AS VertragsID, b.BAV_Finanzierungdurch,
  (SELECT TOP 1 k.Mitarbeiter FROM KundenPersonen kp INNER JOIN Kunden k ON k.ID=kp.KundenID WHERE kp.PersonID=v.Person ORDER BY CASE WHEN k.Person=v.Person THEN 0 ELSE 1 END, k.ID) AS ArbeitgeberBetreuer,
  (SELECT TOP 1 k.Mitarbeiter FROM KundenPersonen kp INNER JOIN Kunden k ON k.ID=kp.KundenID WHERE kp.PersonID=lv.LV_VersPerson ORDER BY CASE WHEN k.Person=lv.LV_VersPerson THEN 0 ELSE 1 END, k.ID) AS ArbeitnehmerBetreuer
FROM bAV b
INNER JOIN Vertraege v ON v.ID=b.BAV_VPRef
INNER JOIN VersLV lv ON lv.LV_PoliceRef=v.ID
WHERE v.ID IN (" + dm.SelectVidsSql + ") AND lv.LV_Foerderungsart='bav'";

			using (var connection = ConnectionManager.GetConnection()) {
				var table = connection.Fill(sql);
				// ToDictionary throws if the query yields one contract ID twice, as happens when
				// several VersLV rows with LV_Foerderungsart 'bav' point to the same contract.
				var tdict = table.AsEnumerable()
					.ToDictionary(r => r.Field<decimal>("VertragsID"), r => {
						var ag = r.Field<decimal?>("ArbeitgeberBetreuer");
						var an = r.Field<decimal?>("ArbeitnehmerBetreuer");
						return new BavVertragsdaten(r.Field<string>("BAV_Finanzierungdurch"), ag, an);
					});
				return tdict;
			}
		}

		public BavVertragsdaten this[decimal VertragsID] => Vertraege.NullDef(VertragsID);
	}
}
