/*
 * Provides the loaders that read and write the DMS_Relation rows tying a document to details of
 * one relation kind. BaseLoader.Load turns each relation row of the document and kind into a
 * detail made by CreateDetail, and DetailsLoader.Load then adds each detail's Pointer and table.
 * DetailsLoader.Save creates and links missing targets, Delete drops the document's relations
 * before deleting targets, and DeleteZombies removes relations that exist in the database but not
 * in the in-memory list.
 */
using NORDEREN.Collections;
using NORDEREN.DB;
using NORDEREN.Text;
using Allgemein.Verbindung;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;

namespace DMS
{
    public class DMSException : Exception
    {
        public DbCommand FaultyCommand = null;

        public DMSException(string Message)
            : base(Message)
        { }

        public DMSException(string Message, Exception InnerException)
            : base(Message, InnerException)
        {
        }
    }

    public abstract class BaseLoader : IDetailsLoader
    {
        public virtual string RelationsArt
        {
            get;
            set;
        }

        public abstract BaseDetail CreateDetail();


        /// <summary>
        /// The connection factory behind the loaders' own queries. It defaults to the global
        /// ConnectionManager, is excluded from serialization, and is reassigned by
        /// Document.ReConnect.
        /// </summary>
        [IgnoreDataMember]
        public Func<DbConnection> GetConnection { get; set; } = Allgemein.Verbindung.ConnectionManager.GetConnection;

        public virtual List<IDetail> Load(Document doc)
        {
            var ret = new List<IDetail>();
            // IsNull turns a missing Bezeichnung or Beschreibung into an empty string, so details
            // read here never carry null in those fields.
            string stm = "SELECT IsNull(r.Bezeichnung, '') As Bezeichnung, IsNull(r.Beschreibung, '') As Beschreibung, " +
            "r.Updatedatum, r.Erstellt, r.Autor, r.ID, r.GelesenAm, Dokumenttyp, Kennzeichen " +
            "FROM DMS_Relation r WHERE r.Relation=@Rel AND r.Dokument=@DID";


            DataTable tab;

            using (var con = GetConnection())
                tab = con.Fill(stm, "@Rel", RelationsArt, "@DID", doc.DocumentID);

            foreach (DataRow dr in tab.Rows)
            {
                // RelationsArt is set before LoadRow runs; only DetailBase instances get the
                // document as Host.
                var bd = CreateDetail();
                bd.RelationsArt = RelationsArt;
                bd.LoadRow(dr);


                if (bd is DetailBase)
                    (bd as DetailBase).Host = doc;

                ret.Add(bd);
            }

            return ret;
        }

        public virtual void Save(Document doc)
        {
        }

        public abstract void Delete(Document doc);
        public abstract void DeleteZombies(Document doc);
        public abstract void UpdateDb(Document doc);

        /// <summary>
        /// Both overloads compare against the loader's RelationsArt ignoring case, so 'schlagwort'
        /// matches a loader for 'Schlagwort'.
        /// </summary>
        public bool Handles(DetailBase Detail)
        {
            return Detail.RelationsArt.Equals(RelationsArt, StringComparison.InvariantCultureIgnoreCase);
        }

        public bool Handles(string RelationsArt)
        {
            return this.RelationsArt.Equals(RelationsArt, StringComparison.InvariantCultureIgnoreCase);
        }
    }

    public class DetailsLoader : BaseLoader
    {
        public virtual string Tabelle { get; set; }

        public DetailsLoader(string Tabelle, string RelationsArt)
        {
            this.Tabelle = Tabelle;
            this.RelationsArt = RelationsArt;
        }

        protected DetailsLoader() : base() { }

        public override BaseDetail CreateDetail()
        {
            return new DetailBase();
        }

        public override List<IDetail> Load(Document doc)
        {
            List<IDetail> dets = base.Load(doc);

            // With no details the second query is skipped, since an empty IN () list is not valid
            // SQL.
            if (dets.Count > 0)
            {
                // The lambda appends a comma after each relation ID except when its flag is set,
                // which builds the list for the IN clause.
                string stm = string.
                    Format("SELECT ID, Pointer FROM DMS_Relation WHERE ID IN ({0})",
                    dets.Concatenate((d, ende) => ((DetailBase)d).ID + (ende ? "" : ",")));

                Dictionary<decimal, decimal> pointers;

                using (var con = GetConnection())
                    pointers = con.Fill(stm).AsDictionary<decimal, decimal>();

                // Each detail's Pointer is looked up by its relation ID; an ID missing from the
                // result throws KeyNotFoundException.
                foreach (DetailBase db in dets)
                {
                    db.Pointer = pointers[db.ID];
                    db.Tabelle = Tabelle;
                }
            }

            return dets;
        }

        public override void Save(Document doc)
        {
            // doc.Details must contain this loader as a key. A missing target row is created with
            // Add, which sets Pointer, and is then linked. An existing row is linked only when
            // RelatedTo is false, so saving twice does not add a second relation row.
            foreach (IDetail ext in doc.Details[this])
            {
                if (!ext.Exists())
                {
                    ext.Add();
                    ext.Link(doc.DocumentID);
                }
                else
                {
                    if (!ext.RelatedTo(doc.DocumentID))
                        ext.Link(doc.DocumentID);
                }
            }
        }

        protected virtual void DeleteReference(Document doc)
        {
            // Uses _DocumentID directly, bypassing the DocumentID check, so this statement runs
            // even for a document without an ID.
            string stm = "DELETE FROM DMS_Relation WHERE Dokument=@DID AND Relation=@Rel";

            using (var con = GetConnection())
                con.ExecuteNonQuery(stm, "@DID", doc._DocumentID, "@Rel", RelationsArt);
        }

        public override void Delete(Document doc)
        {
            // Deletes the document's relation rows first, then each detail's target row unless
            // Alienated returns true for this document.
            DeleteReference(doc);

            foreach (IDetail ext in doc.Details[this])
            {
                if (!ext.Alienated(doc.DocumentID))
                    ext.Delete();
            }
        }

        public override void DeleteZombies(Document doc)
        {
            var dets = doc.Details[this].OfType<DetailBase>().ToArray();
            var IDs = dets.Select(e => e.ID).ToArray();
            var ptrs = dets.Select(e => e.Pointer).ToArray();

            // Runs only when every entry is a DetailBase. Otherwise the ID list would miss
            // entries, and their still-valid relations would fall into the NOT IN result and be
            // deleted.
            if (IDs.Length == doc.Details[this].Count)
            {
                // Finds this document's relations of this kind whose ID is not among the in-memory
                // details, joined to the target table. For example, with in-memory IDs 3 and 7 and
                // database IDs 3, 7 and 12, only 12 is returned. With no in-memory details the NOT
                // IN clause is left out, and every such relation is returned.
                string stm = "SELECT r.ID, d.ID FROM DMS_Relation r INNER JOIN " + Tabelle +
                    " d ON r.Pointer=d.ID WHERE r.Dokument=@DID AND r.Relation=@R" +
                    (IDs.Length > 0 ? " AND NOT r.ID IN (" + IDs.Concatenate(",") + ")" : "");

                DataTable tab;

                using (var con = ConnectionManager.GetConnection())
                    tab = con.FillEx(stm, "@DID", doc.DocumentID, "@R", RelationsArt);

                // The first column gives the relation IDs to delete, and the second gives the
                // target row IDs those relations pointed at.
                var rels = tab.AsList<decimal>(false).ToArray();
                var others = tab.AsList<decimal>(1, false).ToArray();

                if (rels.Length > 0)
                {
                    using (var con = ConnectionManager.GetConnection())
                        con.Execute("DELETE FROM DMS_Relation WHERE ID IN (" + rels.Concatenate(",") + ")");
                }


                // Each target row left behind is rebuilt as a detail and deleted unless Alienated
                // returns true for this document, the same rule Delete applies.
                foreach (decimal d in others)
                {
                    var det = DetailBase.CreateDetail(d, false);
                    if (!det.Alienated(doc.DocumentID))
                        det.Delete();
                }

            }
        }

        public override void UpdateDb(Document doc)
        {
            var dets = doc.Details[this].OfType<DetailBase>().ToArray();

            foreach (DetailBase det in dets)
            {
                string stm = "UPDATE DMS_Relation SET ";
            }
        }
    }
}
