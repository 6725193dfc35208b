/*
 * A fund contract that adds WKN, ISIN and provision kind to the base fields. Load requires the
 * columns WKN, ISIN and PROVART, and turns database nulls in WKN and ISIN into null.
 */
using System;
using System.Data;

namespace CaldeNex
{
    public class VertragFond : Vertrag
    {

        public string WKN { get; set; }
        public string ISIN { get; set; }
        public string ProvisionsartZurErkennung { get; set; }

        public override void Load(DataRow row)
        {
            base.Load(row);
            WKN = row["WKN"] != DBNull.Value ? row["WKN"].ToString() : null;
            ISIN = row["ISIN"] != DBNull.Value ? row["ISIN"].ToString() : null;
            ProvisionsartZurErkennung = row["PROVART"].ToString();
        }
    }
}
