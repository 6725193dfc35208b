using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Contracts;
using System.Linq;
using NORDEREN.Collections;

namespace NORDEREN.DB {
	public static class DataRowExtension {

		/// <summary>
		/// Überprüft ob eine der Spalten leer ist
		/// </summary>
		/// <param name="row">Die Datenzeile.</param>
		/// <param name="ColumnNames">Die zu prüfenden Spaltennamen.</param>
		/// <returns>true wenn eine Spalte leer ist.</returns>
		public static bool OneIsEmpty(this DataRow row, params string[] ColumnNames) {
			foreach (string c in ColumnNames) {
				// DBNull counts as empty because its text is "". Whitespace does not count as
				// empty. An unknown column name throws from the row indexer.
				if (row[c] == null || string.IsNullOrEmpty(row[c].ToString()))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Überprüft ob die angegebenen Spalten in der angehängten DataTable vorhanden sind
		/// </summary>
		/// <param name="row">Die Datenzeile.</param>
		/// <param name="ColumnNames">Die zu prüfenden Spaltennamen.</param>
		/// <returns>true wenn alle Spalten vorhanden sind.</returns>
		public static bool ContainsColumns(this DataRow row, params string[] ColumnNames) => row.Table.Columns.Contains(ColumnNames);


		/// <summary>
		/// Konvertiert eine DataRow in ein Dictionary aus Spaltenname und Wert
		/// </summary>
		/// <typeparam name="T">Listentyp</typeparam>
		/// <param name="row">DataRow</param>
		/// <returns>Dictionary</returns>
		public static Dictionary<string, T> Ceiling<T>(this DataRow row) {
			var Dict = new Dictionary<string, T>();
			foreach (DataColumn cl in row.Table.Columns) {
				Contract.Assume(cl != null);
				var name = cl.ColumnName;
				Contract.Assume(name != null);
				var val = row[cl];
				Contract.Assume(val != null);
				// DBNull cells give default(T).
				T v = default(T);

				if (!DBNull.Value.Equals(val)) {
					// Bonusteil
					if (val is Guid && typeof(T) == typeof(string)) {
						var guid = (Guid)val;
						v = (T)(object)guid.ToString();
					} else {
						object o = Convert.ChangeType(val, typeof(T));
						if (o != null) v = (T)o;
					}
				}
				Dict.Add(name, v);
			}
			return Dict;
		}

		/// <summary>
		/// Gibt die typisierten Werte einer DataRow wieder. Typ muss bekannt gegeben werden!
		/// </summary>
		/// <typeparam name="T">Der Typ der von der Datenbank kommenden Daten.</typeparam>
		/// <param name="row">Die DataRow</param>
		/// <param name="ColumnName">Der Name der Datenspalte.</param>
		/// <returns>Den typisierten Wert der DataRow.</returns>
		public static string fs(this DataRow row, string ColumnName) => row.Get<string>(ColumnName);
		public static decimal fd(this DataRow row, string ColumnName) => row.Get<decimal>(ColumnName);
		public static DateTime ft(this DataRow row, string ColumnName) => row.Get<DateTime>(ColumnName);
		public static T Get<T>(this DataRow row, string ColumnName) {
			// A missing column throws ArgumentException. DBNull returns default(T), and
			// Nullable<T> converts through its underlying type.
			if (!row.ContainsColumns(ColumnName))
				throw new ArgumentException("Die Datenzeile enthält keine Spalte mit dem angegebenen Namen " + ColumnName);
			object val = row[ColumnName];

			if (!DBNull.Value.Equals(val)) {
				Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (t.IsEnum) {
					string tmp = val as string;
					// A one-letter string is turned into its char code first, so "A" yields the
					// enum member whose numeric value is 65.
					if (tmp != null && tmp.Length == 1)
						val = tmp[0];
					return (T)Enum.ToObject(t, val);
				} else
					return (T)Convert.ChangeType(val, t);
			} else
				return default;
		}

		/// <summary>
		/// Gibt die typisierten Werte einer DataRow wieder. Typ muss bekannt gegeben werden!
		/// Wenn die Spalte nicht vorhanden, oder Null ist, wird eine Standardwert angegeben
		/// </summary>
		/// <typeparam name="T">Der Typ der von der Datenbank kommenden Daten.</typeparam>
		/// <param name="row">Die DataRow</param>
		/// <param name="ColumnName">Der Name der Datenspalte.</param>
		/// <param name="def">Rückgabewert falls ein Fehler auftritt.</param>
		/// <returns>Den typisierten Wert der DataRow.</returns>
		public static T Get<T>(this DataRow row, string ColumnName, T def) {
			// Any failure, including a missing column or a bad conversion, returns def. A DBNull
			// cell still returns default(T), not def.
			try {
				return row.Get<T>(ColumnName);
			} catch {
				return def;
			}
		}

		/// <summary>
		/// Gibt die typisierten Werte einer DataRow wieder. Typ muss bekannt gegeben werden!
		/// Wenn die Spalte nicht vorhanden, oder Null ist, wird eine Standardwert angegeben
		/// </summary>
		/// <typeparam name="T">Der Typ der von der Datenbank kommenden Daten.</typeparam>
		/// <param name="row">Die DataRow</param>
		/// <param name="def">Rückgabewert falls ein Fehler auftritt.</param>
		/// <param name="ColumnNames">Der Name der Datenspalte.</param>
		/// <returns>Den typisierten Wert der DataRow.</returns>
		public static T Get<T>(this DataRow row, T def, params string[] ColumnNames) {
			// Columns are tried in order and the first non-null result wins. For value types
			// default(T) is never null, so the first column that converts wins even when it is
			// DBNull. With no columns the result is def.
			foreach (string ColumnName in ColumnNames) {
				try {
					var ret = row.Get<T>(ColumnName);
					if (ret != null)
						return ret;
				} catch { }
			}
			return def;
		}

		/// <summary>
		/// Ruft den String der Spalte ab.
		/// </summary>
		/// <param name="row">Die DataRow</param>
		/// <param name="ColumnName">Der Name der Datenspalte. Wenn angegeben null, wird der Zellwert der ersten Zelle gelesen.</param>
		/// <returns>Der String in der DataRow oder null.</returns>
		public static string Get(this DataRow row, string ColumnName = null) {
			// With no name given, the first column is read. DBNull is returned as null rather than
			// "".
			if (ColumnName == null)
				ColumnName = row.Table.Columns[0].ColumnName;
			if (System.DBNull.Value.Equals(row[ColumnName]) || row[ColumnName] == null)
				return null;
			else
				return row[ColumnName].ToString();
		}

		/// <summary>Gibt einen Converter für die entsprechende Zelle in der angegebenen DataTable wieder</summary>
		/// <typeparam name="T">Zieltyp</typeparam>
		/// <param name="r">DataRow</param>
		public static Func<string, T> GetConv<T>(this DataRow r) => n => r.Get<T>(n);

		/// <summary>Gibt einen Converter für die entsprechende Zelle in der angegebenen DataTable wieder</summary>
		/// <typeparam name="T">Zieltyp</typeparam>
		/// <param name="r">DataRow</param>
		/// <param name="def">Standbartwert falls Zelle nicht gefunden wird oder ein Fehler auftritt</param>
		public static Func<string, T> GetConv<T>(this DataRow r, T def) => n => r.Get(n, def);
	}
}
