/*
 * Represents a keyword detail: the keyword text lives in DMS_Schlagwort and is tied to documents
 * by DMS_Relation rows of kind Schlagwort. Every statement matches keyword rows by LEFT(text, 50)
 * rather than by Pointer, so two texts that share their first 50 characters address the same row.
 * Exists and RelatedTo decide whether DetailsLoader.Save calls Add and Link, and Aliens counts use
 * by other documents.
 */
using System;
using System.Data.Common;
using NORDEREN.Collections;
using NORDEREN.DB;
using Allgemein;
using Allgemein.Verbindung;


namespace DMS
{
    /// <summary>
    /// Dieses Detail repräsentiert ein Schlagwort im DMS
    /// </summary>
    public class Schlagwort : DetailBase
    {
        /// <summary>
        /// Der Name des Schlagwortes
        /// </summary>
        public string Text;


        /// <summary>
        /// Created by SchlagworteLoader, which fills Text afterwards from its own query.
        /// </summary>
        internal Schlagwort() : base()
        {
            RelationsArt = "Schlagwort";
            Tabelle = "DMS_Schlagwort";
        }

        #region Overrides
        public override void Delete()
        {
            // Deletes every keyword row whose stored text equals the truncated Text, no matter
            // which documents relate to it.
            string stm = "DELETE FROM DMS_Schlagwort WHERE Schlagwort=LEFT(@SWort, 50)";
            using (var c = GetConnection())
            using (var cmd = c.CreateCommand(stm, "@SWort", Text))
                cmd.ExecuteNonQuery();
        }

        public override bool Exists()
        {
            string stm = "SELECT ID FROM DMS_Schlagwort WHERE Schlagwort=LEFT(@Schlagwort, 50)";
            using (var c = GetConnection())
            using (var cmd = c.CreateCommand(stm, "@Schlagwort", Text))
            {
                // ExecuteScalar yields the first column of the first row, or null when there is
                // none, so any matching keyword row counts.
                object o = cmd.ExecuteScalar();
                return !(o == null || o == DBNull.Value);
            }
        }

        public override bool RelatedTo(decimal DocumentID)
        {
            string stm = "SELECT * FROM DMS_Relation r, DMS_Schlagwort s WHERE Relation='Schlagwort' AND r.Dokument=@DID AND s.ID=r.Pointer AND s.Schlagwort=LEFT(@Schlagwort, 50)";
            using (var c = GetConnection())
            using (var cmd = c.CreateCommand(stm, "@DID", DocumentID, "@Schlagwort", Text))
            {
                object o = cmd.ExecuteScalar();
                return !(o == null || o == DBNull.Value);
            }

        }

        public override int Aliens(decimal InterestedDocument)
        {
            string stm = "SELECT COUNT(*) FROM DMS_Relation r, DMS_Schlagwort s WHERE Relation='Schlagwort' AND r.Dokument<>@DID AND s.ID=r.Pointer AND s.Schlagwort=LEFT(@SWort, 50)";
            using (var c = GetConnection())
            using (var cmd = c.CreateCommand(stm, "@SWort", Text, "@DID", InterestedDocument))
            {
                object res = cmd.ExecuteScalar();
                // A null scalar raises DMSException instead of returning 0; COUNT is unboxed as
                // int.
                if (res != null && res != DBNull.Value)
                    return (int)res;

                throw new DMSException("Anzahl Aliens konnte nicht ermittelt werden!");
            }
        }

        public override void Add()
        {
            // Only the first 50 characters of Text are stored (and compared).
            string stm = "INSERT INTO DMS_Schlagwort (Schlagwort) VALUES(LEFT(@Schlagwort, 50)); SELECT @@IDENTITY";

            using (var c = GetConnection())
            using (var cmd = c.CreateCommand(stm, "@Schlagwort", Text))
                Pointer = (decimal)cmd.ExecuteScalar();
        }

        public override void Link(decimal DocumentID)
        {
            // Links the document to every keyword row with the matching truncated text and stores
            // the identity of the last inserted relation in ID. Unlike ExtranetMenu.Link, it also
            // writes Autor, GelesenAm and Typ.
            string stm = "INSERT INTO DMS_Relation (Dokument, Relation, Pointer, Bezeichnung, Beschreibung, Autor, GelesenAm, Dokumenttyp) " +
                "SELECT @DID, 'Schlagwort', ID, @Bezeichnung, @B, @A, @G, @T FROM DMS_Schlagwort WHERE Schlagwort=LEFT(@Schlagwort, 50); SELECT @@IDENTITY";

            using (var c = GetConnection())
                ID = (decimal)c.ExecuteEx(stm, "@Schlagwort", Text, "@DID", DocumentID, "@Bezeichnung", Bezeichnung, "@B", Beschreibung, "@A", Autor, "@G", GelesenAm, "@T", Typ);
        }
        #endregion
    }
}
