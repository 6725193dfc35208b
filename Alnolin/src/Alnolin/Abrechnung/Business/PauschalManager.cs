/*
 * Reads the two accounts of every Mandanten row once at construction and serves them by mandate
 * ID.
 */
using System.Collections.Generic;
using System.Data;
using NORDEREN.DB;
using NORDEREN.Sys;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business {
	public class Pauschalkonten {
		public decimal Mandant, Gutschriftskonto, Belastungskonto;

		public Pauschalkonten(decimal mandant, decimal gutschriftskonto, decimal belastungskonto) {
			Mandant = mandant;
			Gutschriftskonto = gutschriftskonto;
			Belastungskonto = belastungskonto;
		}
	}

	public class PauschalManager : BaseManager {
		private Dictionary<decimal, Pauschalkonten> Pauschalkonten;

		public PauschalManager(DataManager dm) : base(dm) => Pauschalkonten = LoadPauschalprovision();

		private Dictionary<decimal, Pauschalkonten> LoadPauschalprovision() {
			Dictionary<decimal, Pauschalkonten> result = new Dictionary<decimal, Pauschalkonten>();
			// Missing accounts become -1 in SQL so the decimal casts succeed; callers see -1, not
			// null, for an unset account.
			string sql = "SELECT IsNull(Vertriebskonto, -1) As Vertriebskonto, IsNull(Pauschempfaenger, -1) As Pauschempfaenger, ID FROM Mandanten";
			DataTable table;
			using (var conn = ConnectionManager.GetConnection())
				table = conn.Fill(sql);
			foreach (DataRow r in table.Rows) {
				// Pauschempfaenger goes to Gutschriftskonto and Vertriebskonto to Belastungskonto,
				// in a different order from the query's columns.
				var rm = new Pauschalkonten((decimal)r["ID"], (decimal)r["Pauschempfaenger"], (decimal)r["Vertriebskonto"]);
				// Add throws if two rows share one ID.
				result.Add(rm.Mandant, rm);
			}
			return result;
		}

		public Pauschalkonten this[decimal Mandant] => Pauschalkonten.NullDef(Mandant);
	}
}
