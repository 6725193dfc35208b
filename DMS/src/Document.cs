/*
 * Holds one DMS document: its metadata, its content (loaded only when first read), and a map from
 * each details loader to the details that loader manages. Constructing it with a positive ID loads
 * it at once through Documents.LoadDocument. An ID of -1 marks a document that has no ID yet, and
 * its DocumentID property throws. Details are routed to loaders by relation kind: AddDetailRef,
 * the indexers and DeleteDetail pick the keys whose Handles check matches, ignoring case. Save,
 * Delete and content loading are handed to Documents, and ReConnect reassigns the connection
 * factory of each loader and detail in the map.
 */
using NORDEREN.Collections;
using NORDEREN.DB;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace DMS
{
    /// <summary>
    /// The KnownType list lets data-contract serialization handle these concrete loader and detail
    /// types, which appear in Details only through the IDetailsLoader and IDetail interfaces.
    /// </summary>
    [KnownType(typeof(DetailsLoader))]
    [KnownType(typeof(ExtranetMenusLoader))]
    [KnownType(typeof(SchlagworteLoader))]
    [KnownType(typeof(DetailBase))]
    [KnownType(typeof(ExtranetMenu))]
    [KnownType(typeof(Schlagwort))]
    public class Document
    {
        #region Properties
        #region Username

        private string username = null;

        //Der Benutzer, der das Dokument geladen hat 
        public string Username
        {
            get
            {
                return username;
            }
            set { username = value; }
        }
        #endregion


        public DateTime Updatedatum { get; set; }

        public Func<decimal, bool> CanSave = null;

        #region DocumentId als Schutzeigenschaft
        /// <summary>
        /// -1 means "no ID yet": the DocumentID getter throws while this field holds it, and the
        /// constructors load from the database only when it is greater than 0. The field is
        /// internal, so code in this assembly can assign it, and DeleteReference reads it directly
        /// to bypass the check.
        /// </summary>
        internal decimal _DocumentID = decimal.MinusOne;

        #endregion

        #region Allgemein definierte Metadaten
        /// <summary>
        /// Backing field for Content. It is excluded from serialization, so a deserialized document
        /// starts with null here, and Content then fetches the bytes from DMS_Dokument on first
        /// read.
        /// </summary>
        [IgnoreDataMember]
        public byte[] content = null;

        /// <summary>
        /// Holds one entry per loader, and the list holds the details that loader reads and writes.
        /// The constructors skip a loader that is already a key, so each key appears only once.
        /// </summary>
        public Dictionary<IDetailsLoader, List<IDetail>> Details = new Dictionary<IDetailsLoader, List<IDetail>>();

        // Wiederherstellen der DB-Verbindungen der Lader und Details
        public void ReConnect(Func<DbConnection> GetConnection)
        {
            // The as-casts skip keys that are not BaseLoader and entries that are not BaseDetail;
            // those keep whatever connection source they already had.
            foreach (IDetailsLoader l in Details.Keys)
            {
                BaseLoader bl = l as BaseLoader;

                if (bl != null)
                    bl.GetConnection = GetConnection;

                foreach (IDetail d in Details[l])
                {
                    BaseDetail bd = d as BaseDetail;

                    if (bd != null)
                        bd.GetConnection = GetConnection;
                }

            }
        }

        #endregion


        /// <summary>
        /// Appends a DetailBase that carries the loader's relation kind and table plus the given
        /// pointer, creating the loader's list first if the document lacks that key. Unlike
        /// AddDetailRef, it fills in no Bezeichnung or Beschreibung.
        /// </summary>
        [Obsolete("Bitte verwenden Sie AddDetailRef")]
        public static void AddDetailBase(Document doc, DetailsLoader RelationsLoader, decimal Pointer)
        {
            if (!doc.Details.ContainsKey(RelationsLoader))
                doc.Details.Add(RelationsLoader, new List<IDetail>());

            doc.Details[RelationsLoader].Add(new DetailBase(Pointer, RelationsLoader.RelationsArt, RelationsLoader.Tabelle));
        }

        #region Statische Methoden

        /// <summary>
        /// Passes the bytes to Documents.RetrieveDocument and returns its decimal result unchanged.
        /// </summary>
        public static decimal Retrieve(byte[] Content)
        {
            return Documents.RetrieveDocument(Content);
        }

        #region DocumentID

        public decimal DocumentID
        {
            get
            {
                // Reading the ID of a document built without one, for example new Document(),
                // throws instead of returning -1. As a result, BaseLoader.Load and the Content
                // getter fail before querying with that value.
                decimal minus = decimal.MinusOne;
                if (minus.Equals(_DocumentID))
                    throw new ApplicationException("Die DokumentenID ist nicht verfügbar!");

                return _DocumentID;
            }
        }
        #endregion

        #endregion
        #region Normale Properties

        public string Documentname
        {
            get;
            set;
        }

        public string Comment
        {
            get;
            set;
        }

        public string MimeType
        {
            get;
            set;
        }

        public bool HatLogo
        {
            get;
            set;
        }

        public bool HatAdresse
        {
            get;
            set;
        }

        public bool HatKopf
        {
            get;
            set;
        }

        public string Komprimierungstyp;

        public byte Signiert
        {
            get;
            set;
        }

        public byte[] Content
        {
            get
            {
                // Only a read that finds the field null queries DMS_Dokument by DocumentID, and
                // that query throws while the ID is -1. After storing the fetched bytes,
                // Documents.Decompress is called on this document before the field is returned.
                // Assigning Content skips the query.
                if (content == null)
                {
                    string stm = "SELECT Content FROM DMS_Dokument WHERE ID=@ID";

                    // Uses the global ConnectionManager rather than a loader's GetConnection, so
                    // ReConnect has no effect on this query.
                    using (var con = Allgemein.Verbindung.ConnectionManager.GetConnection())
                        content = con.Retrieve<byte[]>(stm, "@ID", DocumentID);
                    Documents.Decompress(this);
                }
                return content;
            }
            set => content = value;
        }

        /// <summary>
        /// Each new instance gets its own random Guid unless a loader or caller assigns another.
        /// </summary>
        public Guid Kennzeichen
        {
            get;
            set;
        } = Guid.NewGuid();


        /// <summary>
        /// Reads Content, so asking for the size of an unloaded document triggers the database
        /// fetch. The result is 0 only when Content is still null afterwards.
        /// </summary>
        public int Size => Content == null ? 0 : Content.Length;

        public void LoadContent() => Documents.LoadContent(this);

        public byte[] Hash
        {
            get
            {
                // Computes a 64-byte SHA-512 digest over Content on every read, loading the
                // content first if needed. A null Content makes ComputeHash throw
                // ArgumentNullException.
                var crypt = new SHA512Managed();
                return crypt.ComputeHash(Content);
            }
        }
        #endregion
        #endregion


        #region Constructors
        public Document() : this(decimal.MinusOne) { }

        public Document(params IDetailsLoader[] Loaders) : this(decimal.MinusOne, Loaders) { }

        /// <summary>
        /// The null reaches the params parameter as a null array, which the main constructor's null
        /// check accepts.
        /// </summary>
        public Document(decimal DocumentID) : this(DocumentID, null) { }

        /// <summary>
        /// Each non-null loader is registered with an empty list before the ID is stored and
        /// loading starts, so the loaders are already in Details when Documents.LoadDocument runs.
        /// A loader instance that is already a key is skipped. An ID of 0 or below leaves the
        /// document unloaded, and a positive ID loads it including content.
        /// </summary>
        public Document(decimal DocumentID, params IDetailsLoader[] Loaders)
        {
            if (Loaders != null)
            {
                foreach (IDetailsLoader dr in Loaders)
                    if (dr != null && !Details.ContainsKey(dr))
                        Details.Add(dr, new List<IDetail>());
            }

            _DocumentID = DocumentID;

            if (_DocumentID > 0)
            {
                Documents docsman = new Documents();
                docsman.LoadDocument(this, true);
            }
        }

        /// <summary>
        /// Works like the constructor above, except that the caller decides through IncludeContent
        /// what is passed to LoadDocument; the other overload always passes true.
        /// </summary>
        public Document(decimal DocumentID, bool IncludeContent, params IDetailsLoader[] Loaders)
        {
            if (Loaders != null)
            {
                foreach (IDetailsLoader dr in Loaders)
                    if (dr != null && !Details.ContainsKey(dr))
                        Details.Add(dr, new List<IDetail>());
            }

            _DocumentID = DocumentID;

            if (_DocumentID > 0)
            {
                Documents docsman = new Documents();
                docsman.LoadDocument(this, IncludeContent);
            }
        }
        #endregion


        #region Methoden

        #region Speichern

        // Speichern des Dokuments in der Datenbank
        public void Save()
        {
            Documents docsman = new Documents();
            docsman.SaveDocument(this);
        }

        #endregion
        #region Details

        /// <summary>
        /// Returns the live list of the first loader whose type is LoaderType or derives from it.
        /// GetDetailList(typeof(DetailsLoader)) can therefore also match an ExtranetMenusLoader or
        /// SchlagworteLoader key, and which key wins depends on the dictionary's enumeration order.
        /// Returns null when no key matches.
        /// </summary>
        public List<IDetail> GetDetailList(Type LoaderType)
        {
            foreach (IDetailsLoader loader in Details.Keys)
                if (LoaderType.IsAssignableFrom(loader.GetType()))
                    return Details[loader];

            return null;
        }

        #region Indexer
        // Indexer für das Setzen und Lesen einzelner Details
        public DetailBase this[string RelationsArt, decimal Pointer]
        {
            get
            {
                // The first loader that handles RelationsArt decides the result: it returns its
                // DetailBase with that Pointer, or null, without trying later loaders.
                // SingleOrDefault throws InvalidOperationException if that loader holds two
                // details with the same pointer.
                foreach (BaseLoader l in Details.Keys)
                    if (l.Handles(RelationsArt))
                        return Details[l].SingleOrDefault(d => d is DetailBase && (d as DetailBase).Pointer == Pointer) as DetailBase;

                return null;
            }

            set
            {
                // For each loader that handles RelationsArt, an existing detail with the same
                // Pointer is removed and value is then added through AddDetailRef. AddDetailRef
                // chooses loaders by value's own RelationsArt, not by the indexer's argument.
                foreach (BaseLoader l in Details.Keys)
                    if (l.Handles(RelationsArt))
                    {
                        DetailBase det = Details[l].SingleOrDefault(d => d is DetailBase && (d as DetailBase).Pointer == Pointer) as DetailBase;

                        if (det != null)
                            Details[l].Remove(det);

                        AddDetailRef(value);
                    }
            }
        }

        public DetailBase this[decimal DetailID]
        {
            get
            {
            
                // Searches every loader's list for a detail whose relation ID equals DetailID and
                // returns the first hit, or null. Entries are cast to DetailBase while iterating.
                foreach (BaseLoader l in Details.Keys)
                    foreach (DetailBase d in Details[l])
                        if (d.ID == DetailID)
                            return d;

                return null;
            }
        }
        #endregion

        #region Hinzufügen, Löschen, Kopieren

        //hinzufügen der übergebenen Details zum Dokument. Alle werden ausgewertet und passenden Ladern zugeordnet
        public void AddDetailRef(params DetailBase[] dets)
        {
            // Each detail goes into every DetailsLoader key whose Handles accepts its
            // RelationsArt, and a detail with no matching loader is dropped silently. An empty
            // Beschreibung or Bezeichnung is filled from the document's Comment or Documentname;
            // for example, a keyword without a Bezeichnung added to a document named Invoice gets
            // Invoice.
            foreach (DetailBase det in dets)
            {
                foreach (DetailsLoader l in Details.Keys)
                    if (l.Handles(det))
                    {
                        // Covers a key whose list is null by replacing it with an empty list
                        // before adding.
                        if (Details[l] == null)
                            Details[l] = new List<IDetail>();

                        Details[l].Add(det);

                        if (string.IsNullOrEmpty(det.Beschreibung))
                            det.Beschreibung = Comment;

                        if (string.IsNullOrEmpty(det.Bezeichnung))
                            det.Bezeichnung = Documentname;
                    }
            }
        }

        /// <summary>
        /// Empties each loader's list in place but keeps the loader keys, so later calls such as
        /// AddDetailRef still find them. Nothing is deleted from the database.
        /// </summary>
        public void ClearDetails()
        {
            foreach (var e in Details.Values)
                e.Clear();
        }

        public void Delete()
        {
            Documents.DeleteDocument(this);
        }

        public void DeleteDetail(decimal Pointer, string Relation)
        {
            // The match is remembered and removed only after both loops end, because removing from
            // a List while a foreach enumerates it throws InvalidOperationException.
            DetailBase found = null;
            DetailsLoader di = null;

            foreach (DetailsLoader l in Details.Keys)
            {
                if (l.Handles(Relation))
                {
                    // Only the first detail whose Pointer equals the argument is taken, and
                    // further matches in the same or later loaders stay. When nothing matches,
                    // Details is unchanged.
                    foreach (DetailBase ext in Details[l])
                        if (ext.Pointer.Equals(Pointer))
                        {
                            found = ext;
                            di = l;
                            break;
                        }
                }

                if (found != null)
                    break;
            }

            if (di != null && found != null)
                Details[di].Remove(found);
        }

        public DetailBase CopyDetail(DetailBase detail, DetailsLoader ziel, decimal newPointer)
        {
            // The clone gets ziel's relation kind and table plus newPointer, then goes through
            // AddDetailRef. It therefore lands in every loader that handles ziel.RelationsArt and
            // takes the document's name and comment if its own are empty. The passed detail is not
            // removed from any list.
            var d = detail.Clone() as DetailBase;
            d.RelationsArt = ziel.RelationsArt;
            d.Tabelle = ziel.Tabelle;
            d.Pointer = newPointer;
            AddDetailRef(d);
            return d;
        }
        #endregion
        #endregion

        #region für bestimmte Anwendungen gedachte

        public static Document CreateDocument(DetailBase det)
        {
            // The document is first loaded through the detail's ID. For an extranet-menu detail it
            // is then built again with the same ID and an ExtranetMenusLoader, so the constructor
            // loads it anew with that loader registered.
            var doc = DetailBase.LoadDocument(det.ID);


            if (det is ExtranetMenu)
            {
                doc = new Document(doc.DocumentID, new ExtranetMenusLoader());
            }

            return doc;
        }
        #endregion
        #endregion
    }
}
