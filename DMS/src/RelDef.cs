using Allgemein;
using Allgemein.Verbindung;
using NORDEREN.DB;
using NORDEREN.Sys;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;

namespace DMS {
	/// <summary>
	/// Stellt die Definition einer Relation dar. Relationen bilden die Verbindung zwischen dem DMS und Tabelleneinträgen der Primärapplikation.
	/// </summary>
	public class RelDef {
		/// <summary>
		/// Kept per instance and handed to every associated RelDef built in LoadAll, so child SQL
		/// runs under the same user as the main relation.
		/// </summary>
		private decimal UserID;

		/// <summary>
		/// Initialisiert die Relations-Definition, die auch auf die üblichen Berechtigungsmechanismen prüft.
		/// </summary>
		/// <param name="UserID">Der UserID des Zugriffs, bzw. 0 für Admin-Zugriff.</param>
		public RelDef(decimal UserID) {
			this.UserID = UserID;
		}

		/// <summary>
		/// Relation für Hauptentität.
		/// </summary>
		public string Relation { get; set; }
		/// <summary>
		/// Optional, Elternrelation
		/// </summary>
		public RelDef Parent { get; set; }
		/// <summary>
		/// SQL-Abfrage, die Einträge der Elternrelation liefert, und für jeden einen zusätzlichen Eintrag der eigenen Relation. Grundlage ist der DMS_RelAss-Eintrag mit der Relation
		/// </summary>
		public string ChildSql { get;set; }
		/// <summary>
		/// Bezeichnung der Relation.
		/// </summary>
		public string Bezeichnung { get; set; }
		/// <summary>
		/// Beschreibung der Relation.
		/// </summary>
		public string Beschreibung { get; set; }
		/// <summary>
		/// Assoziierte Relationen (aus DMS_Relationen), welche der Relation mit DMS_RelAss zugeordnet wurden.
		/// </summary>
		public List<RelDef> Assoziiert { get; set; } = new List<RelDef>();
		/// <summary>
		/// Lädt alle definierten Relationen (DMS_Relationen) ein, und durchsucht DMS_RelAss nach den Definitionen für SQL und Elternrelation.
		/// </summary>
		/// <returns>Zählliste, die alle bekannten Relationen enthält.</returns>
		public static List<RelDef> LoadAll(decimal UserID) {
			using (DbConnection con = ConnectionManager.GetConnection()) {
				// The associations are all read in one query and filtered in memory per main
				// relation below, rather than queried once per relation.
				string sql = "SELECT Relation, Parent, ChildSql, (SELECT Bezeichnung FROM DMS_Relationen WHERE Relation=a.Relation) As Bezeichnung FROM DMS_RelAss a";
				DataTable assozz = con.Fill(sql);
				sql = "SELECT Relation, Bezeichnung, Tabelle, Sortierung, GUILink FROM DMS_Relationen";
				DataTable hauptRelz = con.Fill(sql);
				List<RelDef> erg = new List<RelDef>();
				foreach (DataRow hr in hauptRelz.Rows) {
					string rel = hr.Get<string>("Relation");
					// Single quotes are doubled so a relation name containing a quote cannot break
					// the DataTable filter expression; a null relation is matched as an empty
					// string.
					DataRow[] assz = assozz.Select("[Parent] = '" + (rel ?? "").Replace("'", "''") + "'");
					RelDef HauptRel = new RelDef(UserID) {
						Bezeichnung = hr.Get("Bezeichnung"),
						Reihenfolge = hr.Get<int>("Sortierung"),
						Relation = rel,
						Tabelle = hr.Get("Tabelle"),
						GUILink = hr.Get ("GUILink")
					};
					// Associated entries are shallow: they get Parent, Relation, ChildSql and
					// Bezeichnung only, with no Tabelle or Reihenfolge and an empty Assoziiert
					// list, so the recursion in LoadDetails stops after one level for these
					// objects.
					HauptRel.Assoziiert = assz.Select(row => new RelDef(UserID) { Parent = HauptRel, Relation = row.Get("Relation"), ChildSql = row.Get("ChildSql"), Bezeichnung = row.Get("Bezeichnung") }).ToList();
					erg.Add(HauptRel);
				}
				return erg;
			}
		}

		/// <summary>
		/// Führt die SQL aus, die akkumulierend alle Einträge der assoziierten Relation liefert, welche für die Hauptentität mit der angegebenen ID vorhanden sind.
		/// </summary>
		/// <param name="ParentID">Die ID der Hauptentität.</param>
		/// <returns>Zählliste IDs der assoziierten Relation.</returns>
		public decimal[] LoadChildEntityIDs(decimal ParentID) {
			using (DbConnection con = ConnectionManager.GetConnection()) {
				try {
					// ChildSql must declare @ParentID and @UserID; UserID 0 stands for admin
					// access as stated in the constructor.
					return con.ExecuteList<decimal>(this.ChildSql, "@ParentID", ParentID, "@UserID", this.UserID).ToArray();
				} catch (Exception ex) {
					Debug.WriteLine(ex.Info(2));
					// Null, not an empty array, signals a failed query; callers must check for
					// null before iterating.
					return null;
				}
			}
		}

		/// <summary>
		/// Sammelt alle Details ein, die für die Relation des Objekts und die angegebene ID gefunden werden können, und assoziierte Relationen, die auf die ID verweisen
		/// </summary>
		/// <param name="EntityID">Hauptentität</param>
		/// <returns>Zählliste Relation, DetailObjekt</returns>
		public Dictionary<RelDef, List<DetailBase>> LoadDetails(decimal EntityID) {
			Dictionary<RelDef, List<DetailBase>> erg = new Dictionary<RelDef, List<DetailBase>>();
			// The own relation always gets an entry, even when the list is empty, so the result is
			// never empty.
			erg.Add(this, DetailBase.Load(this.Relation, EntityID));
			if (this.Assoziiert == null) return erg;
			foreach (RelDef SubRel in this.Assoziiert) {
				void recursive(RelDef aRel, decimal subEntityID) {
					// A relation already present is skipped, which also stops endless recursion
					// when associations form a cycle.
					if (erg.ContainsKey(aRel)) return;
					// The query is run with the top-level EntityID, not with subEntityID, so every
					// nested level is resolved against the main entity.
					decimal[] subEntityIDz = aRel.LoadChildEntityIDs(EntityID);
					if (subEntityIDz == null) return;
					foreach (decimal sei in subEntityIDz) {
						void checkadd(RelDef someRel, List<DetailBase> aList) {
							// Details gathered for the same relation from several child IDs are
							// merged into one list, with duplicates dropped through Contains.
							if (!erg.ContainsKey(someRel)) erg.Add(someRel, aList);
							else {
								foreach (DetailBase det in aList)
									if (!erg[someRel].Contains(det)) erg[someRel].Add(det);
							}
						}
						checkadd(aRel, DetailBase.Load(aRel.Relation, sei));
						foreach (RelDef assoz in aRel.Assoziiert) recursive(assoz, sei);
					}
				}
				recursive(SubRel, EntityID);
			}
			return erg;
		}

		/// <summary>
		/// Liefert die Sortierreihenfolge der Relation im DMS_Relationen
		/// </summary>
		public int Reihenfolge { get; set; }

		/// <summary>
		/// Liefert den in @ geklammerten Code-Teil einer APP-Deeplink-URL die auf die Relation verweist
		/// </summary>
		public string GUILink { get; set; }

		private IDetailsLoader _loader = null;

		/// <summary>
		/// Gibt Zugriff auf Tabellennamen und Datenadapter des RelDef-Objektes.
		/// </summary>
		public IDetailsLoader Loader {
			get {
				if (this._loader == null) {
					// DOKMENUE relations need the special menu loader; all other relations use the
					// generic table loader. The loader is created once and cached.
					if (this.Relation == "DOKMENUE") this._loader = new ExtranetMenusLoader();
					else this._loader = new DetailsLoader(this.Tabelle, this.Relation);
				}
				return this._loader;
			}
		}

		/// <summary>
		/// Liefert die Tabelle, auf die von der Relation verwiesen wird.
		/// </summary>
		public string Tabelle{get;set;}

		/// <summary>
		/// Eine liste aller Dokumente, welche von der Zielentität assoziiert werden.
		/// </summary>
		public class LoadedDocuments {
			public string Relation { get; set; }
			public LoadedDocuments(string Relation) {
				this.Relation = Relation;
			}
			public LoadedDocuments(string Relation, decimal EntityID, List<Document> Documents) : this(Relation) {
				DocsByEntityID.Add(EntityID, Documents);
			}

			public Dictionary<decimal, List<Document>> DocsByEntityID = new Dictionary<decimal, List<Document>>();

			public List<Document> AllDocs {
				get {
					// Flattens all entities; a document linked under two entity IDs appears twice.
					return DocsByEntityID.SelectMany(kv => kv.Value).ToList();
				}
			}

			private List<DetailBase> ExtractDetails(Document d) {
				foreach (IDetailsLoader loader in d.Details.Keys)
					if (loader.Handles(Relation)) return d.Details[loader].Cast<DetailBase>().ToList();
				return new List<DetailBase>();
			}

			/// <summary>
			/// Liefert alle Details aller Dokumente, zu denen in der Relation Zugang besteht.
			/// </summary>
			public List<DetailBase> AllDetails {
				get {
					List<DetailBase> ret = new List<DetailBase>();
					foreach (Document d in AllDocs) 
						ret.AddRange(ExtractDetails(d));
					return ret;
				}
			}

			/// <summary>
			/// Liefert die Details der Dokumente, aufgesplittet nach der ID of zugehörigen Entität.
			/// </summary>
			public Dictionary<decimal, List<DetailBase>> DetailsByEntityID {
				get {
					Dictionary<decimal, List<DetailBase>> ret = new Dictionary<decimal, List<DetailBase>>();
					foreach(decimal eID in DocsByEntityID.Keys) {
						ret.Add(eID, new List<DetailBase>());
						List<Document> docz = DocsByEntityID[eID];
						foreach(Document d in docz) ret[eID].AddRange(ExtractDetails(d));
					}
					return ret;
				}
			}

			/// <summary>
			/// Testet die Liste aller geladener Dokumente
			/// </summary>
			public bool IsEmpty {
				get {
					// No keys means empty, and keys whose lists are all empty also count as empty.
					if (DocsByEntityID.Count < 1) return true;
					foreach (decimal EntityID in DocsByEntityID.Keys)
						if (DocsByEntityID[EntityID].Count > 0) return false;
					return true;
				}
			}

			/// <summary>
			/// Fügt eines oder mehrere Dokument(e) zur Liste hinzu, wobei diese nur bei vorhandenem Bedarf angelegt wird.
			/// </summary>
			/// <param name="EntityID">Die ID der Entität, in deren Kontext die Verknüpfung hergestellt wird</param>
			/// <param name="Documents">Die Dokumente</param>
			/// <param name="Duplicates">Gibt an, ob in der Liste duplizierte Dokumente toleriert werden (true) oder nicht (false)</param>
			public void Add(decimal EntityID, List<Document> Documents, bool Duplicates = false) {
				// effDocs is deferred, so it must be enumerated before DocsByEntityID changes.
				// Any() and AddRange both enumerate it while the key's list is still unchanged,
				// and duplicates inside Documents itself are not filtered.
				IEnumerable<Document> effDocs = Documents.Where(d => Duplicates || !DocsByEntityID.ContainsKey(EntityID) || !DocsByEntityID[EntityID].Contains(d));
				// Returning here means no empty list is created for an entity when there is
				// nothing to add.
				if (!effDocs.Any()) return;
				if (!DocsByEntityID.ContainsKey(EntityID))
					DocsByEntityID.Add(EntityID, new List<Document>());
				DocsByEntityID[EntityID].AddRange(effDocs);
			}

			/// <summary>
			/// Fügt eines oder mehrere Dokument(e) zur Liste hinzu, wobei diese nur bei vorhandenem Bedarf angelegt wird.
			/// </summary>
			/// <param name="EntityID">Die ID der Entität, in deren Kontext die Verknüpfung hergestellt wird</param>
			/// <param name="SingleDocument">Das Dokument</param>
			/// <param name="Duplicates">Gibt an, ob in der Liste duplizierte Dokumente toleriert werden (true) oder nicht (false)</param>
			public void Add(decimal EntityID, Document SingleDocument, bool Duplicates = false) {
				// Unlike the list overload, this one creates the entity key even when the document
				// turns out to be a duplicate.
				if (!DocsByEntityID.ContainsKey(EntityID))
					DocsByEntityID.Add(EntityID, new List<Document>());
				if (Duplicates || !DocsByEntityID[EntityID].Contains(SingleDocument))
					DocsByEntityID[EntityID].Add(SingleDocument);
			}
		}
	}
}
