/*
 * Loads keyword details: Load builds Schlagwort objects from the document's relation rows and adds
 * their texts, while the static Find searches keyword relations across all documents by text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using NORDEREN.Collections;
using NORDEREN.DB;
using Allgemein.Verbindung;


namespace DMS
{
    public class SchlagworteLoader : DetailsLoader
    {
        public override BaseDetail CreateDetail()
        {
            return new Schlagwort();
        }

        #region Implizite Implementierung

        public override String Tabelle { get { return "DMS_Schlagwort"; } set { } }

        public override String RelationsArt { get { return "Schlagwort"; } set { } }
        #endregion



        public override List<IDetail> Load(Document doc)
        {
            // The cast holds because CreateDetail makes Schlagwort objects. Texts are then looked
            // up by relation ID, and a relation missing from the text query throws
            // KeyNotFoundException.
            var worte = base.Load(doc).Cast<Schlagwort>().ToList();

            if (worte.Count > 0)
            {
                string stm = "SELECT r.ID, s.Schlagwort FROM DMS_Schlagwort s " +
                    "INNER JOIN DMS_Relation r ON r.Pointer=s.ID AND r.Relation='Schlagwort'WHERE r.Dokument=@DID";

                Dictionary<decimal, string> texte;

                using (var con = GetConnection())
                    texte = con.Fill(stm, "@DID", doc.DocumentID).AsDictionary<decimal, string>();

                foreach (Schlagwort sw in worte)
                {
                    sw.Text = texte[sw.ID];
                    sw.Tabelle = Tabelle;
                }
            }

            return worte.Cast<IDetail>().ToList();
        }

        /// <summary>
        /// The caller owns Connection; this method uses it but does not dispose it.
        /// </summary>
        public static List<Schlagwort> Find(string Suchtext, DbConnection Connection, bool Exakt = false)
        {
            var ret = new List<Schlagwort>();
            string stm = "SELECT r.ID, r.Autor, r.GelesenAm, r.Beschreibung, r.Bezeichnung, r.Erstellt, r.Updatedatum, s.Schlagwort, r.Pointer, r.Dokumenttyp, r.Kennzeichen " +
                "FROM DMS_Schlagwort s INNER JOIN DMS_Relation r ON r.Pointer=s.ID AND r.Relation='Schlagwort' WHERE ";

            if (Exakt)
                stm += "s.Schlagwort=@a";
            else
            {
                // Without Exakt, shell-style wildcards are mapped to LIKE syntax, so 'Rech*ung?'
                // becomes 'Rech%ung_'. A % or _ already in the text also acts as a wildcard.
                Suchtext = Suchtext.Replace('*', '%').Replace('?', '_');
                stm += "s.Schlagwort LIKE @a";
            }

            foreach (DataRow dr in Connection.Fill(stm, "@a", Suchtext).Rows)
            {
                // Each hit is a Schlagwort filled from the relation columns, with Text from the
                // keyword column and Pointer from the relation's Pointer; Host is not set.
                var sw = new Schlagwort();
                sw.LoadRow(dr);
                sw.Text = dr.Get<string>("Schlagwort");
                sw.Pointer = dr.fd("Pointer");
                ret.Add(sw);
            }

            return ret;
        }
    }
}
