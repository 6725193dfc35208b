/*
 * Holds one contract with its customer, advisers and current status, filled from a DataRow by
 * Load. GetVertraege turns a comma-separated ID list into a SQL query, runs it on a connection
 * from ConnectionManager and loads one Vertrag per result row, optionally writing a match distance
 * into Erkennung. TransferVertrag feeds it the IDs of contracts from Erkennung.Vertraege. Load is
 * virtual, so subclasses such as VertragFond read extra columns after the base ones.
 */
using Alnolin.DBSpecial.Helper;
using NORDEREN.Collections;
using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CaldeNex
{
    public class Vertrag
    {
        public bool KB1_IsRegionalbestand { get; set; } = false;

        /// <summary>
        /// Match score: GetVertraege writes the given distance here, and it stays 0 when none is
        /// given.
        /// </summary>
        public double Erkennung { get; set; }
        public decimal ID { get; set; }
        public string Policenummer { get; set; }
        public string Antragsnummer { get; set; }
        public DateTime Antragsdatum { get; set; }

        public DateTime Beginndatum { get; set; }
        public decimal KB1 { get; set; }
        public string KB1Name { get; set; }
        public decimal? AV1 { get; set; }
        public string AV1Name { get; set; }
        public string AV1Status { get; set; }
        public decimal? AV2 { get; set; }
        public string AV2Name { get; set; }
        public string Vertragsstatus { get; set; }
        public string StatusGruppe { get; set; }
        public decimal Beitrag { get; set; }
        public decimal VermProz { get; set; }
        public decimal Einheiten { get; set; }
        public decimal Wertungssumme { get; set; }
        public string Zahlweise { get; set; }
        public string ZahlweiseLang { get; set; }

        public string VN_Name { get; set; }
        public string VN_Vorname { get; set; }
        public decimal Mandant { get; set; }
        public decimal Produkt { get; set; }
        public decimal KundenID { get; set; }

        /// <summary>
        /// Each property is set only when the row has its column, so one method serves result sets
        /// with differing columns, and properties whose columns are absent keep their current
        /// values. Column names differ from property names in places: PoliceNr feeds Policenummer
        /// and Mandanten feeds Mandant.
        /// </summary>
        public virtual void Load(DataRow row)
        {
            if (row.ContainsColumns("ID")) ID = row.Get<decimal>("ID");
            if (row.ContainsColumns("PoliceNr")) Policenummer = row["PoliceNr"].ToString();
            if (row.ContainsColumns("VN_Vorname")) VN_Vorname = row.Get<string>(null, new[] { "VN_Vorname" });
            if (row.ContainsColumns("VN_Name")) VN_Name = row.Get<string>(null, new[] { "VN_Name" });
            if (row.ContainsColumns("Antragsdatum")) Antragsdatum = row.Get<DateTime>("Antragsdatum");
            if (row.ContainsColumns("Antragsnummer")) Antragsnummer = row["Antragsnummer"].ToString();
            if (row.ContainsColumns("AV1")) AV1 = row.Get<decimal>("AV1");
            if (row.ContainsColumns("AV1Name")) AV1Name = row["AV1Name"].ToString();
            if (row.ContainsColumns("AV1Status")) AV1Status = row["AV1Status"].ToString();
            // Read as nullable because the second adviser comes from a LEFT JOIN and can be NULL.
            if (row.ContainsColumns("AV2")) AV2 = row.Get<decimal?>("AV2");
            if (row.ContainsColumns("AV2Name")) AV2Name = row["AV2Name"].ToString();
            if (row.ContainsColumns("KB1")) KB1 = row.Get<decimal>("KB1");
            if (row.ContainsColumns("KB1Name")) KB1Name = row["KB1Name"].ToString();
            if (row.ContainsColumns("Beginndatum")) Beginndatum = row.Get<DateTime>("Beginndatum");
            if (row.ContainsColumns("Beitrag")) Beitrag = row.Get<decimal>("Beitrag", 0m);
            if (row.ContainsColumns("Zahlweise")) Zahlweise = row["Zahlweise"].ToString();
            if (row.ContainsColumns("ZahlweiseLang")) ZahlweiseLang = row["ZahlweiseLang"].ToString();
            if (row.ContainsColumns("Mandanten")) Mandant = row.Get<decimal>("Mandanten");
            if (row.ContainsColumns("Einheiten")) Einheiten = row.Get<decimal>("Einheiten");
            if (row.ContainsColumns("Wertungssumme")) Wertungssumme = row.Get<decimal>("Wertungssumme");
            if (row.ContainsColumns("VermProz")) VermProz = row.Get<decimal>("VermProz");
            if (row.ContainsColumns("Vertragsstatus")) Vertragsstatus = row["Vertragsstatus"].ToString();
            if (row.ContainsColumns("StatusGruppe")) StatusGruppe = row["StatusGruppe"].ToString();
            if (row.ContainsColumns("Zahlweise")) Zahlweise = row["Zahlweise"].ToString();
            if (row.ContainsColumns("Produkt")) Produkt = row.Get<decimal>("Produkt");
            if (row.ContainsColumns("KundenID")) KundenID = row.Get<decimal>("KundenID");
			if (row.ContainsColumns("KB1_IsRegionalbestand")) this.KB1_IsRegionalbestand = row.Get<bool>("KB1_IsRegionalbestand");

		}

        /// <summary>
        /// The flag b passed by Concatenate decides whether a comma follows an ID, giving a list
        /// such as "12,15,20" for the IN clause. Every loaded contract gets Dist as its Erkennung.
        /// </summary>
        public static List<Vertrag> TransferVertrag(List<Erkennung.Vertraege.Vertrag> vGefunden, double Dist)
        {
            // VIDs in einen String packen
            string sVIDs = vGefunden.Concatenate((v, b) => b ? v.ID.ToString() : v.ID.ToString() + ",");

            return Vertrag.GetVertraege(sVIDs, Dist);
        }

        public static List<Vertrag> GetVertraege(string VIDs, double? Distanz = null)
        {
            List<Vertrag> l = new List<Vertrag>();

            // Keeps only digits, commas, periods and whitespace, so null becomes empty and "12,
            // 15;x" becomes "12, 15". The result is spliced into the IN clause.
            VIDs = new string((VIDs ?? "").Where(ch => (ch >= '0' && ch <= '9') || ch == ',' || ch == '.' || char.IsWhiteSpace(ch)).ToArray());

            // Only contracts with a customer, a status row valid at the current server time, a
            // first adviser, a customer adviser and a known payment mode are returned, since those
            // joins are inner. Names are built as Titel, Vorname, Name, with LTRIM dropping
            // leading blanks: no title, Vorname "A" and Name "B" give "A B". KB1_IsRegionalbestand
            // is 1 when the customer adviser's Taetigkeit is 'Regionalbestand', else 0.
            string sql = @"
        SELECT DISTINCT v.ID, v.Policenummer AS PoliceNr, v.Antragsnummer, v.Antragsdatum, v.Beginndatum, 
        k.Mitarbeiter AS KB1, LTRIM(LTRIM(ISNULL(kb1.Titel, '') + ' ' + ISNULL(kb1.Vorname, '')) + ' ' + kb1.Name) KB1Name,  
        (
          SELECT CASE WHEN m1.Taetigkeit = 'Regionalbestand' THEN 1 ELSE 0 END FROM Mitarbeiter AS m1 WHERE m1.ID = kb1.ID
        ) AS KB1_IsRegionalbestand,
        v.Mitarbeiter AS AV1, LTRIM(LTRIM(ISNULL(av1.Titel, '') + ' ' + ISNULL(av1.Vorname, '')) + ' ' + av1.Name) AV1Name, 
        v.Mitarbeiter2 AS AV2, LTRIM(LTRIM(ISNULL(av2.Titel, '') + ' ' + ISNULL(av2.Vorname, '')) + ' ' + av2.Name) AV2Name, 
        vs.Status AS Vertragsstatus, vi.Gruppe AS StatusGruppe, v.Beitrag, v.Zahlweise AS Zahlweise, z.Lang AS ZahlweiseLang, 
        vn.Name AS [VN_Name], vn.Vorname AS [VN_Vorname], v.Mandanten, v.Einheiten, v.Vermittlerprozente AS VermProz,
        v.Produkte AS Produkt, v.Wertungssumme, kp.KundenID, av1.Status As AV1Status
        FROM vertraege v 
        JOIN Produkte p ON p.ID=v.Produkte 
        JOIN Person vn ON vn.ID=v.Person 
        JOIN KundenPersonen AS kp ON kp.PersonID = vn.ID 
        JOIN Kunden AS k ON k.ID = kp.KundenID 
        JOIN vertragsstatus AS vs ON vs.Vertraege=v.ID 
          AND GETDATE() BETWEEN vs.Datum AND vs.GueltigBis 
        JOIN Vertragsstati AS vi ON vi.Art = vs.Status
        JOIN Mitarbeiter AS av1 ON av1.ID = v.Mitarbeiter
        LEFT JOIN Mitarbeiter AS av2 ON av2.ID = v.Mitarbeiter2
        JOIN Mitarbeiter AS kb1 ON kb1.ID = k.Mitarbeiter
        JOIN Zahlweisen AS z ON z.Kurz = v.Zahlweise
        WHERE v.ID IN (" + VIDs + ")";

            // The connection is disposed when the block ends, after all rows have been loaded.
            using (var conn = ConnectionManager.GetConnection())
            {
                DataTable dt = conn.Fill(sql);

                foreach (DataRow row in dt.Rows)
                {
                    var v = new Vertrag();
                    v.Load(row);

                    if (Distanz.HasValue)
                    {
                        v.Erkennung = Distanz.Value;
                    }

                    l.Add(v);
                }
            }

            return l;
        }
    }
}
