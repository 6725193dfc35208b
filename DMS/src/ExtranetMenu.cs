/*
 * Represents a detail that ties a document to one extranet/menu pair, stored as a row of
 * ExtranetMenue and linked through a DMS_Relation row of kind DOKMENUE. Pointer holds the
 * ExtranetMenue row ID, and ID holds the relation row ID. The constructors fill the pair by
 * looking the pair up, by loading from a Pointer, or by loading a whole relation row. The
 * overrides that DetailsLoader calls locate the ExtranetMenue row by its Extranet and Menue values
 * rather than by Pointer.
 */
using System;
using System.Data.Common;
using System.Data;

using NORDEREN.Collections;
using NORDEREN.DB;
using Allgemein.Verbindung;


namespace DMS
{
    public class ExtranetMenu : DetailBase
    {
        public decimal Extranet;
        public decimal Menu;

        /// <summary>
        /// Used by ExtranetMenusLoader.CreateDetail. The loader later sets RelationsArt and Tabelle
        /// again to these same values.
        /// </summary>
        internal ExtranetMenu()
            : base()
        {
            RelationsArt = "DOKMENUE";
            Tabelle = "ExtranetMenue";
        }

        public ExtranetMenu(decimal Extranet, decimal Menu)
            : this()
        {
            this.Extranet = Extranet;
            this.Menu = Menu;

            // If the pair already exists, Pointer takes the first matching row's ID; otherwise
            // Pointer keeps the value the base constructor gave it, and Add creates the row later.
            string stm = "SELECT ID FROM ExtranetMenue WHERE Extranet=@E AND Menue=@M";

            DataTable tab;

            using (var c = GetConnection())
                tab = c.Fill(stm, "@E", Extranet, "@M", Menu);

            if (tab.Rows.Count > 0)
                Pointer = (decimal)tab.Rows[0]["ID"];
        }

        /// <summary>
        /// Fills the pair from the ExtranetMenue row with this ID; if there is none, Extranet and
        /// Menu stay 0.
        /// </summary>
        void Init(decimal Pointer)
        {
            string stm = "SELECT Extranet, Menue FROM ExtranetMenue WHERE ID=@ID";

            DataTable tab;

            using (var c = GetConnection())
                tab = c.Fill(stm, "@ID", Pointer);

            if (tab.Rows.Count > 0)
            {
                Extranet = (decimal)tab.Rows[0]["Extranet"];
                Menu = (decimal)tab.Rows[0]["Menue"];
            }
        }

        /// <summary>
        /// A call with a single decimal binds here and not to the (DetailID, LoadHost) overload,
        /// because C# prefers the candidate that omits no optional argument. So new
        /// ExtranetMenu(5m) treats 5 as a Pointer.
        /// </summary>
        public ExtranetMenu(decimal Pointer)
            : base(Pointer, "DOKMENUE", "ExtranetMenue")
        {
            Init(Pointer);
        }

        #region Overrides
        public override void Delete()
        {
            // Removes the ExtranetMenue rows for this pair, whichever documents use them.
            // DetailsLoader.Delete removes the document's DMS_Relation rows before calling this.
            string stm = "DELETE FROM ExtranetMenue WHERE Extranet=@Extranet AND Menue=@Menue";

            using (var c = GetConnection())
                c.ExecuteNonQuery(stm, "@Extranet", Extranet, "@Menue", Menu);
        }

        public override bool Exists()
        {
            string stm = "SELECT * FROM ExtranetMenue WHERE Extranet=@Extranet AND Menue=@Menue";

            using (var c = GetConnection())
            {
                // The result counts as a hit when it is neither null nor DBNull, so any returned
                // row means the pair exists.
                object res = c.Execute(stm, "@Extranet", Extranet, "@Menue", Menu);
                return !(res == null || res == DBNull.Value);
            }
        }

        public override bool RelatedTo(decimal DocumentID)
        {
            string stm = "SELECT * FROM DMS_Relation r, ExtranetMenue em WHERE Relation='DOKMENUE' AND r.Dokument=@DID AND em.ID=r.Pointer AND em.Menue=@Menue AND em.Extranet=@Extranet";

            using (var c = GetConnection())
            {
                object res = c.Execute(stm, "@Extranet", Extranet, "@Menue", Menu, "@DID", DocumentID);
                return !(res == null || res == DBNull.Value);
            }
        }

        public override int Aliens(decimal InterestedDocument)
        {
            // Counts DOKMENUE relations from documents other than InterestedDocument that point at
            // a row with this pair. The boxed COUNT is unboxed as int, and a missing result raises
            // DMSException instead of returning 0.
            string stm = "SELECT COUNT(*) FROM DMS_Relation r, ExtranetMenue em WHERE Relation='DOKMENUE' AND r.Dokument<>@DID AND em.ID=r.Pointer AND em.Menue=@Menue AND em.Extranet=@Extranet";

            using (var c = GetConnection())
            {
                object res = c.Execute(stm, "@Extranet", Extranet, "@Menue", Menu, "@DID", InterestedDocument);
                if (res != null && res != DBNull.Value)
                    return (int)res;

                throw new DMSException("Anzahl Aliens konnte nicht ermittelt werden!");
            }
        }

        public override void Add()
        {
            // @@IDENTITY returns the new row's key as a numeric value, which arrives as decimal
            // and becomes Pointer. Link must run afterwards to relate the row to a document.
            string stm = "INSERT INTO ExtranetMenue (Extranet, Menue) VALUES(@Extranet, @Menue); SELECT @@IDENTITY";

            using (var c = GetConnection())
                Pointer = (decimal)c.Execute(stm, "@Extranet", Extranet, "@Menue", Menu);
        }

        public override void Link(decimal DocumentID)
        {
            // Inserts one relation row per ExtranetMenue row matching the pair and stores the last
            // identity in ID. DetailsLoader.Save calls this after Add, or when RelatedTo is false.
            string stm = "INSERT INTO DMS_Relation (Dokument, Relation, Pointer, Bezeichnung, Beschreibung) SELECT @DID, 'DOKMENUE', ID, @Bezeichnung, @B FROM ExtranetMenue WHERE Extranet=@Extranet AND Menue=@Menue; SELECT @@IDENTITY";

            using (var c = GetConnection())
                ID = (decimal)c.ExecuteEx(stm, "@Extranet", Extranet, "@Menue", Menu, "@DID", DocumentID, "@Bezeichnung", Bezeichnung, "@B", Beschreibung);
        }
        #endregion


        /// <summary>
        /// Builds the detail from a relation row ID, joining the relation definition and the
        /// ExtranetMenue row, and throws DMSException when no such relation exists. With LoadHost,
        /// the owning document is constructed with an ExtranetMenusLoader and its positive ID, so
        /// it is loaded from the database.
        /// </summary>
        public ExtranetMenu(decimal DetailID, bool LoadHost = false)
        {
            string stm = "SELECT r.Pointer, r.Relation, def.Tabelle, r.ID, Autor, GelesenAm, Beschreibung, r.Bezeichnung, Erstellt, Updatedatum, em.Extranet, em.Menue, r.Dokument, r.Dokumenttyp, r.Kennzeichen " +
                "FROM DMS_Relation r INNER JOIN DMS_Relationen def ON def.Relation=r.Relation INNER JOIN ExtranetMenue em ON em.ID=r.Pointer WHERE r.ID=@DID";

            using (var c = ConnectionManager.GetConnection())
            {
                DataTable tab = c.Fill(stm, "@DID", DetailID);

                if (tab.Rows.Count > 0)
                {
                    var dr = tab.Rows[0];
                    Tabelle = dr["Tabelle"].ToString();
                    RelationsArt = dr["Relation"].ToString();
                    Pointer = (decimal)dr["Pointer"];
                    LoadRow(dr);

                    
                    Extranet = (decimal)dr["Extranet"];
                    Menu = (decimal)dr["Menue"];

                    if (LoadHost)
                        Host = new Document((decimal)dr["Dokument"], new ExtranetMenusLoader());
                }
                else
                {
                    throw new DMSException("Detail mit der angegebenen ID nicht gefunden!");
                }

            }
        }
    }
}
