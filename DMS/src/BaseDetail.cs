using System;
using System.Data;
using Allgemein;
using NORDEREN.DB;

namespace DMS {
	/// <summary>
	/// Die Basis für Details eines Dokuments.
	/// </summary>
	public abstract class BaseDetail : IDetail, ICloneable {
		/// <summary>
		/// Die Art der Relation im DMS, über die das Detail eine Tabelle mit Entitätstabellen im eigentlichen System verbindet.
		/// </summary>
		public string RelationsArt;
		public string Bezeichnung;
		public string Beschreibung;
		public DateTime UpdateDatum;
		public string Autor;


		/// <summary>
		/// Gibt den Datensatztyp des Details an.
		/// </summary>
		public Dokumenttyp Typ { get; set; } = Dokumenttyp.Unknown;

		/// <summary>
		/// Der Unique-Identifier des Details. Der Unique Identifier wird individuell für jedes Detail generiert, nicht für jedes Dokument.
		/// </summary>
		public Guid Kennzeichen { get; set; } = Guid.NewGuid();

		public decimal ID { get; set; }

		/// <summary>
		/// Standard-Konstruktor. Befüllt die Datenbankverbindung mit dem aktuellen Wert.
		/// </summary>
		protected internal BaseDetail() {
		}

		/// <summary>
		/// Initialisiert dieses Objekt aus diesem in Paramter angegebenen Objekt.
		/// </summary>
		/// <param name="original"></param>
		public BaseDetail(BaseDetail original) {
			Autor = original.Autor;
			Beschreibung = original.Beschreibung;
			Bezeichnung = original.Bezeichnung;
			erstellt = original.erstellt;
			GelesenAm = original.GelesenAm;
			GetConnection = original.GetConnection;
			RelationsArt = original.RelationsArt;
			UpdateDatum = original.UpdateDatum;
			Typ = original.Typ;
			// Kennzeichen is copied too, so a clone shares its identity with the original instead
			// of getting a new GUID.
			Kennzeichen = original.Kennzeichen;
		}

		public abstract int Aliens(decimal InterestedDocument);
		/// <summary>
		/// Wird beschützt, um berechtigungsbasierte Entscheidungen treffen zu können, ob ein Verweis auf ein Detail noch gültig sein soll.
		/// </summary>
		/// <returns>Flag der Gültigkeit</returns>
		public abstract bool Exists();

		public virtual void Add() { }

		/// <summary>
		/// A detail counts as alienated as soon as at least one other document references the same
		/// pointer in the same relation.
		/// </summary>
		public virtual bool Alienated(decimal InterestedDocument){ return Aliens(InterestedDocument) > 0; }
		public virtual void Delete() { }

		public abstract void Link(decimal DocumentID);

		public DateTime Erstellt { get { return erstellt; } }

		/// <summary>
		/// The connection factory is excluded from serialization and defaults to the shared
		/// ConnectionManager.
		/// </summary>
		[System.Runtime.Serialization.IgnoreDataMember]
		public Func<System.Data.Common.DbConnection> GetConnection { get; set; } = Allgemein.Verbindung.ConnectionManager.GetConnection;

		public DateTime? GelesenAm = null;

		internal DateTime erstellt = DateTime.Now;

		protected internal virtual void LoadRow(DataRow r) {
			ID = r.Get<decimal>("ID");
			Autor = r.Get<string>("Autor");
			GelesenAm = r.Get<DateTime?>("GelesenAm");
			Beschreibung = r.Get<string>("Beschreibung");
			Bezeichnung = r.Get<string>("Bezeichnung");
			erstellt = r.Get<DateTime>("Erstellt");
			UpdateDatum = r.Get<DateTime>("Updatedatum");
			// Dokumenttyp is read as long and narrowed to int before the enum cast, so the column
			// type must map to long.
			Typ = (Dokumenttyp)(int)r.Get<long>("Dokumenttyp");
			Kennzeichen = r.Get<Guid>("Kennzeichen");
		}

		public abstract bool RelatedTo(decimal DocumentID);

		public abstract object Clone();

		public static void Delete(decimal ID) {
			
		}
	}
}
