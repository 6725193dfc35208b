/*
 * Matches imported Netfonds commission rows against stored fund contracts. LoadVertraege copies
 * the input table into a global temp lookup table, runs a three-stage match query and keeps the
 * result in dt. Erkennen then searches that in-memory table for each contract by depot number,
 * holder name, WKN and status filter, and copies the hit's data into the contract. LoadVertraege
 * must therefore run before Erkennen.
 */
using NORDEREN.DB;
using NORDEREN.Sys;
using Alnolin.DBSpecial.Helper;
using Alnolin.DMS.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CaldeNex
{
    public class VertrageManagerNetfonds : VertrageManagerFonds
    {
        /// <summary>
        /// The same table goes to the base constructor and into Input, which LoadVertraege later
        /// bulk-copies.
        /// </summary>
        public VertrageManagerNetfonds(DataTable dt) : base(dt)
        {
            Input = dt;
        }

        public override void LoadVertraege(decimal MandantenID, List<Action<DataTable>> normalisierungen)
        {
            var mandantenIds = Alnolin.DBSpecial.Helper.Mandant.EigeneMandanten(MandantenID).Select(m => m.ID);

            // Each of the three stages keeps only depots not matched by an earlier one. #t1
            // matches depot number to policy number within one company ID. #t2 matches surname, a
            // first name that is equal or contained, and a WKN of the product or its investment
            // lines. #t3 matches the policy number against depot+WKN, depot+'IF'+WKN, or a depot
            // prefix together with the product WKN. The union is joined to the status valid now,
            // limited to groups Antrag and Vertrag, and ordered by depot and status group; columns
            // prefixed n hold the import values Erkennen filters on.
            string sql = @"
      SELECT DISTINCT v.ID, v.Einheiten, v.Policenummer, v.Antragsnummer, v.Antragsdatum, v.Vermittlerprozente, v.Zahlweise, n.Wkn, n.Vorname, n.Nachname, n.DepotNr, v.Mandanten, n.Beitrag, v.Produkte
      INTO #t1 
      FROM Vertraege v 
      INNER JOIN Person p ON p.ID = v.Person 
      INNER JOIN ##Netfonds_ProvImport_Lookup n ON n.DepotNr = v.Policenummer
      WHERE v.Gesellschaften IN (17227);

      SELECT DISTINCT v.ID, v.Einheiten, v.Policenummer, v.Antragsnummer, v.Antragsdatum, v.Vermittlerprozente, v.Zahlweise, n.Wkn, n.Vorname, n.Nachname, n.DepotNr, v.Mandanten, n.Beitrag, v.Produkte
      INTO #t2 
      FROM Vertraege v INNER JOIN Person p ON p.ID = v.Person 
        INNER JOIN ##Netfonds_ProvImport_Lookup n ON n.Nachname = p.NAME 
          AND (
            (p.Vorname = n.Vorname) OR
            (p.Vorname LIKE '%' + n.Vorname + '%')
          )
          AND n.Wkn IN ( 
            SELECT Wkn FROM Produkte pr WHERE pr.ID = v.Produkte 
            UNION 
            SELECT WKN FROM SparteInvestment i WHERE i.Vertraege = v.ID 
          ) 
      WHERE NOT n.DepotNr IN(SELECT DepotNr FROM #t1);

      SELECT DISTINCT v.ID, v.Einheiten, v.Policenummer, v.Antragsnummer, v.Antragsdatum, v.Vermittlerprozente, v.Zahlweise, n.Wkn, n.Vorname, n.Nachname, n.DepotNr, v.Mandanten, n.Beitrag, v.Produkte
      INTO #t3 
      FROM Vertraege v INNER JOIN Produkte p ON p.ID = v.Produkte 
        INNER JOIN ##Netfonds_ProvImport_Lookup n ON 
          (v.Policenummer = n.DepotNrWkn) OR 
          (v.Policenummer = n.DepotNrIFWkn) OR 
          (n.Wkn = p.WKN AND LEN(v.Policenummer) >= LEN(n.DepotNr) AND LEFT(v.Policenummer, LEN(n.DepotNr)) = n.DepotNr) 
      WHERE NOT n.DepotNr IN(SELECT DepotNr FROM #t1) 
      AND  NOT n.DepotNr IN(SELECT DepotNr FROM #t2);
     
      SELECT DISTINCT a.ID, a.Einheiten, a.DepotNr AS nDepotnummer, a.Wkn AS nWkn, a.Vorname AS nVorname, a.Nachname AS nNachname, 
      a.Policenummer AS PoliceNr, a.Antragsnummer, a.Antragsdatum, ISNULL(a.Vermittlerprozente, 0) AS VermProz, vi.Gruppe AS StatusGruppe,
      a.Nachname AS VN_Name, a.Vorname AS VN_Vorname, a.Zahlweise, a.Wkn AS ProduktWkn, a.Mandanten, v.Mitarbeiter2 AS AV2, k.Mitarbeiter AS KB1, a.Produkte As Produkt, 
      kp.KundenID, av1.Status As AV1Status, vs.Status, (
        SELECT CASE WHEN m1.Taetigkeit = 'Regionalbestand' THEN 1 ELSE 0 END FROM Mitarbeiter AS m1 WHERE m1.ID = k.Mitarbeiter
      ) AS KB1_IsRegionalbestand
      FROM( 
        SELECT * FROM #t1 
        UNION 
        SELECT * FROM #t2 
        UNION 
        SELECT * FROM #t3 
      ) As a
      JOIN Vertragsstatus AS vs ON vs.Vertraege = a.ID
        AND GETDATE() BETWEEN vs.Datum AND vs.Gueltigbis
      JOIN Vertragsstati AS vi ON vi.Art = vs.Status
      JOIN Vertraege AS v ON v.ID = a.ID
      JOIN Kunden AS k ON k.ID = v.Kunden
      JOIN KundenPersonen kp ON kp.PersonID=v.Person
      JOIN Mitarbeiter AS av1 ON av1.ID = v.Mitarbeiter
      WHERE vi.Gruppe IN ('Antrag', 'Vertrag')
      -- Wird aktuell nicht berücksichtigt, da die Daten in Alnolin schlecht gepflegt sind.
      --AND a.Beitrag = v.Beitrag
      ORDER BY a.DepotNr ASC, StatusGruppe ASC;

      DROP TABLE #t1, #t2, #t3;";

            // The global temp table is dropped and rebuilt on each load, with its string widths
            // filled in from the input's longest values.
            var lookupSql = "IF OBJECT_ID('tempdb..##Netfonds_ProvImport_Lookup', 'U') IS NOT NULL DROP TABLE ##Netfonds_ProvImport_Lookup; " +
            "CREATE TABLE ##Netfonds_ProvImport_Lookup ( " +
            "\tID int PRIMARY KEY IDENTITY(1,1), " +
            "\tDepotNr varchar({0}), " +
            "\tWkn varchar({1}), " +
            "\tVorname varchar({2}), " +
            "\tNachname varchar({3}), " +
            " DepotNrWkn varchar({4}), " +
            " DepotNrIFWkn varchar({5}), " +
            " Beitrag varchar(100)); " +
            "CREATE INDEX idx1 ON ##Netfonds_ProvImport_Lookup(DepotNr); " +
            "CREATE INDEX idx2 ON ##Netfonds_ProvImport_Lookup(Wkn); " +
            "CREATE INDEX idx3 ON ##Netfonds_ProvImport_Lookup(DepotNrWkn); " +
            "CREATE INDEX idx4 ON ##Netfonds_ProvImport_Lookup(DepotNrIFWkn); " +
            "CREATE INDEX idx5 ON ##Netfonds_ProvImport_Lookup(Beitrag);";

            // Takes the longest string in each of the first four input columns. Non-string values
            // such as DBNull are skipped, and a column without any string makes Max throw
            // InvalidOperationException.
            List<int> l = Enumerable.Range(0, 4).Select(
              col => Input.AsEnumerable().Select(row => row[col]).OfType<string>().Max(val => val.Length)
            ).ToList();

            // Width of DepotNrWkn is the sum of the depot (column 0) and WKN (column 3) widths; for
            // example 10 + 6 = 16.
            l.Add(l[0] + l[3]);

            // Width of DepotNrIFWkn is the same sum plus 2 for "IF"; for example 10 + 6 + 2 = 18.
            l.Add(l[0] + l[3] + 2);

            // Placeholders follow the bulk-copy order: DepotNr from input 0, Wkn from 3, Vorname
            // from 2, Nachname from 1.
            lookupSql = string.Format(lookupSql, l[0], l[3], l[2], l[1], l[4], l[5]);

            using (var conn = ConnectionManager.GetConnection())
            {
                conn.ExecuteNonQuery(lookupSql);

                // The copy needs an SqlConnection and runs in the same session that created the
                // lookup table.
                using (var sbc = new System.Data.SqlClient.SqlBulkCopy(conn as System.Data.SqlClient.SqlConnection))
                {
                    // Mappings are by ordinal. Destination 0 is the IDENTITY column, so input 0
                    // goes to DepotNr at 1. DepotNrWkn and DepotNrIFWkn get no source column from
                    // this copy; they are joined from depot and WKN below.
                    sbc.ColumnMappings.Add(0, 1);
                    sbc.ColumnMappings.Add(3, 2);
                    sbc.ColumnMappings.Add(2, 3);
                    sbc.ColumnMappings.Add(1, 4);
                    // Input column 6 fills Beitrag, which the main query copies into the temp
                    // tables without applying any condition to it.
                    sbc.ColumnMappings.Add(6, 7);
                    sbc.DestinationTableName = "##Netfonds_ProvImport_Lookup";
                    sbc.WriteToServer(Input);
                }
                // Must run after the copy and before the main query, whose #t3 stage joins on
                // these two columns. For example, depot "123" and WKN "A1B2C3" give "123A1B2C3"
                // and "123IFA1B2C3".
                conn.ExecuteNonQuery("UPDATE ##Netfonds_ProvImport_Lookup SET DepotNrWkn = DepotNr + Wkn, DepotNrIFWkn = DepotNr + 'IF' + Wkn");

                dt = conn.Fill(sql);
            }

            // Import depot numbers are reduced to AllowedChars, the same filter Erkennen applies
            // to the contract's policy number, so the two can compare equal.
            foreach (DataRow dr in dt.Rows)
                dr["nDepotnummer"] = dr["nDepotnummer"].ToString().Filter(VertraegeManager.AllowedChars);

            // Each normalisation receives the loaded table in list order; a null list skips this
            // step.
            normalisierungen?.ForEach(n => n.Invoke(dt));


        }

        public override void Erkennen(Vertrag Vertrag, VertraegeManager.VertragsstatusVerhalten vv)
        {
            if (string.IsNullOrEmpty(Vertrag.Policenummer))
                throw new ProvImportoException("Ohne Policennummer kann keine Erkennung stattfinden!");

            if (!(Vertrag is VertragFond))
                throw new ProvImportoException("Es wird ein Fondvertrag benötigt.");

            // A behaviour not listed here leaves the filter empty, so no status condition is
            // added.
            string statusfilter = "";
            switch (vv)
            {
                case VertraegeManager.VertragsstatusVerhalten.Antrag:
                    statusfilter = "Status = 'Antrag'";
                    break;

                case VertraegeManager.VertragsstatusVerhalten.Vertrag:
                    statusfilter = "Status = 'Vertrag'";
                    break;

                case VertraegeManager.VertragsstatusVerhalten.AntragVertrag:
                    statusfilter = "(Status = 'Antrag' OR Status = 'Vertrag')";
                    break;

                case VertraegeManager.VertragsstatusVerhalten.AntragPoliciert:
                    statusfilter = "(Status = 'Antrag' OR Status = 'Policiert')";
                    break;

                case VertraegeManager.VertragsstatusVerhalten.NichtAntragPoliciert:
                    statusfilter = "NOT (Status = 'Antrag' OR Status = 'Policiert')";
                    break;

            }

            var v = Vertrag as VertragFond;
            string depotnr = v.Policenummer.Filter(VertraegeManager.AllowedChars);
            // Reset first, so a contract without a hit ends with 0 and a hit sets 1.
            v.Erkennung = 0;

            // Quotes in name and WKN values are doubled for the DataTable filter syntax. A null
            // name or WKN becomes '' and matches only empty values. Only the first matching row is
            // used.
            DataRow row = dt.Select("nDepotnummer = '" + depotnr + "' AND nNachname = '" + EscapeFilterValue(v.VN_Name) + "' " +
                "AND nVorname = '" + EscapeFilterValue(v.VN_Vorname) + "' AND nWkn = '" + EscapeFilterValue(v.WKN) + "' " +
                (string.IsNullOrWhiteSpace(statusfilter) ? "" : " AND " + statusfilter)).FirstOrDefault();

            if (row != null)
            {
                v.Erkennung = 1;
                RowToVertrag(row, v);
            }

        }

        /// <summary>
        /// For example, a'b becomes a''b, and null stays null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Runs the base mapping first, then takes the WKN from the matched row's ProduktWkn. The
        /// cast relies on Erkennen having checked the type.
        /// </summary>
        protected override void RowToVertrag(DataRow row, Vertrag Vertrag)
        {
            base.RowToVertrag(row, Vertrag);

            if (Vertrag != null && row != null)
            {
                VertragFond v = Vertrag as VertragFond;

                v.WKN = row["ProduktWkn"].ToString();
            }
        }

    }
}
