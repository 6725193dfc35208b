/*
 * Each subclass of ProvImporto adapts one commission export to shared internal column names such
 * as PoliceNr, Faelligkeit, PROVART, Netto and VN_Name. The constructor passes the file, a title
 * and the Windows-1252 code page to the base and fills FelderMapping from file headers to those
 * names. Overrides of PrepareInput work on the input through Source and Encoding. Normalize
 * reshapes a loaded DataTable, and GetGroupedData bundles the rows of dtImport into MyGroupedData
 * with a summed Netto. Vema, MailoAG and Askuma group by policy, commission type and due date; the
 * other overrides leave the type out.
 */
using ixvaro;
using NORDEREN.DB;
using NORDEREN.Sys;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace CaldeNex
{
    static class ImportCsv
    {
        /// <summary>
        /// The delimiter defaults to a comma and the encoding to null; both are forwarded to
        /// CSVTool unchanged.
        /// </summary>
        public static DataTable ToDataTable(string fileName, string delimiter = ",", System.Text.Encoding encoding = null)
        {
            return ixvaro.BJ.Text.CSVTool.ToDataTable(fileName, delimiter, encoding);
        }
    }

    public class Vema : ProvImporto
    {
        /// <summary>
        /// Code page 1252 is Windows-1252; the ä in the "Fälligkeit" key can only match the header
        /// if the file is decoded with the code page it was written in.
        /// </summary>
        public Vema(string Importdatei) : base(Importdatei, "VEMA Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            // Keys are header texts of the file, values the column names the rest of this class
            // reads. A collection initializer calls Add, so a repeated key would throw
            // ArgumentException when the object is built.
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Fälligkeit", "Faelligkeit"},
                {"Vertragsnummer", "PoliceNr"},
                {"Provisionsart", "PROVART"},
                {"Courtage", "Netto"},
                {"VN Nachname", "VN_Name"},
                {"VN Vorname", "VN_Vorname"}
            };
        }

        /// <summary>
        /// Anonymous types compare each property with Equals, so rows fall into one group only if
        /// their boxed PoliceNr, PROVART and Faelligkeit values are equal. Example: two rows with
        /// the same policy, type AP and due date, with Netto 10,00 and 15,00, give one
        /// MyGroupedData holding both rows and Netto 25,00; a third row of type BP forms its own
        /// group.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // The query is deferred: grouping and summing run only when the result is enumerated,
            // against dtImport as it is then, and again on every enumeration.
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    PROVART = r["PROVART"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    // Rows holds the group's own DataRow objects, not copies, and Netto is the sum
                    // of each row's Netto read as decimal.
                    Rows = g.ToList(),
                    Netto = g.Sum(z=>z.Get<decimal>("Netto"))
                };
        }
    }

    /// <summary>
    /// Same key and sum as Vema; only the header texts differ, and there is no first-name column.
    /// </summary>
    public class MailoAG : ProvImporto
    {
        public MailoAG(string Importdatei) : base(Importdatei, "Mailo AG Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Fälligkeitsdatum", "Faelligkeit"},
                {"Versicherungsscheinnummer", "PoliceNr"},
                {"Provisionsart", "PROVART"},
                {"Courtage", "Netto"},
                {"Versicherungsnehmer", "VN_Name"}
            };
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    PROVART = r["PROVART"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    public class Askuma : ProvImporto
    {
        public Askuma(string Importdatei) : base(Importdatei, "Askuma Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Von", "Faelligkeit"},
                {"Vertrag-Nr", "PoliceNr"},
                {"Courtageart", "PROVART"},
                {"Betrag", "Netto"},
                {"VN", "VN_Name"}
            };
        }

        /// <summary>
        /// Runs the base step, then drops rows whose PoliceNr is empty, then cleans Netto.
        /// DBNull.ToString() returns an empty string, so missing cells are removed too. The amount
        /// cleanup therefore never sees the blank rows.
        /// </summary>
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Es kommen in der Datei auch Leerzeilen vor
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));

            // Netto is rewritten through Filter with the characters of a German amount: digits,
            // the decimal comma and the minus sign.
            for (int i = 0; i < dt.Rows.Count; i++)
                dt.Rows[i]["Netto"] = dt.Rows[i]["Netto"].ToString().Filter("0123456789,-".ToCharArray(), true);
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    PROVART = r["PROVART"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    /// <summary>
    /// No PROVART and no first-name column are mapped; the amount comes from "Courtage n.
    /// Zahlweise".
    /// </summary>
    public class AdamRiese : ProvImporto
    {
        public AdamRiese(string Importdatei) : base(Importdatei, "Adam Riese Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Abrechnung von", "Faelligkeit"},
                {"Versicherungsnummer", "PoliceNr"},
                {"Courtage n. Zahlweise", "Netto"},
                {"Name", "VN_Name"}
            };
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // The file has no commission type; rows for the same policy and due date are summed.
            // Example: 20,00 and 5,00 give 25,00.
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    /// <summary>
    /// Defines only a mapping and inherits everything else from ProvImporto, including
    /// GetGroupedData; "Beginn" keeps its own name.
    /// </summary>
    public class Aviva : ProvImporto
    {
        public Aviva(string Importdatei) : base(Importdatei, "Aviva Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Änderung", "Faelligkeit"},
                {"VS-Nr.", "PoliceNr"},
                {"Art", "PROVART"},
                {"Courtage", "Netto"},
                {"VN", "VN_Name"},
                {"Beginn", "Beginn"}
            };
        }
    }

    /// <summary>
    /// Surname comes from VN_NAME1 and first name from VN_NAME2; with no PROVART mapping, the
    /// grouping uses policy and due date only.
    /// </summary>
    public class Domcura : ProvImporto
    {
        public Domcura(string Importdatei) : base(Importdatei, "Domcura Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"VON", "Faelligkeit"},
                {"VERTRAG", "PoliceNr"},
                {"PROVISION", "Netto"},
                {"VN_NAME1", "VN_Name"},
                {"VN_NAME2", "VN_Vorname"}
            };
        }

        /// <summary>
        /// Rows of one policy and due date are summed whatever else differs. Example: 30,00 and
        /// -10,00 give 20,00.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    public class HanseMerkur : ProvImporto
    {
        public HanseMerkur(string Importdatei) : base(Importdatei, "Hanse Merkur Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Verrechnung_Von", "Faelligkeit"},
                {"VSNR", "PoliceNr"},
                {"Prov_Art", "PROVART"},
                {"Provision_brutto", "Netto"},
                {"Name_VN", "VN_Name"},
                {"Vorname_VN", "VN_Vorname"}
            };
        }

        /// <summary>
        /// Base preparation runs first, then AddSemikolonFirstRow works on the same Source with
        /// Encoding.
        /// </summary>
        protected override void PrepareInput()
        {
            base.PrepareInput();
            AddSemikolonFirstRow(Source, Encoding); // Erste Zeile ist leer
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // The key is policy and due date only; PrepareProv keeps the mapped Prov_Art types
            // apart.
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    public class HamburgerFeuerkasse : ProvImporto
    {
        public HamburgerFeuerkasse(string Importdatei) : base(Importdatei, "Hamburger Feuerkasse Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Datum der Berechnung", "Faelligkeit"},
                {"Versicherungsnummer", "PoliceNr"},
                {"Art", "PROVART"},
                {"Provisionsbetrag", "Netto"},
                {"Kundenname", "VN_Name"}
            };
        }

        /// <summary>
        /// The removals run before the dummy header is added, so none of them can take the header
        /// away.
        /// </summary>
        protected override void PrepareInput()
        {
            base.PrepareInput();
            // Each call uses position 1, and the following lines move up after a removal, so three
            // consecutive lines from there are dropped.
            for (int i = 0; i < 3; i++) RemoveRow(Source, Encoding, 1); // Erste Zeilen entfernen
            // The header names all five mapping keys, with empty names between them. Its semicolon
            // count decides which data column each name lands on, so a changed file layout needs
            // this string adjusted.
            AddDummyHeaderZeile(Source, Encoding, "Versicherungsnummer;Kundenname;;;;;;;;;;;;;;;Art;;Datum der Berechnung;;;;;Provisionsbetrag;;;;;;;;"); // Dummy Kopfzeile, da ** Anfang und Ende der Datei ist
        }

        /// <summary>
        /// Art is mapped to PROVART but is not in the key, so rows of different types with the same
        /// policy and date share one group and one summed Netto.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    /// <summary>
    /// The file has no single amount column: PrepareInput adds Netto, and Normalize fills it from
    /// Lastschrift or Gutschrift. Those two are read by their own header names and are not in
    /// FelderMapping.
    /// </summary>
    public class Dela : ProvImporto
    {
        public Dela(string Importdatei) : base(Importdatei, "DELA Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Beginn", "Faelligkeit"},
                {"Vertragsnummer", "PoliceNr"},
                {"Art", "PROVART"},
                {"VN Nachname, VN Vorname", "VN_Name"}
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            AddColumns(Source, Encoding, new List<string> { "Netto" });
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Lastschrift wins when present and non-zero; otherwise Gutschrift is copied as it
                // stands. Example: Lastschrift -30,00 gives Netto -30,00; Lastschrift 0 with
                // Gutschrift 45,00 gives 45,00. Signs are kept, unlike in Ideal.
                dt.Rows[i]["Netto"] = dt.Rows[i]["Lastschrift"] != System.DBNull.Value && System.Math.Abs(Convert.ToDecimal(dt.Rows[i]["Lastschrift"])) > 0 ? dt.Rows[i]["Lastschrift"] : dt.Rows[i]["Gutschrift"]; // anstehende Spalten verrechnen
            }
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    /// <summary>
    /// Builds Netto from separate Soll and Haben columns and defines no GetGroupedData, so the
    /// inherited grouping applies.
    /// </summary>
    public class Ideal : ProvImporto
    {
        public Ideal(string Importdatei) : base(Importdatei, "Ideal Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Wertdat", "Faelligkeit"},
                {"VNR", "PoliceNr"},
                {"Anlass", "PROVART"},
                {"Name-VN", "VN_Name"},
                {"Beginn", "Beginn"}
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            AddColumns(Source, Encoding, new List<string> { "Netto" });
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // A positive Soll is negated; otherwise Haben is taken. Example: Soll 12,50 gives
                // Netto -12,50, and Soll 0 with Haben 40,00 gives 40,00. A negative Soll fails the
                // > 0 test, so Haben is used for that row.
                dt.Rows[i]["Netto"] = dt.Rows[i]["Soll"] != System.DBNull.Value && Convert.ToDecimal(dt.Rows[i]["Soll"]) > 0 ? Convert.ToDecimal(dt.Rows[i]["Soll"]) * -1 : Convert.ToDecimal(dt.Rows[i]["Haben"]); // Soll / Haben verrechnen
            }
        }
    }

    public class Interlloyd : ProvImporto
    {
        public Interlloyd(string Importdatei) : base(Importdatei, "Interlloyd Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Erh. von", "Faelligkeit"},
                {"Vertrags-Nr.", "PoliceNr"},
                {"Courtage", "Netto"},
                {"Name", "VN_Name"},
                {"Vorname", "VN_Vorname"}
            };
        }

        /// <summary>
        /// Each of the three identical calls removes the line at position 1; lines move up after
        /// each removal, so three consecutive lines are dropped.
        /// </summary>
        protected override void PrepareInput()
        {
            base.PrepareInput();
            RemoveRow(Source, Encoding, 1); // Zeile entfernen
            RemoveRow(Source, Encoding, 1); // Zeile entfernen
            RemoveRow(Source, Encoding, 1); // Zeile entfernen
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    public class Itzehoer : ProvImporto
    {
        public Itzehoer(string Importdatei) : base(Importdatei, "Itzehoer Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"von", "Faelligkeit"},
                {"VSNR", "PoliceNr"},
                {"Prov.(€)", "Netto"},
                {"VN-Name", "VN_Name"}
            };
        }

        /// <summary>
        /// Seven leading and six trailing lines are stripped. The counts are fixed, so an export
        /// with a longer head or tail would leave extra lines in the input.
        /// </summary>
        protected override void PrepareInput()
        {
            base.PrepareInput();
            for (int i = 0; i < 7; i++) RemoveRow(Source, Encoding, 1); // Kopf entfernen
            for (int i = 0; i < 6; i++) RemoveLastRow(Source, Encoding); // Zum Schluss steht noch was, das entfernen wir auch
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    public class Deurag : ProvImporto
    {
        public Deurag(string Importdatei) : base(Importdatei, "Deurag Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"AENDBEG", "Faelligkeit"},
                {"VERS-NR", "PoliceNr"},
                {"PROVISION", "Netto"},
                {"NAME", "VN_Name"}
            };
        }

        /// <summary>
        /// After the base step, rows whose PoliceNr text is exactly "0" are dropped. The test
        /// compares strings, so values like "00" or " 0" stay.
        /// </summary>
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Vertragsnummern auf 0 werden entfernt
            dt.RemoveRows(r => r["PoliceNr"].ToString() == "0");
        }

        /// <summary>
        /// Policy and due date form the key. Example: 12,00 and 3,00 for one contract and date give
        /// 15,00.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Faelligkeit = r["Faelligkeit"]
                }
                into g
                select new MyGroupedData()
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }

    /// <summary>
    /// Most headers already carry the internal names and map to themselves; only Policenummer, Name
    /// and Vorname are renamed. Like Aviva and Ideal, it keeps the inherited grouping.
    /// </summary>
    public class ProfIT : ProvImporto
    {
        public ProfIT(string Importdatei) : base(Importdatei, "ProfIT Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>
            {
                {"Faelligkeit", "Faelligkeit"},
                {"Policenummer", "PoliceNr"},
                {"PROVART", "PROVART"},
                {"Netto", "Netto"},
                {"Name", "VN_Name"},
                {"Vorname", "VN_Vorname"},
                {"Beginn", "Beginn"}
            };
        }
    }
}
