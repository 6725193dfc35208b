/*
 * Represents one row of the Provisionseingang table, a commission release, and keeps its amounts,
 * billing state and cancellation data in public fields. Rows come in through the three loaders,
 * which all read the columns of PRJ and pass them through LoadFromRow into SetValues, where the
 * cancellation rule is checked. Speichern writes a row back by deleting and reinserting it under
 * one ID, and SetzeAbgerechnet marks many rows as billed in one statement. ReCalc turns a
 * formula's income and payout results into the split amounts. The formula is chosen by
 * Vergleichsdatum, which loading sets to the billing date or the current time, so callers needing
 * another date call SetzeVergleichsdatum before ReCalc.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NORDEREN.Collections;
using NORDEREN.DB;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business
{
    public class Freigabe
    {
        /// <summary>
        /// First team's share of the payout; ReCalc sets it to (100 - Vermittlerprozente) percent
        /// of the payout value, rounded to cents.
        /// </summary>
        public decimal Team1Betrag;
        public decimal Team2Betrag;
        /// <summary>
        /// Remainder of IstBetrag after both team shares, so it also absorbs the rounding of the
        /// two shares.
        /// </summary>
        public decimal Override;
        /// <summary>
        /// SetValues turns a null due date into DateTime.MinValue; rows read through PRJ never give
        /// null here because the query substitutes the database's current time.
        /// </summary>
        public DateTime Faelligkeit;
        public string Provisionsart;
        public decimal Abrechnungsmandant;
        /// <summary>
        /// Date that picks the valid formula in ReCalc, ReCalcEinheiten and the AusgabeFaktorF
        /// overloads.
        /// </summary>
        public DateTime Vergleichsdatum;
        public decimal Einheiten;
        public decimal VertragsID;
        public decimal SollBetrag;
        public decimal IstBetrag;
        /// <summary>
        /// Billing number that the first Laden overload filters on.
        /// </summary>
        public decimal Abrechnungsnummer;
        public DateTime Freigabedatum;
        public string Username;
        /// <summary>
        /// Read from the row, but Speichern does not write it.
        /// </summary>
        public DateTime? Updatedatum;

        /// <summary>
        /// Shared column list for every loader, each appending its own FROM and WHERE; the NULL
        /// replacements keep Faelligkeit and Wiederinkraft non-null.
        /// </summary>
        private const string PRJ = "SELECT ID, Art, Sollbetrag, IstBetrag, Team1, Team2, Override, IsNull(Faelligkeit, GETDATE()) As Faelligkeit, vertraege, Mandanten, Abrechdatum, StornierteID, Stornoprozente, Einheiten, Abrechnungsnummer, FreigabeDatum, Auftrag, Username, Updatedatum, IsNull(Wiederinkraft, '0') As Wiederinkraft ";

        /// <summary>
        /// True until Speichern assigns a new ID.
        /// </summary>
        public bool IsSynthetisch => !ID.HasValue;

        /// <summary>
        /// Calls Equals on Provisionsart, so Art must not be null; the same holds for IsEAP.
        /// </summary>
        public bool IsSP => Provisionsart.Equals("SP", StringComparison.InvariantCultureIgnoreCase);

        public bool IsEAP => Provisionsart.Equals("EAP", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Every Art starting with "S" (in any case, as IsSP and the status rules compare) counts as a
        /// cancellation except "SP", which is handled as an ordinary release.
        /// </summary>
        public bool IsStornoArt => !string.IsNullOrEmpty(Provisionsart) && Provisionsart.StartsWith("S", StringComparison.OrdinalIgnoreCase) && !IsSP;

        /// <summary>
        /// Null when the column is empty, otherwise converted to int by NotNull.
        /// </summary>
        public int? Auftrag { get; set; }

        /// <summary>
        /// Provisionsart, StornoID and Stornoprozente are assigned before the check because
        /// IsStornoArt reads the field; Username and Updatedatum come after it and stay unset when
        /// it throws.
        /// </summary>
        private void SetValues(decimal ID, string Art, decimal Team1, decimal Team2, decimal Override, DateTime? Faelligkeit, decimal MandantenID, DateTime? Abrechnungsdatum, decimal? StornoID, decimal? Stornoprozente, decimal Einheiten, decimal VertragsID, decimal Abrechnungsnummer, DateTime Freigabedatum, decimal SollBetrag, decimal IstBetrag, int? Auftrag, string Username, DateTime? Updatedatum)
        {
            this.ID = ID;
            Provisionsart = Art;
            Team1Betrag = Team1;
            Team2Betrag = Team2;
            this.Override = Override;
            this.Faelligkeit = Faelligkeit ?? DateTime.MinValue;
            Abrechnungsmandant = MandantenID;
            this.Abrechnungsdatum = Abrechnungsdatum;
            // Rows not yet billed compare against the time of loading until SetzeVergleichsdatum
            // is called.
            Vergleichsdatum = Abrechnungsdatum ?? DateTime.Now;
            this.StornoID = StornoID;
            this.Stornoprozente = Stornoprozente;
            this.Einheiten = Einheiten;
            this.VertragsID = VertragsID;
            this.Abrechnungsnummer = Abrechnungsnummer;
            this.Freigabedatum = Freigabedatum;
            this.SollBetrag = SollBetrag;
            this.IstBetrag = IstBetrag;
            this.Auftrag = Auftrag;
            // A cancellation Art throws unless both values are present; any other Art throws only
            // when both are present. Example: Art "S" with StornoID 5 and no Stornoprozente gives
            // false ^ true and throws, while "SP" with both empty gives true ^ true and passes.
            if (!IsStornoArt ^ (!StornoID.HasValue || !Stornoprozente.HasValue))
                throw new ArgumentException("Für Stornos müssen StornoID und Stornoprozente gesetzt sein, sonst müssen beide leer sein");
            this.Username = Username;
            this.Updatedatum = Updatedatum;
        }

        /// <summary>
        /// Null marks an unsaved release; Speichern fills it.
        /// </summary>
        public decimal? ID;
        public decimal? StornoID = null;
        public decimal? Stornoprozente = null;
        /// <summary>
        /// Null means not yet billed; the first Laden overload returns only such rows and
        /// SetzeAbgerechnet fills it.
        /// </summary>
        public DateTime? Abrechnungsdatum = null;

        public Freigabe()
        {
        }

        internal Freigabe(DataRow row)
        {
            LoadFromRow(row);
        }

        private void LoadFromRow(DataRow row)
        {
            // Each GetConv call yields a reader for one target type; the .Value calls on ID and
            // Freigabedatum throw InvalidOperationException if the reader yields null for them.
            var MayZero = row.GetConv<decimal?>();
            var GetZero = row.GetConv<decimal>();
            var GetDateTime = row.GetConv<DateTime?>();

            this.SetValues(
                MayZero("ID").Value,
                row["Art"].ToString(),
                GetZero("Team1"),
                GetZero("Team2"),
                GetZero("Override"),
                GetDateTime("Faelligkeit"),
                GetZero("Mandanten"),
                GetDateTime("Abrechdatum"),
                MayZero("StornierteID"),
                MayZero("Stornoprozente"),
                GetZero("Einheiten"),
                GetZero("vertraege"),
                GetZero("Abrechnungsnummer"),
                GetDateTime("Freigabedatum").Value,
                GetZero("SollBetrag"),
                GetZero("IstBetrag"),
                NotNull(row["Auftrag"]),
                Convert.ToString(row["Username"]),
                GetDateTime("Updatedatum"));
            // PRJ turns NULL into '0', so only a stored '1' marks the row as reinstated.
            IsWiederInKraft = (row["Wiederinkraft"].ToString() == "1");
        }

        /// <summary>
        /// Returns the unbilled releases of one billing number and client, or an empty array; the
        /// query has no ORDER BY, so the order is not fixed.
        /// </summary>
        public static Freigabe[] Laden(DbConnection Connection, decimal MandantenID, uint ANr)
        {
            var sql = PRJ + "FROM Provisionseingang WHERE Abrechnungsnummer = @PNummer AND Abrechdatum IS NULL AND Mandanten=@Mandant";
            var tb = Connection.Fill(sql, "@PNummer", (decimal)ANr, "@Mandant", MandantenID);
            var result = new Freigabe[tb.Rows.Count];
            for (var i = 0; i < result.Length; i++)
                result[i] = new Freigabe(tb.Rows[i]);
            return result;
        }

        /// <summary>
        /// Passes the IDs through a session temporary table instead of parameters, so Inject and
        /// Fill must run on the same open connection; IDs without a row are simply absent from the
        /// result.
        /// </summary>
        public static Freigabe[] Laden(DbConnection Connection, params decimal[] FreigabeIDs)
        {
            var result = new List<Freigabe>();
            var tb = new DataTable();
            tb.CreateFromList(FreigabeIDs.Select(f => new { FreigabeID = f }).ToList());
            // Removes a table left by an earlier call on the same session so that Inject does not
            // collide with it.
            Connection.ExecuteNonQuery("DROP TABLE IF EXISTS #tmpFreigabeIDs");
            Connection.Inject(tb, "#tmpFreigabeIDs");
            var prjf = PRJ + "FROM Provisionseingang WHERE ID IN (SELECT FreigabeID FROM #tmpFreigabeIDs)";
            tb = Connection.Fill(prjf);
            foreach (DataRow row in tb.Rows)
                result.Add(new Freigabe(row));
            return result.ToArray();
        }

        /// <summary>
        /// Maps null and DBNull to null and anything else through Convert.ToInt32, which throws for
        /// values outside the int range.
        /// </summary>
        private int? NotNull(object o)
        {
            if (o == null || DBNull.Value.Equals(o))
                return null;
            else
                return Convert.ToInt32(o);
        }

        public Freigabe(DbConnection Connection, decimal ID) => LadeFreigabe(Connection, ID);

        /// <summary>
        /// Opens and disposes its own connection; the other constructor loads inside a connection
        /// the caller already holds.
        /// </summary>
        public Freigabe(decimal ID)
        {
            using (var connection = ConnectionManager.GetConnection())
            {
                LadeFreigabe(connection, ID);
            }
        }

        /// <summary>
        /// Throws ArgumentException when no row has this ID; if several match, only the first is
        /// read.
        /// </summary>
        private void LadeFreigabe(DbConnection Connection, decimal ID)
        {
            var sql = PRJ + "FROM Provisionseingang WHERE ID=@ID";
            var tb = Connection.Fill(sql, "@ID", ID);
            if (tb.Rows.Count > 0)
                LoadFromRow(tb.Rows[0]);
            else
                throw new ArgumentException("Keine Freigabe mit der angegebenen ID gefunden", nameof(ID));
        }

        public override string ToString()
        {
            // Amounts print with two decimals and group separators, dates as day.month.year; a
            // null Abrechnungsdatum prints as empty.
            return string.Format("ID: {0}, Team1Betrag: {1:#,##0.00}, Team2Betrag: {2:#,##0.00}, Override: {3:#,##0.00}, Faelligkeit: {4:dd.MM.yyyy}, Art: {5}, Abrechnungsmandant: {6}, Abrechnungsdatum: {7:dd.MM.yyyy}, Vergleichsdatum: {8:dd.MM.yyyy}, Einheiten: {9}",
                ID, Team1Betrag, Team2Betrag, Override, Faelligkeit, Provisionsart, Abrechnungsmandant, Abrechnungsdatum, Vergleichsdatum, Einheiten);
        }

        /// <summary>
        /// Replaces the row as a whole: an existing ID is deleted and reinserted, a missing one is
        /// drawn from GetNewID inside the same serializable transaction. The UserName argument, not
        /// the field, is written; Updatedatum and Wiederinkraft are not among the inserted columns.
        /// </summary>
        public void Speichern(DbConnection Connection, string UserName)
        {
            var ret = Connection.Guard(t =>
            {
                var sql = "DELETE FROM Provisionseingang WHERE ID = @ID";
                if (ID.HasValue)
                    Connection.ExecuteNonQuery(sql, t, "@ID", ID);
                else
                    ID = AgentaHelper.GetNewID("Provisionseingang", Connection, t);
                sql = "INSERT INTO Provisionseingang ( ID, Vertraege, Art, StornierteID, Sollbetrag, Istbetrag, Team1, Team2, Override, Faelligkeit, Freigabedatum, Abrechdatum, Stornoprozente, Username, Abrechnungsnummer, Mandanten, Einheiten, Auftrag) " +
                    "VALUES (@ID, @Vertraege, @Art, @StornierteID, @Sollbetrag, @Istbetrag, @Team1, @Team2, @Override, @Faelligkeit, @Freigabedatum, @Abrechdatum, @Stornoprozente, @Username, @AbrNr, @Mandanten, @Einheiten, @Auftrag)";
                Connection.ExecuteNonQueryEx(sql, t,
                    "@ID", ID,
                    "@Vertraege", VertragsID,
                    "@Art", Provisionsart,
                    "@StornierteID", StornoID,
                    "@Sollbetrag", SollBetrag,
                    "@Istbetrag", IstBetrag,
                    "@Team1", Team1Betrag,
                    "@Team2", Team2Betrag,
                    "@Override", Override,
                    "@Faelligkeit", Faelligkeit,
                    "@Freigabedatum", Freigabedatum,
                    "@Abrechdatum", Abrechnungsdatum,
                    "@Stornoprozente", Stornoprozente,
                    "@Username", UserName,
                    "@AbrNr", Abrechnungsnummer,
                    "@Mandanten", Abrechnungsmandant,
                    "@Einheiten", Einheiten,
                    "@Auftrag", Auftrag);
            }, IsolationLevel.Serializable);
            // A non-null result from Guard becomes the inner exception; the Username field changes
            // only after a successful save.
            if (ret != null)
                throw new AbrechnungsException("Freigabe konnte nicht gespeichert werden", ID.ToString(), ret);
            Username = UserName;
        }


        /// <summary>
        /// Shares one connection, but each release runs its own Speichern transaction with its own
        /// Username; the first failure throws and the remaining releases are not saved.
        /// </summary>
        public static void Save(Freigabe[] freigaben)
        {
            using (var connection = ConnectionManager.GetConnection())
            {
                foreach (var f in freigaben)
                    f.Speichern(connection, f.Username);
            }
        }

        /// <summary>
        /// Marks every given ID in one UPDATE inside the caller's transaction; the IDs are joined
        /// into the IN list as text and only the date is a parameter. A null date clears the mark,
        /// which makes the rows visible again to the first Laden overload.
        /// </summary>
        internal static async Task SetzeAbgerechnet(DbConnection Connection, DbTransaction Transaction, DateTime? Abrechdatum, ConcurrentBag<decimal> FreigabeIDs)
        {
            Debug.WriteLine("SetzeAbgerechnet Start");
            var strSql = "UPDATE Provisionseingang SET Abrechdatum = @VDatum WHERE ID IN ({0})";
            strSql = string.Format(strSql, FreigabeIDs.Concatenate(","));
            await Task.Run(() => Connection.ExecuteNonQuery(strSql, Transaction, "@VDatum", Abrechdatum));
            Debug.WriteLine("SetzeAbgerechnet Ende");
        }

        internal bool IsWiederInKraft { get; private set; }

        /// <summary>
        /// Loads the contract and the formula for Abrechnungsmandant, product, Art and
        /// Vergleichsdatum when they are not passed, and throws a business AbrechnungsException
        /// when no formula matches.
        /// </summary>
        public void ReCalc(Vertrag v = null, Provisionsformel f = null)
        {
            if (v == null)
                v = Vertrag.LadeVertraege(VertragsID).FirstOrDefault();
            if (v == null)
                throw new KeyNotFoundException($"VertragsID {VertragsID} konnte nicht gealden werden");
            if (f == null)
                f = v.dm.Formeln[Abrechnungsmandant, v.Produkt, Provisionsart, Vergleichsdatum];
            if (f == null)
                throw AbrechnungsException.Fachlich($"Keine Provisionsformel gefunden zu Mandant {Abrechnungsmandant}, Produkt {v.Produkt}, Provisionsart {Provisionsart} und Vergleichsdatum {Vergleichsdatum:dd.MM.yyyy}");
            var f_E = (decimal)f.CalcEingang(v.ID, this);
            var f_A = (decimal)f.CalcAusgang(v.ID, this);
            ReCalc(v, f_E, f_A);
        }

        /// <summary>
        /// Soll and Ist both take the income value. Example: f_E 100, f_A 80, Vermittlerprozente 30
        /// give Team1 56.00, Team2 24.00 and Override 20.00; with f_A 10.01 at 50 percent each
        /// share rounds 5.005 up to 5.01, so f_E 10.01 leaves Override at -0.01.
        /// </summary>
        internal void ReCalc(Vertrag v, decimal f_E, decimal f_A)
        {
            SollBetrag = IstBetrag = f_E;
            Team1Betrag = Decimal.Round(((100 - v.Vermittlerprozente) * f_A / 100), 2, MidpointRounding.AwayFromZero);
            Team2Betrag = Decimal.Round((v.Vermittlerprozente * f_A / 100), 2, MidpointRounding.AwayFromZero);
            Override = IstBetrag - Team1Betrag - Team2Betrag;
        }

        /// <summary>
        /// Accepts only a formula whose ProvisionsArt is exactly "EIN" (case-sensitive), otherwise
        /// resolves one through mk; returns false with Einheiten unchanged when no contract or
        /// formula is found.
        /// </summary>
        public bool ReCalcEinheiten(Vertrag v = null, Provisionsformel f = null)
        {
            if (f != null && f.ProvisionsArt != "EIN")
                throw new ArgumentException("Nur Einheitenformeln erlaubt!");
            mk(ref f, ref v);
            if (f == null)
                return false;
            Einheiten = (decimal)f.CalcEingang(v.ID, this);
            return true;
        }

        /// <summary>
        /// Share of IstBetrag paid to both teams, e.g. 56 + 24 of 100 gives 0.8. IstBetrag 0
        /// returns 1, which the AusgabeFaktorF overloads treat, like a real ratio of 1, as having
        /// no factor of its own and replace by the formula's NormAusgabeFaktor.
        /// </summary>
        public double AusgabeFaktor
        {
            get
            {
                if (IstBetrag == 0m)
                    return 1;
                else
                    return (double)((Team1Betrag + Team2Betrag) / IstBetrag);
            }
        }

        /// <summary>
        /// Uses the given formula without any lookup.
        /// </summary>
        public double AusgabeFaktorF(Provisionsformel f)
        {
            double result = AusgabeFaktor;
            if (result == 1)
                result = f.NormAusgabeFaktor();
            return result;
        }

        /// <summary>
        /// Looks the formula up with the contract's Mandant, not with Abrechnungsmandant as ReCalc
        /// does.
        /// </summary>
        public double AusgabeFaktorF(Vertrag v)
        {
            var result = AusgabeFaktor;
            if (result != 1)
                return result;
            var f = v.dm.Formeln[v.Mandant, v.Produkt, Provisionsart, Vergleichsdatum];
            return f.NormAusgabeFaktor();
        }

        /// <summary>
        /// Loads the contract itself and throws AbrechnungsException when no formula matches.
        /// </summary>
        public double AusgabeFaktorF()
        {
            var result = AusgabeFaktor;
            if (result != 1)
                return result;
            var v = Vertrag.LadeVertraege(VertragsID).FirstOrDefault();
            var f = v.dm.Formeln[v.Mandant, v.Produkt, Provisionsart, Vergleichsdatum];
            if (f == null)
                throw new AbrechnungsException("Ausgabefaktor konnte nicht bestimmt werden!");
            return f.NormAusgabeFaktor();
        }

        #region Cache Formeln

        public static List<decimal> FormelIDs = new List<decimal>();

        /// <summary>
        /// Leaves a given formula untouched; otherwise loads the contract if needed and looks up
        /// the "EIN" formula for its product, Abrechnungsmandant and Vergleichsdatum. Both are ref
        /// parameters, so the caller receives what was loaded.
        /// </summary>
        private void mk(ref Provisionsformel f, ref Vertrag v)
        {
            if (f != null)
                return;
            if (v == null)
                v = Vertrag.LadeVertraege(VertragsID).FirstOrDefault();
            if (v != null)
                f = Provisionsformel.Laden(v.Produkt, Abrechnungsmandant, "EIN", Vergleichsdatum);
        }

        #endregion

        /// <summary>
        /// Passes no execution time, so the listed types fall back from the billing date straight
        /// to the current time.
        /// </summary>
        public void SetzeVergleichsdatum(DateTime Antragsdatum) => SetzeVergleichsdatum(Antragsdatum, null);

        /// <summary>
        /// For these types (in any case) the comparison date follows the billing date, then the
        /// execution time, then now; all other types compare against the application date.
        /// </summary>
        internal void SetzeVergleichsdatum(DateTime Antragsdatum, DateTime? Ausfuehrungszeitpunkt)
        {
            // A null Art yields null through ?. and takes the default branch.
            switch (Provisionsart?.ToUpper())
            {
                case "BP":
                case "SP":
                case "DYA":
                case "DYK":
                case "LFP":
                    Vergleichsdatum = Abrechnungsdatum ?? Ausfuehrungszeitpunkt ?? DateTime.Now;
                    break;

                default:
                    Vergleichsdatum = Antragsdatum;
                    break;
            }
        }
    }
}
