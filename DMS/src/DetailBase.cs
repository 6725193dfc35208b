/*
 * Links a document to a row of another table: Tabelle names that table, Pointer holds the row's
 * key, and RelationsArt is the relation kind stored in DMS_Relation. A detail is built empty, from
 * a DataRow, or by loading a DMS_Relation row by its ID joined with DMS_Relationen to get the
 * table name, and LoadRow fills the inherited fields. Instance queries open connections through
 * the GetConnection delegate, while the static loaders use ConnectionManager directly. Link writes
 * the relation row, and LoadDocument and Delete work through Document to find or remove a detail.
 */
using System;
using System.Data;
using System.Linq;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace DMS {
	/// <summary>
	/// Dieses eigentliche Object-Modell stellt Details der DMS-Architektur für die Serialisierung und Übertragung der DMS-Dokumente zueinander zur Verfügung.
	/// </summary>
	public class DetailBase : BaseDetail {
		/// <summary>
		/// The owning document, set only when LoadHost is requested, by the copy constructor, or by
		/// the caller.
		/// </summary>
		[NonSerialized]
		public Document Host;
		public string Tabelle;
		public decimal Pointer;

		/// <summary>
		/// Chains to the parameterless constructor so that Autor is set before the three relation
		/// fields.
		/// </summary>
		public DetailBase(decimal Pointer, string RelationsArt, string Tabelle)
			: this() {
			this.Tabelle = Tabelle;
			this.RelationsArt = RelationsArt;
			this.Pointer = Pointer;
		}

		/// <summary>
		/// LoadRow does not touch Tabelle, RelationsArt or Pointer, so the values given here
		/// remain.
		/// </summary>
		public DetailBase(decimal Pointer, string RelationsArt, string Tabelle, DataRow r)
			: this(Pointer, RelationsArt, Tabelle) {
			this.LoadRow(r);
		}

		/// <summary>
		/// Throws DMSException when no relation row has this ID. Autor comes from the row, because
		/// this constructor does not chain to this(). The host document is loaded afterwards with
		/// its own query.
		/// </summary>
		public DetailBase(decimal DetailID, bool LoadHost = false) {
			string sql = @"SELECT r.Pointer, r.Relation, def.Tabelle, ID, Autor, GelesenAm, Beschreibung, r.Bezeichnung, Erstellt, Updatedatum, Dokumenttyp, Kennzeichen FROM DMS_Relation r INNER JOIN DMS_Relationen def ON def.Relation=r.Relation WHERE r.ID=@DID";
			using (System.Data.Common.DbConnection con = Allgemein.Verbindung.ConnectionManager.GetConnection()) {
				DataTable tbl = con.Fill(sql, "@DID", DetailID);
				if (tbl.Rows.Count > 0) {
					System.Data.DataRow r = tbl.Rows[0];
					this.Tabelle = r["Tabelle"].ToString();
					this.RelationsArt = r["Relation"].ToString();
					this.Pointer = (decimal)r["Pointer"];
					this.LoadRow(r);
				} else throw new DMSException("Detail mit der angegebenen ID nicht gefunden!");
			}
			if (LoadHost)
				Host = LoadDocument(DetailID);
		}

		protected internal DetailBase() : base() {
			// Without an authenticated name (an empty one), "(unbekannt)" is stored as the author.
			string name = System.Threading.Thread.CurrentPrincipal.Identity.Name;
			Autor = string.IsNullOrEmpty(name) ? "(unbekannt)" : name;
		}

		/// <summary>
		/// Wird beschützt, um berechtigungsbasierte Entscheidungen treffen zu können, ob ein Verweis auf ein Detail noch gültig sein soll.
		/// </summary>
		/// <returns>Flag der Gültigkeit</returns>
		public override bool Exists() {
			// The table name differs per relation, so it is formatted into the statement, and only
			// the key is passed as a parameter. The result is true when Execute returns neither
			// null nor DBNull.
			string sql = string.Format("SELECT * FROM {0} WHERE ID=@ID", Tabelle); ;
			using (System.Data.Common.DbConnection con = this.GetConnection()) {
				object o = con.Execute(sql, "@ID", Pointer);
				return o != null && !DBNull.Value.Equals(o);
			}
		}

		/// <summary>
		/// Checks for a DMS_Relation row that has this relation and pointer and belongs to the
		/// given document.
		/// </summary>
		public override bool RelatedTo(decimal DocumentID) {
			string sql = "SELECT * FROM DMS_Relation r WHERE Relation=@Rel AND r.Dokument=@DID AND Pointer=@ID";
			using (System.Data.Common.DbConnection con = this.GetConnection()) {
				object o = con.Execute(sql, "@DID", DocumentID, "@ID", Pointer, "@Rel", RelationsArt);
				return o != null && !DBNull.Value.Equals(o);
			}
		}

		public override void Link(decimal DocumentID) {
			string sql = "INSERT INTO DMS_Relation (Dokument, Relation, Pointer, Bezeichnung, Beschreibung, Autor, Erstellt, GelesenAm, Dokumenttyp, Kennzeichen) VALUES(@DID, @Rel, @ID, @Bezeichnung, @B, @A, @E, @G, @T, @Kz); SELECT @@IDENTITY";
			using (System.Data.Common.DbConnection con = this.GetConnection()) {
				ID = (decimal)con.ExecuteEx(sql, "@DID", DocumentID, "@ID", Pointer, "@Rel", RelationsArt, "@Bezeichnung", Bezeichnung, "@B", Beschreibung, "@A", Autor, "@E", Erstellt, "@G", GelesenAm, "@T", Typ, "@Kz", Kennzeichen);
			}
		}

		/// <summary>
		/// Counts links to the same pointer under the same relation from other documents. For
		/// example, if documents 5 and 7 link the pointer and InterestedDocument is 5, the count is
		/// 1, so Alienated returns true.
		/// </summary>
		public override int Aliens(decimal InterestedDocument) {
			string sql = "SELECT COUNT(*) FROM DMS_Relation r WHERE Relation=@Rel AND r.Dokument<>@DID AND Pointer=@ID";
			using (System.Data.Common.DbConnection con = this.GetConnection()) {
				object o = con.Execute(sql, "@DID", InterestedDocument, "@ID", Pointer, "@Rel", RelationsArt);
				if (o != null && !DBNull.Value.Equals(o))
					return (int)o;
				else throw new DMSException("Anzahl fremder Referenzen auf das Detail konnte nicht ermittelt werden!");
			}
		}

		/// <summary>
		/// Initialisiert dieses Objekt aus diesem in Paramter angegebenen Objekt.
		/// </summary>
		/// <param name="original"></param>
		public DetailBase(DetailBase original) : base(original) {
			Host = original.Host;
			Pointer = original.Pointer;
			Tabelle = original.Tabelle;
		}

		/// <summary>
		/// Neither copy constructor copies ID, so the clone keeps Kennzeichen but has ID 0.
		/// </summary>
		public override object Clone() {
			return new DetailBase(this);
		}

		public static Document LoadDocument(decimal DetailID, params IDetailsLoader[] additionalLoaders ) { return LoadDocument(DetailID, true, additionalLoaders); }
		/// <summary>
		/// The tuple follows the SELECT order: document, relation, table. The loader for the
		/// detail's own relation is added after any extra loaders.
		/// </summary>
		public static Document LoadDocument(decimal DetailID, bool IncludeContent = true, params IDetailsLoader[] additionalLoaders) {
			string sql = "SELECT r.Dokument, r.Relation, def.Tabelle FROM DMS_Relation r INNER JOIN DMS_Relationen def ON def.Relation=r.Relation WHERE r.ID=@DID";
			using (System.Data.Common.DbConnection con = Allgemein.Verbindung.ConnectionManager.GetConnection()) {
				var tbl = con.RetrieveTuple<object>(sql, "@DID", DetailID);
				DetailsLoader l = new DetailsLoader(tbl[2].ToString(), tbl[1].ToString());
				var l2 = additionalLoaders.ToList();
				l2.Add(l);
				return new Document((decimal)tbl[0], IncludeContent, l2.ToArray());
			}
		}

		/// <summary>
		/// Finds the detail through the document's indexer, removes it by pointer and relation, and
		/// saves the document.
		/// </summary>
		public static new void Delete(decimal DetailID) {
			Document d = LoadDocument(DetailID);
			DetailBase det = d[DetailID];
			d.DeleteDetail(det.Pointer, det.RelationsArt);
			d.Save();
		}

		/// <summary>
		/// The copy is retargeted to the loader's relation and table. It is added to the host only
		/// if the host already holds a list for that loader, and its ID stays 0 until Link runs.
		/// </summary>
		public DetailBase CopyTo(DetailsLoader l, decimal TargetPointer) {
			DetailBase ret = this.Clone() as DetailBase;
			ret.RelationsArt =l.RelationsArt;
			ret.Tabelle = l.Tabelle;
			ret.Pointer = TargetPointer;
			if (this.Host != null && Host.Details.ContainsKey(l))
				Host.Details[l].Add(ret);
			return ret;
		}

		public static System.Collections.Generic.List<DetailBase> Load(string Relation, decimal Pointer, bool LoadHost = false) {
			string sql = "SELECT r.Pointer, r.Relation, def.Tabelle, ID, Autor, GelesenAm, Beschreibung, r.Bezeichnung, Erstellt, Updatedatum, Dokumenttyp, Kennzeichen " +
				"FROM DMS_Relation r INNER JOIN DMS_Relationen def ON def.Relation=r.Relation " +
				"WHERE r.ID IN (SELECT ID FROM DMS_Relation r WHERE r.Relation=@R AND r.Pointer=@Pointer)";
			using (System.Data.Common.DbConnection con = Allgemein.Verbindung.ConnectionManager.GetConnection()) {
				DataTable tbl = con.Fill(sql, "@R", Relation, "@Pointer", Pointer);
				System.Collections.Generic.List<DetailBase> erg = new System.Collections.Generic.List<DetailBase>();
				foreach (System.Data.DataRow r in tbl.Rows) {
					DetailBase dtl = new DetailBase();
					dtl.Tabelle = r["Tabelle"].ToString();
					dtl.RelationsArt = r["Relation"].ToString();
					dtl.Pointer = (decimal)r["Pointer"];
					dtl.LoadRow(r);
					// Each row triggers a separate document load while this connection is still
					// open.
					if (LoadHost) dtl.Host = LoadDocument((decimal)r["ID"]);
					erg.Add(dtl);
				}
				return erg;
			}
        }

		/// <summary>
		/// The first load only reads RelationsArt. For "DOKMENUE", an ExtranetMenu loads the same
		/// ID again, and other relation kinds return the loaded detail with ID set explicitly.
		/// </summary>
		public static DetailBase CreateDetail(decimal DetailID, bool LoadHost = false) {
			DetailBase d = new DetailBase(DetailID, LoadHost);
			switch(d.RelationsArt) {
				case "DOKMENUE": return new ExtranetMenu(DetailID, LoadHost);
				default: d.ID = DetailID;
					return d;
			}
		}
	}
}
