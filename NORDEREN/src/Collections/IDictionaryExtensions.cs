namespace NORDEREN.Collections {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Text;
	
	#region Interfaces
    /// <summary>
    /// Static helpers for non-generic IDictionary; only Overwrite and OverwriteNoCase take the
    /// shared lock, so the other methods are not serialised against them.
    /// </summary>
    public static class IDictionaryEx {
		/// <summary>
		/// One lock for every dictionary, so concurrent calls on unrelated dictionaries also wait
		/// for each other.
		/// </summary>
		private static object lck = new object(); 
        /// <summary>
        /// Fügt <code>key,value</code> in <code>d</code> hinzu, und überschreibt, falls <code>key</code> bereits vorhanden ist.
        /// </summary>
        /// <param name="d">Das zu erweiternde Dictionary</param>
        /// <param name="key">Der hinzuzufügende Schlüßel</param>
        /// <param name="value">Der hinzuzufügende Wert</param>
        public static void Overwrite(this IDictionary d, object key, object value) {
			lock (lck) {
				if (d == null) throw new ArgumentNullException("d","Das Dictionary ist null!");
				// Remove then Add instead of the indexer, so a present key ends up with the new
				// value and a missing key is added.
				if (d.Contains(key)) {
					d.Remove(key);
				}

				d.Add(key, value);
			}
        }
		public static void OverwriteNoCase(this IDictionary d, object key, object value){
			lock (lck) {
				if (d == null) throw new ArgumentNullException("d","Das Dictionary ist null!");
				// cs walks all keys as strings, so a dictionary with a non-string key throws
				// InvalidCastException here.
				string kcs = cs(d, key);
				// No case-insensitive match: the key is added as given; otherwise the stored
				// spelling of the key is kept and only its value replaced.
				if (kcs == null) d.Add(key, value);
				else d[kcs] = value;
			}
		}

        /// <summary>
        /// Da IDictionary nicht in der Lage ist Null-Einträge festzulegen,
        /// fügt diese Methode einen neuen Eintrag hinzu, falls der Schlüssel nicht existiert.
        /// Falls der Schlüßel existiert, wird der Eintrag überschrieben, falls value nicht <code>null</code> ist
        /// </summary>
        /// <param name="d">Das zu erweiternde Dictionary</param>
        /// <param name="key">Der hinzuzufügende Schlüssel</param>
        /// <param name="value">Der Wert</param>
        public static void Noverwrite(this IDictionary d, object key, object value) {
            if (d == null) throw new System.ArgumentNullException("Das Dictionary ist null!");
            if (d.Contains(key)) {
                // A null value never replaces an existing entry; for a missing key the null is
                // still added.
                if (value == null) return;
                else d.Remove(key);
            }
            d.Add(key, value);
        }

        /// <summary>
        /// Fügt einen Datensatz einer Datentabelle hinzu, falls der Schlüssel (noch) nicht existiert, und überschreibt den Wert, falls der Schlüssel zwar existiert, aber er keinen Wert hat.
        /// </summary>
        /// <param name="d">Das Dictionary, an das der Datensatz angefügt werden soll</param>
        /// <param name="key">Der Schlüssel</param>
        /// <param name="value">Der Wert</param>
        public static void Coalesce(this IDictionary d, object key, object value) {
            if (d == null) throw new System.ArgumentNullException("Das Dictionary ist null!");
            // Only a missing key or a null value is replaced; any non-null value, even an empty
            // string, stays.
            if (d.Contains(key) && d[key] != null) return;
            d[key] = value;
        }

        /// <summary>
        /// Writes one line per plain entry as "key: value"; a DataTable value becomes a header line
        /// of column names and one line per row, each field followed by a space.
        /// </summary>
        public static void save(this IDictionary data, string Filename) {
            using (StreamWriter sw = new System.IO.StreamWriter(Filename)) {
                foreach (DictionaryEntry de in data) {
                    if (de.Value is DataTable) {
                        DataTable d = (DataTable)de.Value;
                        string sep = "";
                        foreach (DataColumn dc in d.Columns) {
                            sep += dc.ColumnName + " ";
                        }
                        sw.WriteLine(sep);
                        foreach (DataRow dr in d.Rows) {
                            sep = "";
                            foreach (DataColumn dc in d.Columns) {
                                sep += dr[dc]?.ToString() + " ";
                            }
                            sw.WriteLine(sep);
                        }
                    } else {
                        sw.WriteLine(de.Key?.ToString() + ": " + de.Value?.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Fügt die Schlüssel-Wert-Paare eines Dictionayr mit dem (optionalen) Separator zusammen. Das Ergebnis könnte eine HTML-Parameter-Liste sein.
        /// </summary>
        /// <param name="Data">Die zu verbindende Liste</param>
        /// <param name="Separator">Der Separator zwischen den Paaren</param>
        /// <param name="KVSeparator">Der zwischen Schlüssel und Wert</param>
        /// <returns></returns>
        public static string Concatenate(this IDictionary Data, string Separator = "&", string KVSeparator = "=") {
            StringBuilder sb = new StringBuilder();
            foreach (object key in Data.Keys)
                sb.AppendFormat("{0}{1}{2}{3}", key, KVSeparator, Data[key], Separator);
            string str = sb.ToString();
            // Cuts off the trailing separator; for {a=1, b=2} this gives "a=1&b=2". An empty
            // dictionary returns "".
            if (str.Length > 0) str = str.Substring(0, str.Length - Separator.Length);
            return str;
        }

        /// <summary>
        /// Erzeugt aus einem Dictionary eine NameValueCollection, indem die Schlüssel als ToString-Repräsentation in Values und
        /// die Werte als ToString-Repräsentation in Keys umgewandelt werden.
        /// </summary>
        /// <param name="dic">Das Dictionary</param>
        /// <returns>Die NameValueCollection</returns>
        public static NameValueCollection ToNameValueCollection(this IDictionary dic) {
            NameValueCollection collection = new NameValueCollection();
            // A null value throws NullReferenceException here.
            foreach (object s in dic.Keys) collection.Add(s.ToString(), dic[s].ToString());
            return collection;
        }

		/// <summary>
		/// Wenn Du ein Dictionary<T,U> hast, in dem sich die Schlüssel und Werte eins-zu-eins entsprechen, kannst Du zum
		/// einfacheren Abfragen die Dictionary.Invert-Methode verwenden.
		/// </summary>
		/// <typeparam name="T">Typ des Schlüssel</typeparam>
		/// <typeparam name="U">Typ der Werte</typeparam>
		/// <param name="dic">Das zu invertierende Dictionary</param>
		/// <returns>Das invertierte Dictionary.</returns>
		public static Dictionary<U,T> Invert<T, U>(this IDictionary<T, U> dic, bool gracefully = false){
			Dictionary<U, T> invert = new Dictionary<U, T>();
			foreach(KeyValuePair<T, U> kvp in dic){
				// Without gracefully, a repeated value throws ArgumentException from Add; with it,
				// the first key seen for that value wins.
				if(gracefully && invert.ContainsKey(kvp.Value)){
					continue;
				} else
					invert.Add(kvp.Value, kvp.Key);
			}
			return invert;
		}

		public static T Get<T>(this IDictionary d, object Key, T Standard = default(T)){
			// Convert.ChangeType throws for a null entry when T is a value type, and for values
			// that do not implement IConvertible.
			if (d.Contains(Key)) return (T)Convert.ChangeType(d[Key], typeof(T));
			else return Standard;
		}

		/// <summary>
		/// Stellt ein (<paramref name="Label1"/>)/(<paramref name="Label2"/>)-Datatable-Objekt bereit, um eine einfache Ansicht des Lexikons zu ermöglichen.
		/// <remarks>Diese Methode ist in erster Linie zum (übersichtlichen) Debuggen gedacht.</remarks>
		/// </summary>
		/// <param name="d">Das zu konvertierende Dictionary</param>
		/// <param name="Label1">Der Titel für die Key-Spalte</param>
		/// <param name="Label2">Der Titel für die Value-Spalte</param>
		/// <returns>Ein DataTable mit den gewählten Spalta und den passenden Werten</returns>
		public static DataTable AsTable(this IDictionary d, string Label1 = "Spalte 1", string Label2 = "Spalte 2"){
			DataTable dt = new DataTable();
			if(d.Count > 0){
				foreach(object o in d.Keys){
					// Column types come from the first key and value only; a later entry of
					// another type makes LoadDataRow fail.
					if(dt.Columns.Count < 1){
						dt.Columns.Add(Label1, o.GetType());
						dt.Columns.Add(Label2, d[o].GetType());
					}
					dt.LoadDataRow(new object[]{ o, d[o] }, LoadOption.OverwriteChanges);
				}
			}
			return dt;
		}

		private static string cs(IDictionary d, object key){
			// Returns the first key equal ignoring case, or null if none matches.
			foreach (string i in d.Keys) if (i.Equals(key.ToString(), StringComparison.InvariantCultureIgnoreCase)) return i;
			return null;
		}
	}
    
    /// <summary>
    /// Klasse für symmetrische Maps.
    /// </summary>
    /// <typeparam name="T">Typ der Schlüssel</typeparam>
    /// <typeparam name="U">Typ der Werte</typeparam>
    public class Symmap<T, U> {
        private IDictionary<T, U> dic;
        private IDictionary<U, T> cid;

        /// <summary>
        /// Instanziert eine symmetrische Map. <code>T</code> und <code>U</code> dürfen nicht verwandt sein.
        /// </summary>
        /// <param name="dic">Das Dictionary mit symmetrischen Schlüssel-Wert-Paaren</param>
        public Symmap(IDictionary<T, U> dic) {
			// Related types would make both indexers applicable to the same argument, so the pair
			// is refused up front.
			if(typeof(T).IsAssignableFrom(typeof(U)) || typeof(U).IsAssignableFrom(typeof(T))) throw new InvalidOperationException("T und U dürfen nicht verwandt sein!");
            this.dic = dic;
            // Invert without gracefully, so duplicate values throw here; later changes to dic are
            // not reflected in cid.
            cid = dic.Invert();
        }

        public U this[T t] {
            get {
                return dic[t];
            }
        }

        public T this[U u] {
            get {
                return cid[u];
            }
        }
    }
	#endregion

	#region BaseClass
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ListDictionaryHelper {
        /// <summary>
        /// Das zu verarbeitende Dokument
        /// </summary>
        private ListDictionary document;

        /// <summary>
        /// Gibt das zu verarbeitende ListDictionary zurück oder legt es fest.
        /// </summary>
        public ListDictionary Document {
            get { return document; }
            set { document = value; }
        }

        /// <summary>
        /// Null arrays return null rather than an empty dictionary; duplicate keys throw from
        /// ListDictionary.Add.
        /// </summary>
        public static ListDictionary Create(object[] keys, object[] values) {
            if (keys == null || values == null) return null;
            if (keys.Length != values.Length) throw new ArgumentException("keys und values müssen die gleiche Länge haben.");
            ListDictionary ld = new ListDictionary();
            for (int i = 0; i < keys.Length; i++) {
                ld.Add(keys[i], values[i]);
            }
            return ld;
        }
        public static ListDictionary Create(object key, object value) {
            ListDictionary ld = new ListDictionary();
            ld.Add(key, value);
            return ld;
        }

        /// <summary>
        /// Initialisiert eine Klasseninstanz für das angegebene Dokument
        /// </summary>
        /// <param name="Document">Das zu verarbeitende ListDictionary</param>
        public ListDictionaryHelper(ListDictionary Document) {
            document = Document;
        }

        /// <summary>
        /// Entfernt einen Schlüssel aus dem Dokument
        /// </summary>
        /// <param name="key">Der zu entfernende Knoten anhand seines Schlüssels</param>
        public void Delete(object key) {
            this.Document.Remove(key);
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class IDictionaryHelper {
        /// <summary>
        /// Das zu verarbeitende Dokument
        /// </summary>
        private IDictionary document;

        /// <summary>
        /// Gibt das zu verarbeitende IDictionary zurück oder legt es fest.
        /// </summary>
        public IDictionary Document {
            get { return document; }
            set { document = value; }
        }

        /// <summary>
        /// Initialisiert eine Klasseninstanz für das angegebene Dokument
        /// </summary>
        /// <param name="Document">Das zu verarbeitende IDictionary</param>
        public IDictionaryHelper(IDictionary Document) {
            document = Document;
        }

        /// <summary>
        /// Entfernt einen Schlüssel aus dem Dokument
        /// </summary>
        /// <param name="key">Der zu entfernende Knoten anhand seines Schlüssels</param>
        public void Delete(object key) {
            this.Document.Remove(key);
        }
    }
	#endregion
}
