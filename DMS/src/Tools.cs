using System.Linq;
using System.Data.Common;

namespace DMS {
	/// <summary>
	/// Weitere nützliche Funktionen, die hier noch nicht in die entsprechenden Objekte gelegt werden konnten.
	/// </summary>
	class Tools {
		/// <summary>
		/// Kopiert ein Menü. Die IDs aller Dokumente mit einem Bezug zu ExtranetMenue werden ausgelesen.
		/// Sofern noch kein Bezug zum ZielExtranet und zum ZielMenü besteht, wird er angelegt.
		/// </summary>
		/// <param name="ExtranetMenue">Relationswert des zu kopierenden Menüs.</param>
		/// <param name="ZielMenue">Relationswert des Zielmenüs.</param>
		/// <param name="ZielExtranet">Relationswert des Zielextranets.</param>
		/// <param name="Connection">Datenbankverbindung</param>
		public static void CopyMenu(decimal ExtranetMenue, decimal ZielMenue, decimal ZielExtranet, DbConnection Connection) {
			// Only DOKMENUE links of the source menu are read; the Connection parameter is not
			// used here.
			var ids = Documents.LoadDocumentIDs("DOKMENUE", ExtranetMenue);
			ExtranetMenusLoader l = new ExtranetMenusLoader();
			foreach (decimal id in ids) {
				var d = new Document(id, l);
				// A link is added only when no existing menu detail already matches both target
				// extranet and target menu, so repeated copies do not duplicate links.
				if (!d.Details[l].Any(x => ((ExtranetMenu)x).Extranet == ZielExtranet && ((ExtranetMenu)x).Menu == ZielMenue)) {
					d.AddDetailRef(new ExtranetMenu(ZielExtranet, ZielMenue));
					d.Save();
				}
			}
		}
	}
}
