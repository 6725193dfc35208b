/*
 * Holds one commission formula: its validity period, Verteilungsart, payment-receiving Mandant,
 * and the two expression texts Eingang and Ausgang, which are evaluated per contract. Static
 * loaders fetch either one formula by product, Mandant, type and date, or a batch for many
 * products and Mandanten that WaehleAuftragsformel then narrows by date. The Calc methods gather
 * named constants for a contract and release, append ZusaetzlicheKonstanten and evaluate the
 * expression with Formelparser. They turn known parser errors and non-finite results into
 * AbrechnungsException. NormAusgabeFaktor returns the ratio of Ausgang to Eingang with every
 * constant set to 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Alnolin.DBSpecial.Helper;
using NORDEREN.Sys;
using BJ.Chronos;
using NORDEREN.Mathematik;
using NORDEREN.Text;
using NORDEREN.Collections;
using NORDEREN.DB;

namespace Alnolin.Abrechnung.Business
{
    public class Provisionsformel
    {
        /// <summary>
        /// Runs one query per call on its own connection. If several rows cover the date, the first
        /// returned row is used; if none do, a business error is raised. Produkt, Mandant and
        /// Provisionsart are taken from the arguments, not from the row.
        /// </summary>
        public static Provisionsformel Laden(decimal Produkt, decimal Abrechnungsmandant, string Provisionsart, DateTime Vergleichsdatum)
        {
            string strSql = "SELECT IsNull(Stornoprozente, 0) As Stornoprozente, IsNull(Geldeingang, @Mandant) As Geldeingang, Verteilungsart, IsNull(Vorlaufzeit, 0) As Vorlaufzeit, LTRIM(RTRIM(IsNull(Eingang, ''))) As Eingang, LTRIM(RTRIM(IsNull(Ausgang, ''))) As Ausgang, ID, beginn, ende, CASE WHEN FaktorDatum >= UpdateDatum THEN Faktor ELSE 'Faktor veraltet' END As Faktor FROM Provisionsformel WHERE Produkte=@PID AND Mandanten=@Mandant AND Provisionsart=@Provart AND @VDatum BETWEEN Beginn AND Ende";
            using (DbConnection conn = ConnectionManager.GetConnection())
            {
                object[] paras = { "@PID", Produkt, "@Mandant", Abrechnungsmandant, "@Provart", Provisionsart, "@VDatum", Vergleichsdatum };
                using (DataTable dt = conn.Fill(strSql, paras))
                {
                    if (dt.Rows.Count < 1)
                        throw AbrechnungsException.Fachlich("Keine Provisionsformel gefunden zu " + paras.Concatenate("="));
                    DataRow row = dt.Rows[0];
                    return new Provisionsformel((decimal)row["Stornoprozente"], (decimal)row["Geldeingang"], row["Verteilungsart"].ToString(), (int)row["Vorlaufzeit"], row["Eingang"].ToString(), row["Ausgang"].ToString(), Provisionsart, Produkt, Abrechnungsmandant, (decimal)row["ID"], (DateTime)row["beginn"], (DateTime)row["ende"], row.fs("Faktor"));
                }
            }
        }

        internal static List<Provisionsformel> LadeAuftragsformeln(DbConnection connection, IEnumerable<decimal> produkte, IEnumerable<decimal> mandanten, string provisionsart)
        {
            // Duplicates are removed before the IDs go into the IN lists.
            decimal[] produktArray = produkte.Distinct().ToArray();
            decimal[] mandantenArray = mandanten.Distinct().ToArray();
            List<Provisionsformel> result = new List<Provisionsformel>();
            // With no products or no Mandanten, an empty list is returned without any query, which
            // also keeps the SQL from containing an empty IN list.
            if (produktArray.Length == 0 || mandantenArray.Length == 0)
                return result;

            // Unlike Laden, this query does not filter by date. Rows whose beginn lies after ende
            // are dropped, so each remaining Zeitraum runs forward.
            string strSql = "SELECT IsNull(Stornoprozente, 0) As Stornoprozente, IsNull(Geldeingang, Mandanten) As Geldeingang, Verteilungsart, IsNull(Vorlaufzeit, 0) As Vorlaufzeit, LTRIM(RTRIM(IsNull(Eingang, ''))) As Eingang, LTRIM(RTRIM(IsNull(Ausgang, ''))) As Ausgang, ID, beginn, ende, Produkte, Mandanten, CASE WHEN FaktorDatum >= UpdateDatum THEN Faktor ELSE 'Faktor veraltet' END As Faktor FROM Provisionsformel WHERE Produkte IN (" + produktArray.Concatenate(",") + ") AND Mandanten IN (" + mandantenArray.Concatenate(",") + ") AND Provisionsart=@Provart AND NOT beginn IS NULL AND NOT ende IS NULL AND beginn <= ende";
            using (DataTable dt = connection.Fill(strSql, "@Provart", provisionsart))
            {
                foreach (DataRow row in dt.Rows)
                    result.Add(new Provisionsformel((decimal)row["Stornoprozente"], (decimal)row["Geldeingang"], row["Verteilungsart"].ToString(), (int)row["Vorlaufzeit"], row["Eingang"].ToString(), row["Ausgang"].ToString(), provisionsart, (decimal)row["Produkte"], (decimal)row["Mandanten"], (decimal)row["ID"], (DateTime)row["beginn"], (DateTime)row["ende"], row.fs("Faktor")));
            }

            return result;
        }

        internal static Provisionsformel WaehleAuftragsformel(IEnumerable<Provisionsformel> kandidaten, decimal produkt, decimal mandant, string provisionsart, DateTime datum)
        {
            // Only the date is checked here. The caller must already have limited the candidates
            // to the right product, Mandant and Provisionsart, because those arguments are used
            // only for the error text.
            Provisionsformel formel = kandidaten.FirstOrDefault(f => f.Zeitraum.Contains(datum));
            if (formel != null)
                return formel;

            object[] paras = { "@PID", produkt, "@Mandant", mandant, "@Provart", provisionsart, "@VDatum", datum };
            throw AbrechnungsException.Fachlich("Keine Provisionsformel gefunden zu " + paras.Concatenate("="));
        }

        public double CalcAusgang(decimal VID, Freigabe freigabe)
        {
            return Calc(VID, Ausgang, freigabe);
        }


        public double CalcEingang(decimal VID, Freigabe freigabe)
        {
            return Calc(VID, Eingang, freigabe);
        }

        /// <summary>
        /// Berechnet die Src-Summe
        /// </summary>
        /// <param name="VID"></param>
        /// <returns></returns>
        private double Calc(decimal VID, string Formel, Freigabe freigabe)
        {
            // A connection is opened only when there is a formula to evaluate.
            if (Formel.Length == 0)
                return 0;
            using (DbConnection Connection = ConnectionManager.GetConnection())
                return Calc(VID, Formel, freigabe, Connection);
        }

        internal double Calc(decimal VID, string Formel, Freigabe freigabe, DbConnection Connection)
        {
            if (Formel.Length == 0)
                return 0;
            // Constants for this contract and release are fetched from the database on every call.
            var allDict = Helper.ErmittleKonstanten(Connection, VID, freigabe);
            return CalcMitKonstanten(VID, Formel, allDict);
        }

        internal double CalcVorbereitet(decimal VID, string Formel, Freigabe freigabe, Dictionary<string, string> vertragskonstanten)
        {
            // Uses constants already loaded for the contract and adds only the release-specific
            // ones, so no database access is needed per release.
            return CalcMitKonstanten(VID, Formel, Helper.ErgaenzeFreigabeKonstanten(vertragskonstanten, freigabe));
        }

        private double CalcMitKonstanten(decimal VID, string Formel, Dictionary<string, string> alldict)
        {
            if (Formel.Length == 0)
                return 0;
            var f = new Formelparser(Formel.Replace("<=", "≤").Replace(">=",  "≥")); // simple hack to avoid == in formula interpreted as assignment
            if (alldict != null)
            {
                // The Keys and Values of one dictionary enumerate in the same order, so names and
                // values stay aligned as parallel lists.
                f.KonstantenNamen.AddRange(alldict.Keys);
                f.KonstantenWerte.AddRange(alldict.Values);
            }
            // Extra constants are appended after the contract constants.
            if (ZusaetzlicheKonstanten != null)
            {
                f.KonstantenNamen.AddRange(ZusaetzlicheKonstanten.Keys);
                f.KonstantenWerte.AddRange(ZusaetzlicheKonstanten.Values);
            }
            double result;
            try
            {
                // Parsing and evaluation both sit inside the try, so syntax and runtime errors are
                // wrapped the same way. Exception types not recognised as formula errors propagate
                // unchanged.
                var x = f.BaueBaum();
                result = f.Berechne(x, 0F);
            }
            catch (Exception ex) when (IstBekannterFormelfehler(ex))
            {
                throw Formelfehler(VID, Formel, ex);
            }
            // A result can be NaN or infinite without any exception being thrown; this check
            // reports it as a formula error as well.
            if (double.IsNaN(result) || double.IsInfinity(result))
                throw Formelfehler(VID, Formel, new ArithmeticException("Die Formel liefert keinen endlichen Zahlenwert (z. B. Division durch null oder ungültiges Funktionsargument)."));
            return result;
        }

        internal static bool IstBekannterFormelfehler(Exception ex)
        {
            // && binds tighter than ||, so the message tests apply only to BJException.
            // FormatException and OverflowException always count, and ArgumentOutOfRangeException
            // counts only when its parameter is named digits.
            return ex is BJException && (ex.Message.StartsWith("Fehler Nummer ", StringComparison.Ordinal) || ex.Message == "Platzhalter sind hier nicht erlaubt!") || ex is FormatException || ex is OverflowException || ex is ArgumentOutOfRangeException argumentOutOfRangeException && argumentOutOfRangeException.ParamName == "digits";
        }

        private AbrechnungsException Formelfehler(decimal VID, string Formel, Exception ex)
        {
            // The message carries the contract ID, this formula's ID, the formula text and the
            // original message; the original exception is kept as the inner exception.
            return AbrechnungsException.Fachlich(string.Format("Fehlerhafte Provisionsformel für Vertrag-ID {0}, Formel-ID {1}: '{2}'. {3}", VID, ID, Formel, ex.Message), ex);
        }
        public decimal ID;
        public Zeitraum Zeitraum;
        public decimal Stornoprozent;
        public decimal Geldeingangsmandant;
        public string Verteilungsart;
        public int Vorlaufzeit;
        public string Eingang;
        public string Ausgang;
        public string ProvisionsArt;
        /// <summary>
        /// Null unless a caller sets it; once set, its entries are offered to the parser in every
        /// evaluation by this instance.
        /// </summary>
        public Dictionary<string, string> ZusaetzlicheKonstanten = null;
        public decimal Produkt { get; set; }
        public decimal Mandant { get; set; }
        public string Faktor { get; set; }

        public Provisionsformel(decimal Stornoprozent, decimal Geldeingangsmandant, string Verteilungsart, int Vorlaufzeit, string Eingang, string Ausgang, string ProvisionsArt, decimal Produkt, decimal Mandant, decimal ID, DateTime beginn, DateTime ende, string faktor)
        {
            this.Stornoprozent = Stornoprozent;
            this.Geldeingangsmandant = Geldeingangsmandant;
            this.Verteilungsart = Verteilungsart;
            this.Vorlaufzeit = Vorlaufzeit;
            this.Eingang = Eingang;
            this.Ausgang = Ausgang;
            this.ProvisionsArt = ProvisionsArt;
            this.Produkt = Produkt;
            this.Mandant = Mandant;
            this.ID = ID;
            this.Zeitraum = new Zeitraum(beginn, ende, true);
            // Blank expressions are stored as "0", so a formula without Eingang or Ausgang
            // evaluates to zero through the parser rather than failing.
            if (Eingang == null || Eingang.Trim() == string.Empty)
                this.Eingang = "0";
            if (Ausgang == null || Ausgang.Trim() == string.Empty)
                this.Ausgang = "0";
            this.Faktor = faktor;
        }

        /// <summary>
        /// All three Verteilungsart checks compare ignoring case, so "Master" counts as IsMaster.
        /// </summary>
        public bool IsNurAV => StringEx.Equali(Verteilungsart, "NUR AV", StringComparison.InvariantCultureIgnoreCase);
        public bool IsMaster => StringEx.Equali(Verteilungsart, "MASTER", StringComparison.InvariantCultureIgnoreCase);
        public bool IsNormal => StringEx.Equali(Verteilungsart, "NORMAL", StringComparison.InvariantCultureIgnoreCase);

        public double NormAusgabeFaktor()
        {
            // The constructor stores blanks as "0", so this check can only fail if Eingang or
            // Ausgang was later set to null or empty through the public fields.
            if (string.IsNullOrEmpty(Eingang) || string.IsNullOrEmpty(Ausgang)) throw new InvalidOperationException("NormAusgabefaktor kann nur berechnet werden, wenn " + nameof(Eingang) + " und " + nameof(Ausgang) + " gesetzt sind.");

            // Any exception, including one from opening the connection or from parsing, becomes
            // NaN instead of being thrown.
            try
            {
                return NormAusgabeFaktorRechnen();
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        private double NormAusgabeFaktorRechnen()
        {
            using (DbConnection Connection = ConnectionManager.GetConnection())
            {
                List<string> AlleKonstantenNamen = Helper.GetAllNames(Connection);
                var parserEin = new Formelparser(Eingang.Replace("<=", "≤").Replace(">=", "≥")); // simple hack to avoid == in formula interpreted as assignment
                parserEin.KonstantenNamen.AddRange(AlleKonstantenNamen);
                // Every known constant name is set to 1, so the result is a pure ratio of
                // coefficients. For example, Eingang 0.05*X and Ausgang 0.03*X give 0.03 / 0.05 =
                // 0.6.
                parserEin.KonstantenWerte.AddRange(AlleKonstantenNamen.Select(d => "1"));
                var knoten = parserEin.BaueBaum();
                double ausKnoten = parserEin.Berechne(knoten, 0F);
                var parserAus = new Formelparser(Ausgang.Replace("<=", "≤").Replace(">=", "≥")); // simple hack to avoid == in formula interpreted as assignment
                parserAus.KonstantenNamen.AddRange(AlleKonstantenNamen);
                parserAus.KonstantenWerte.AddRange(AlleKonstantenNamen.Select(d => "1"));
                var knotenAus = parserAus.BaueBaum();
                double ausConstKnoten = parserAus.Berechne(knotenAus, 0F);
                // An Eingang that evaluates to 0 yields infinity or NaN here, and that value is
                // returned as is, because double division does not throw.
                return ausConstKnoten / ausKnoten;
            }
        }
    }
}
