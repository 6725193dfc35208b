using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using NORDEREN.Collections;
using NORDEREN.Sys;

namespace NORDEREN.DB {
	/// <summary>
	/// Extension helpers over DataTable. Conversions go through Convert.ChangeType, so a target
	/// type must be reachable from the stored value's IConvertible implementation, or the call
	/// throws.
	/// </summary>
	public static class DataTableExtension {

		/// <summary>
		/// Konvertiert eine <see cref="DataColumn"/> Spalte aus der Datatable in eine typisierte <see cref="List{T}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <param name="col">Die Spalte die kopiert werden soll</param>
		/// <param name="AllowNull">Spalten mit null werden nicht angelegt, es sei denn, es wird auf true gesetzt!</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static List<T> AsList<T>(this DataTable dt, DataColumn col, bool AllowNull = false) => col.AsList<T>(AllowNull);

		/// <summary>
		/// Konvertiert eine <see cref="DataColumn"/> Spalte aus der Datatable in eine typisierte <see cref="List{T}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <param name="col">Die Spalte die kopiert werden soll</param>
		/// <param name="AllowNull">Spalten mit null werden nicht angelegt, es sei denn, es wird auf true gesetzt!</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static List<T> AsList<T>(this DataTable dt, string col, bool AllowNull = false) => dt.Columns[col].AsList<T>(AllowNull);

		/// <summary>
		/// Konvertiert eine <see cref="DataColumn"/> Spalte aus der Datatable in eine typisierte <see cref="List{T}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <param name="col">Die Spalte die kopiert werden soll (Anfang bei 0 = die erste Zeile)</param>
		/// <param name="AllowNull">Spalten mit null werden nicht angelegt, es sei denn, es wird auf true gesetzt!</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static List<T> AsList<T>(this DataTable dt, int col, bool AllowNull = false) => dt.Columns[col].AsList<T>(AllowNull);

		/// <summary>
		/// Konvertiert die erste <see cref="DataColumn"/> Spalte aus der Datatable in eine typisierte <see cref="List{T}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <param name="AllowNull">Spalten mit null werden nicht angelegt, es sei denn, es wird auf true gesetzt!</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static List<T> AsList<T>(this DataTable dt, bool AllowNull = false) => dt.Columns[0].AsList<T>(AllowNull);

		/// <summary>
		/// Konvertiert zwei <see cref="DataColumn"/> aus der Datatable in in eine typisierte <see cref="Dictionary{TKey, TValue}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll der Schlüssel werden</typeparam>
		/// <typeparam name="U">Welcher Datentyp soll der Wert werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <param name="col1">Die erste Spalte die kopiert werden soll</param>
		/// <param name="col2">Die zweite Spalte die kopiert werden soll</param>
		/// <param name="DiscardDuplicates">Schlüssel duplikate werden ignoriert</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static Dictionary<T, U> AsDictionary<T, U>(this DataTable dt, DataColumn col1, DataColumn col2, bool DiscardDuplicates = false) {
			var ret = new Dictionary<T, U>();

			// Rows whose key cell is DBNull are skipped. A repeated key makes Dictionary.Add throw
			// ArgumentException, unless DiscardDuplicates is set; then the first row's value wins.
			foreach (DataRow row in dt.Rows) {
				if (!DBNull.Value.Equals(row[col1])) {
					var key = (T)Convert.ChangeType(row[col1], typeof(T));
					if (!DiscardDuplicates || !ret.ContainsKey(key))
						ret.Add(key, (U)Convert.ChangeType(row[col2], typeof(U)));
				}
			}

			return ret;
		}
		/// <summary>
		/// Konvertiert zwei <see cref="DataColumn"/> aus der Datatable in in eine typisierte <see cref="Dictionary{TKey, TValue}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll der Schlüssel werden</typeparam>
		/// <typeparam name="U">Welcher Datentyp soll der Wert werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <param name="col1">Die erste Spalte die kopiert werden soll</param>
		/// <param name="col2">Die zweite Spalte die kopiert werden soll</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static Dictionary<T, U> AsDictionary<T, U>(this DataTable dt, string col1, string col2) =>
			AsDictionary<T, U>(dt, dt.Columns[col1], dt.Columns[col2], false);
		/// <summary>
		/// Konvertiert zwei <see cref="DataColumn"/> aus der Datatable in in eine typisierte <see cref="Dictionary{TKey, TValue}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll der Schlüssel werden</typeparam>
		/// <typeparam name="U">Welcher Datentyp soll der Wert werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <param name="c0">Die erste Spalte die kopiert werden soll</param>
		/// <param name="c1">Die zweite Spalte die kopiert werden soll</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static Dictionary<T, U> AsDictionary<T, U>(this DataTable dt, int c0, int c1) =>
			AsDictionary<T, U>(dt, dt.Columns[c0], dt.Columns[c1], false);
		/// <summary>
		/// Konvertiert zwei <see cref="DataColumn"/> aus der Datatable in in eine typisierte <see cref="Dictionary{TKey, TValue}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll der Schlüssel werden</typeparam>
		/// <typeparam name="U">Welcher Datentyp soll der Wert werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static Dictionary<T, U> AsDictionary<T, U>(this DataTable dt) =>
			AsDictionary<T, U>(dt, dt.Columns[0], dt.Columns[1], false);
		/// <summary>
		/// Konvertiert zwei <see cref="DataColumn"/> aus der Datatable in in eine typisierte <see cref="Dictionary{TKey, TValue}"/> Liste
		/// </summary>
		/// <typeparam name="T">Welcher Datentyp soll der Schlüssel werden</typeparam>
		/// <typeparam name="U">Welcher Datentyp soll der Wert werden</typeparam>
		/// <param name="dt">Beliebige DataTable</param>
		/// <param name="DiscardDuplicates">Schlüssel duplikate werden ignoriert</param>
		/// <returns>Alle Werte aus der Spalte ind eine typisierte Liste.</returns>
		public static Dictionary<T, U> AsDictionary<T, U>(this DataTable dt, bool DiscardDuplicates = false) =>
			AsDictionary<T, U>(dt, dt.Columns[0], dt.Columns[1], DiscardDuplicates);

		/// <summary>
		/// Gibt die Inhalte der ersten Zeile als Dictionary, bei dem Key der Spaltenname ist, der Schlüssel ihrer Datenspalte und der
		/// Datenwert als Wert des Dictionaries enthalten sind. Der Datentyp muss bei der Aufrufn bekannt gegeben werden.
		/// </summary>
		/// <typeparam name="T">Datentyp der Werte im Dictionary</typeparam>
		/// <param name="dt">DataTable für di die Konvertierung</param>
		/// <returns>Dictionary mit den erwähnten Eigenschaften</returns>
		public static Dictionary<string, T> Ceiling<T>(this DataTable dt, int row = 0) {
			// Checked before the loop so an empty table fails with one clear exception instead of
			// an indexer error. A negative row passes this test and fails at the row indexer.
			if (dt.Rows.Count <= row)
				throw new ArgumentOutOfRangeException(row == 0 ? "Tabelle enthält keine erste Zeile!" : "Tabelle enthält keine Zeile " + row + "!");

			var Dict = new Dictionary<string, T>();
			// Column names are unique within a DataTable, so Add never meets a duplicate key here.
			foreach (DataColumn cl in dt.Columns)
				Dict.Add(cl.ColumnName, (T)Convert.ChangeType(dt.Rows[row][cl], typeof(T)));
			return Dict;
		}

		/// <summary>
		/// Erstellt den Inhalt der gesamten DataTable als Bulkinsert an den SQL Konnektor weiter. Kann asynchron ablaufen!
		/// </summary>
		/// <param name="dt">Diese DataSet</param>
		/// <param name="Connection">Verbindung, die benutzt wird, hauptsächich für den DataProviderFactory</param>
		/// <param name="TableName">Name der Tabelle, die der Inhalt importiert werden soll</param>
		/// <param name="Mapping">Mapping von dest=>source</param>
		public static void BulkInsert(this DataTable dt, DbConnection Connection, string TableName, Dictionary<string, string> Mapping = null) =>
			BulkInsert(dt, Connection, TableName, null, Mapping);

		/// <summary>
		/// Timeout is in seconds, as SqlBulkCopy.BulkCopyTimeout expects, and 0 means no limit.
		/// Only a SqlConnection is handled. CheckConstraints makes the server check the target's
		/// constraints while copying.
		/// </summary>
		public static async Task BulkInsertAsync(this DataTable dt, DbConnection Connection, string TableName, DbTransaction t, int Timeout = 60, Dictionary<string, string> Mapping = null, bool MappingUmdrehen = false, bool CheckConstraints = false) {

			// A null or empty mapping maps every column to the destination column of the same
			// name. An empty dictionary from the caller is filled in place and keeps those entries
			// afterwards.
			if (Mapping == null) {
				Mapping = new Dictionary<string, string>();
			}
			if (Mapping.Count < 1) {
				foreach (DataColumn col in dt.Columns)
					Mapping.Add(col.ColumnName, col.ColumnName);
			}

			if (Connection is SqlConnection) {
				// SqlBulkCopy takes only a SqlTransaction. The check runs before the cast below so
				// a mismatched provider gives an ArgumentException rather than an
				// InvalidCastException.
				if (t != null && !(t is SqlTransaction))
					throw new ArgumentException("Transaktion muss zum gleichen DataProvider gehören, wie die Connection, du Hirni (in diesem Fall SqlTransaction)!", nameof(t));

				using (SqlBulkCopy bc = new SqlBulkCopy((SqlConnection)Connection, CheckConstraints ? SqlBulkCopyOptions.CheckConstraints : SqlBulkCopyOptions.Default, (SqlTransaction)t)) {
					bc.BulkCopyTimeout = Timeout;
					// ColumnMappings.Add takes (source, destination). By default keys are
					// DataTable columns and values are server columns; MappingUmdrehen swaps the
					// roles.
					foreach (string key in Mapping.Keys) {
						if (MappingUmdrehen)
							bc.ColumnMappings.Add(Mapping[key], key);
						else
							bc.ColumnMappings.Add(key, Mapping[key]);
					}
					bc.DestinationTableName = TableName;

					await bc.WriteToServerAsync(dt);
				}
			}
		}

		/// <summary>
		/// Erstellt den Inhalt der gesamten DataTable als Bulkinsert an den SQL Konnektor weiter. Kann asynchron ablaufen!
		/// </summary>
		/// <param name="dt">Diese DataSet</param>
		/// <param name="Connection">Verbindung, die benutzt wird, hauptsächich für den DataProviderFactory</param>
		/// <param name="TableName">Name der Tabelle, die der Inhalt importiert werden soll</param>
		/// <param name="t">Die Transaktion, die genutzt wird</param>
		/// <param name="Mapping">Mapping von dest=>source</param>
		public static void BulkInsert(this DataTable dt, DbConnection Connection, string TableName, DbTransaction t, Dictionary<string, string> Mapping = null) {
			// The async copy runs on the thread pool, so waiting on it does not need the caller's
			// synchronization context to be free.
			try {
				Task.Run(() => BulkInsertAsync(dt, Connection, TableName, t, 60, Mapping)).Wait();
			} catch (AggregateException ex) {
				// A single failure is rethrown on its own, so callers catch the real exception
				// type instead of AggregateException.
				if (ex.InnerExceptions.Count == 1) throw ex.InnerException;
				throw;
			}
		}

		/// <summary>
		/// Entfernt Zeilen in einer DataTable fortlaufend mit einer Abfrage.
		/// </summary>
		/// <param name="dt">Diese Tabelle</param>
		/// <param name="Predicate">Das Prädikat, welches bestätigt, ob die Zeile entfernt wird</param>
		/// <returns>Anzahl der entfernten Zeilen</returns>
		public static int RemoveRows(this DataTable dt, Func<DataRow, bool> Predicate) {
			var count = dt.Rows.Count;
			// Walks backwards so removing row i does not shift rows that have not been tested yet.
			for (int i = dt.Rows.Count - 1; i >= 0; i--) {
				if (Predicate(dt.Rows[i]))
					dt.Rows.Remove(dt.Rows[i]);
			}
			// The number removed is the count before minus the count after, e.g. 10 rows with 3
			// matches returns 3.
			return count - dt.Rows.Count;
		}

		public static string SaveCsv(
			this DataTable dt,
			string Filename = null,
			string Textmarker = "\"",
			bool Append = false,
			string Header = null,
			string[] AllowedColumns = null,
			Func<DataRow, bool> AllowRow = null
		) {
			// With no file name, GetTempFileName creates an empty temp file and its path is
			// returned so the caller can find the output.
			if (Filename == null)
				Filename = System.IO.Path.GetTempFileName();
			using (var fs = new FileStream(Filename, Append ? FileMode.Append : FileMode.Create)) {
				SaveCsv(dt, fs, Textmarker, Header, AllowedColumns, AllowRow);
			}
			return Filename;
		}

		/// <summary>
		/// Speicher diese DataTable als Csvdatei
		/// </summary>
		/// <param name="target">Zielstream</param>
		/// <param name="Textmarker">Mit was sollen Zeichenketten im Text gesetzt werden (Anführungszeichen)</param>
		/// <param name="Header">Wenn null, wird der ColumnName, sonst wird dieser vollständig verwendet</param>
		/// <param name="AllowedColumns">Welche Spalten dürfen exportiert werden (Filter)</param>
		/// <param name="AllowRow">Welche Zeile darf exportiert werden</param>
		public static void SaveCsv(
			this DataTable dt,
			Stream target,
			string Textmarker = "\"",
			string Header = null,
			string[] AllowedColumns = null,
			Func<DataRow, bool> AllowRow = null
		) {
			// The writer is not disposed, so the caller's stream stays open. That is why Flush at
			// the end is required. Encoding.UTF8 writes a byte-order mark when the stream starts
			// empty.
			var Writer = new StreamWriter(target, System.Text.Encoding.UTF8);
			// Column filtering ignores case: both the allowed names and the column names are
			// lowercased before comparing.
			if (AllowedColumns != null)
				AllowedColumns = AllowedColumns.Select(s => s.ToLowerInvariant()).ToArray();
			var Spalten = dt.Columns.Cast<DataColumn>()
				.Where(c => AllowedColumns == null || AllowedColumns.Contains(c.ColumnName.ToLowerInvariant())).ToList();
			// A null Header writes the column names; an empty string writes no header line; any
			// other text is written as given.
			if (Header == null)
				Writer.WriteLine(string.Join(";", Spalten.Select(c => c.ColumnName)));
			else if (!string.IsNullOrEmpty(Header))
				Writer.WriteLine(Header);
			for (int i = 0; i < dt.Rows.Count; i++) {
				if (AllowRow == null || AllowRow(dt.Rows[i])) {
					DataRow row = dt.Rows[i];
					Writer.WriteLine(string.Join(";", Spalten.Select(c => {
						// A DBNull cell prints as an empty string, because DBNull.ToString
						// returns "".
						string Val = row[c]?.ToString() ?? "";
						// Only string columns are wrapped, and an embedded text marker is
						// doubled, e.g. a"b becomes "a""b". Numbers and dates are written bare
						// with the current culture.
						if (c.DataType == typeof(string) && !string.IsNullOrEmpty(Textmarker))
							Val = Textmarker + Val.Replace(Textmarker, Textmarker + Textmarker) + Textmarker;
						return Val;
					})));
				}
			}
			Writer.Flush();
		}

		/// <summary>
		/// Entfernt Duplikate in einer DataTable mithilfe des HashTabellen Algorythmus.
		/// </summary>
		/// <param name="dt">Tabelle</param>
		/// <param name="ColumnNames">Namen der Spalten, die benutzt werden, um die Duplikate zu finden</param>
		/// <returns>Diese Tabelle.</returns>
		public static DataTable RemoveDuplicates(this DataTable dt, params string[] ColumnNames) {
			// The first row with a given key is kept and later ones are collected. Removal waits
			// until after the loop because changing Rows during foreach throws.
			Hashtable hash = new Hashtable();
			ArrayList dupes = new ArrayList();
			foreach (DataRow row in dt.Rows) {
				// The key is the listed column values as text, joined with commas.
				string value = ColumnNames.Concatenate((s, f) => row[s].ToString() + (f ? "" : ","));
				if (hash.Contains(value))
					dupes.Add(row);
				else
					hash.Add(value, string.Empty);
			}
			foreach (DataRow row in dupes) {
				dt.Rows.Remove(row);
			}
			return dt;
		}

		/// <summary>
		/// Exportiert nur die angegebenen (vorhandenen) Spalte einer DataTable in ein HTML Element.
		/// </summary>
		/// <param name="dt">Gegebene DataTable</param>
		/// <param name="Columns">Optionales Array mit Spaltennamen. Sofern angegeben, werden nur diese Spalten genutzt, andernfalls alle.</param>
		/// <returns>Den Inhalt der HTMLTabelle.</returns>
		public static string AsHtml(this DataTable dt, string[] Columns = null) {
			// Sind überhaupt Datenzeilen da?
			if (dt == null || dt.Columns.Count < 1)
				return "";

			// Ggf. Parameterprüfung
			if (Columns != null)
				if (Columns.Length == 0 || !Columns.Any(c => dt.Columns.Contains(c)))
					return "";

			// Column order follows the Columns argument when given. Names not in the table are
			// skipped silently.
			StringBuilder sb = new StringBuilder("<table>");
			List<DataColumn> dc = new List<DataColumn>();
			if (Columns == null)
				dc.AddRange(dt.Columns.Cast<DataColumn>());
			else
				for (int i = 0; i < Columns.Length; i++)
					if (dt.Columns.Contains(Columns[i]))
						dc.Add(dt.Columns[Columns[i]]);

			// Überschriften anlegen
			sb.Append("<tr>");
			for (int i = 0; i < dc.Count; i++)
				sb.Append("<th>" + System.Net.WebUtility.HtmlEncode(dc[i].ColumnName) + "</th>");
			sb.Append("</tr>");

			// Zeileninhalte übernehmen
			for (int i = 0; i < dt.Rows.Count; i++) {
				// neue Zeile
				sb.Append("<tr>");
				for (int j = 0; j < dc.Count; j++)
					sb.Append("<td>" + System.Net.WebUtility.HtmlEncode(dt.Rows[i][dc[j]].ToString()) + "</td>");

				// Zeileninhalte
				sb.Append("</tr>");
			}

			// table close
			sb.Append("</table>");
			return sb.ToString();
		}

		#region Automatische Typenverwaltung bei Listen

		#region CreateFromObject<T>()
		/// <summary>
		/// Hängt ein Objekt anhand seiner typisierten Eigenschaften als Datenzeile an die DataTable an.
		/// </summary>
		/// <typeparam name="T">Typ des Objekts.</typeparam>
		/// <param name="dt">Jedwede DataTable.</param>
		/// <param name="source">Ein beliebige typisiertes Objekt.</param>
		private static void ImportObject<T>(this DataTable dt, T source) {
			// An array, a value type or a string fills the one column CreateFromType built for it,
			// an array with a row for each element.
			if (typeof(T).IsArray || typeof(T).IsValueType || typeof(T) == typeof(string)) {
				foreach (object o in source as Array ?? new object[] { source })
					dt.Rows.Add(o);
				return;
			}
			// Values are assigned by position. This relies on GetProperties returning the same
			// order CreateFromType used to build the columns.
			PropertyInfo[] properties = typeof(T).GetProperties();
			object[] werte = new object[properties.Length];

			for (int i = 0; i < werte.Length; i++) {
				werte[i] = properties[i].GetValue(source);
			}

			DataRow row = dt.NewRow();
			row.ItemArray = werte;
			dt.Rows.Add(row);
		}

		/// <summary>
		/// Erstellt eine DataTable aus einem Objekt anhand seiner typisierten Eigenschaften.
		/// Die DataTable bekommt Spalten mit den typisierten Eigenschaften des übergebenen Objektes und das übergebene Objekt wird als eine Datenzeile angehängt.
		/// </summary>
		/// <typeparam name="T">Typ des Objekts.</typeparam>
		/// <param name="dt">Jedwede DataTable.</param>
		/// <param name="source">Ein beliebige typisiertes Objekt.</param>
		public static void CreateFromObject<T>(this DataTable dt, T source) {
			// Clears the table first, so any existing rows and columns are lost and the table ends
			// with exactly one row (an array: one row for each element).
			CreateFromType<T>(dt);
			ImportObject(dt, source);
		}
		#endregion

		#region CreateFromType<T>
		/// <summary>
		/// Erstellt eine DataTable aus einem Objekt anhand seiner typisierten Eigenschaften.
		/// Wird bei Arrays nur 1 Spalte erzeugt.
		/// </summary>
		/// <typeparam name="T">Typ des Objekts.</typeparam>
		/// <param name="dt">Jedwede DataTable.</param>
		public static void CreateFromType<T>(this DataTable dt) {
			// Rows are cleared before columns. Existing data is discarded on every call.
			dt.Rows.Clear();
			dt.Columns.Clear();

			var type = typeof(T);
			// Arrays get one column typed by the element type, and value types and strings one
			// column named "value" (int? an int column). Other types get a column per public property.
			if (type.IsArray) {
				dt.Columns.Add("element", type.GetElementType());
			} else if (type.IsValueType || type == typeof(string)) {
				dt.Columns.Add("value", Nullable.GetUnderlyingType(type) ?? type);
			} else {
				var p = typeof(T).GetProperties();
				foreach (var pp in p) {
					// DataColumn does not accept Nullable<T>, so int? becomes an int column and
					// nulls are stored as DBNull.
					if (Nullable.GetUnderlyingType(pp.PropertyType) != null) {
						dt.Columns.Add(pp.Name, Nullable.GetUnderlyingType(pp.PropertyType).UnderlyingSystemType);
					} else {
						dt.Columns.Add(pp.Name, pp.PropertyType);
					}
				}
			}
		}
		#endregion

		#region CreateFromList<T>
		/// <summary>
		/// Erstellt eine DataTable aus einer Liste von Objekte anhand der typisierten Eigenschaften.
		/// </summary>
		/// <typeparam name="T">Typ des Objekts.</typeparam>
		/// <param name="dt">Jedwede DataTable.</param>
		/// <param name="list">Ein beliebige typisierte Liste.</param>
		public static void CreateFromList<T>(this DataTable dt, List<T> list) {
			CreateFromType<T>(dt);
			foreach (T obj in list)
				ImportObject(dt, obj);
		}
		#endregion

		#region ToObjects<T>
		/// <summary>
		/// Liest eine typisierte Liste mit Objekten anhand der übergebenden DataTable.
		/// </summary>
		/// <typeparam name="T">Typ der Objekte</typeparam>
		/// <param name="dt">Jedwede DataTable, dessen Spaltennamen mit den Eigenschaftennamen der angegebene Objekte übereinstimmen.</param>
		/// <returns>Die gefüllte Liste.</returns>
		public static List<T> ToObjects<T>(this DataTable dt) {
			List<T> list = new List<T>();
			foreach (DataRow dr in dt.Rows) {
				T item = GetItem<T>(dr);
				list.Add(item);
			}
			return list;
		}
		private static T GetItem<T>(System.Data.DataRow dr) {
			// T needs a public parameterless constructor.
			T obj = Activator.CreateInstance<T>();
			foreach (DataColumn column in dr.Table.Columns) {
				foreach (PropertyInfo prop in typeof(T).GetProperties()) {
					// Names match without regard to case, as SQL Server's column names do.
					// Columns without a matching property are ignored.
					if (string.Equals(prop.Name, column.ColumnName, StringComparison.OrdinalIgnoreCase))
						SetProperty(dr[column.ColumnName], obj, prop);
					else
						continue;
				}
			}
			return obj;
		}
		private static void SetProperty<T>(object value, T target, PropertyInfo targetProp) {
			// DBNull becomes null on the property.
			if (value == null || DBNull.Value.Equals(value))
				targetProp.SetValue(target, null, null);
			else {
				var type = Nullable.GetUnderlyingType(targetProp.PropertyType) ?? targetProp.PropertyType;
				// Enums are parsed case-insensitively from the text form, so "red" or "2" both
				// convert.
				if (type.IsEnum)
					value = Enum.Parse(type, value.ToString(), true);
				targetProp.SetValue(target, Convert.ChangeType(value, type), null);
			}
		}
		#endregion
		#endregion

	}





	class ValueImporter : IDataTableImporter {

		public DataTable CreateFromList<T>(List<T> list) {
			var table = CreateFromType<T>();
			foreach (var entry in list)
				table.LoadDataRow(new object[] { entry }, true);
			return table;
		}

		public DataTable CreateFromValue<T>(T value) {
			var table = CreateFromType<T>();
			table.LoadDataRow(new object[] { value }, true);
			return table;
		}

		public DataTable CreateFromType<T>() {
			var dt = new DataTable();
			// A single column named "value" of type T holds the whole value.
			dt.Columns.Add("value", typeof(T));
			return dt;
		}

	}

	class ObjectImporter : IDataTableImporter {
		public DataTable CreateFromList<T>(List<T> list) {
			return null;
		}

		public DataTable CreateFromType<T>() {
			var dt = new DataTable();
			PropertyInfo[] properties = typeof(T).GetProperties();
			for (int i = 0; i < properties.Length; i++) { 
				var info = properties[i];
				dt.Columns.Add(info.Name, info.PropertyType);
			}

			return dt;
		}

		public DataTable CreateFromValue<T>(T value) {
			return null;
		}
	}
}
