using System;
using System.Data;

namespace NORDEREN.DB {
	/// <summary>Class with helper for <see cref="DataColumnCollection" />.</summary>
	public static class DataColumnCollectionEx {
		/// <summary>
		/// Gibt an, ob das übergebene Array an Spaltennamen im angegebenen DataColumnCollection enthalten ist.
		/// Leere Werte werden ignoriert
		/// </summary>
		/// <param name="c">DataColumnCollection</param>
		/// <returns>
		/// Boolean
		/// </returns>
		public static Boolean Contains(this DataColumnCollection c, params string[] ColumnNames) {
			// A null array or only blank names gives true. Blank entries are skipped, and the
			// lookup ignores case like DataColumnCollection.Contains.
			if (ColumnNames != null) {
				foreach (string ColumnName in ColumnNames)
					if (!string.IsNullOrWhiteSpace(ColumnName))
						if (!c.Contains(ColumnName))
							return false;
			}
			return true;
		}
	}
}
