using System;
using System.Collections.Generic;
using System.Data;

namespace NORDEREN.DB {
	public static class DataColumnExtension {

		/// <summary>
		/// Konvertiert die <see cref="DataColumn"/> Spalte in eine typisierte <see cref="List{T}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll werden</typeparam>
		/// <param name="col">Spalte die kopiert werden soll</param>
		/// <param name="AllowNull">Ggf. null kopiert werden</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static List<T> AsList<T>(this DataColumn col, bool AllowNull = false) {
			// DBNull cells are dropped unless AllowNull is set; then they become default(T), e.g.
			// 0 for int and null for string or int?. Nullable<T> converts through its underlying type.
			List<T> ret = new List<T>();
			DataTable dt = col.Table;

			foreach (DataRow row in dt.Rows) {

				bool IsNull = DBNull.Value.Equals(row[col]);
				if (!IsNull | AllowNull)
					ret.Add(IsNull ? default(T) : (T)Convert.ChangeType(row[col], Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)));
			}

			return ret;
		}

	}
}
