/*
 * Loads DOKMENUE details: it reads the relation rows through DetailsLoader.Load, which creates
 * ExtranetMenu objects, then fills each one's Extranet and Menu from a second query matched by
 * relation ID.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using NORDEREN.Collections;
using NORDEREN.DB;
using Allgemein.Verbindung;


namespace DMS
{
    public class ExtranetMenusLoader : DetailsLoader
    {
        public override BaseDetail CreateDetail()
        {
            return new ExtranetMenu();
        }

        #region Implizite Implementierung

        /// <summary>
        /// The setters ignore assignments, so this loader always reports ExtranetMenue and
        /// DOKMENUE.
        /// </summary>
        public override String Tabelle { get { return "ExtranetMenue"; } set { } }

        public override String RelationsArt { get { return "DOKMENUE"; } set { } }
        #endregion



        public override List<IDetail> Load(Document doc)
        {
            var dets = base.Load(doc);

            string stm = "SELECT em.Extranet, em.Menue, r.ID " +
                "FROM DMS_Relation r INNER JOIN ExtranetMenue em ON em.ID=r.Pointer " +
                "WHERE r.Relation='DOKMENUE' AND r.Pointer=em.ID AND r.Dokument=@DID";
        
            DataTable tab;

            using (var con = GetConnection())
                tab = con.Fill(stm, "@DID", doc.DocumentID);


            foreach (DataRow dr in tab.Rows)
            {
                // Every detail whose relation ID equals the row's ID gets the pair.
                // Convert.ToDecimal accepts whichever numeric type the columns return.
                dets.FindAll(d => (d as ExtranetMenu).ID.Equals(dr["ID"])).ForEach(d =>
                {
                    (d as ExtranetMenu).Extranet = Convert.ToDecimal(dr["Extranet"]);
                    (d as ExtranetMenu).Menu = Convert.ToDecimal(dr["Menue"]);
                });
            }

            return dets;
        }
    }
}
