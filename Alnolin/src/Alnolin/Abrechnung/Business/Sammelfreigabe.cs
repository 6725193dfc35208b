using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using NORDEREN.DB;
using Alnolin.Abrechnung.Business;
using Helper = Alnolin.DBSpecial.Helper.AgentaHelper;

namespace Alnolin.Abrechnung.Business
{
    /// <summary>
    /// Stellt das Freigeben von Sammel-Provisionsabrechnungen zur Verfügung
    /// </summary>
    /// <remarks>
    /// Eine Sammelfreigabe besteht darin, dass aus einer Auswahl von Verträgen eine Provision
    /// berechnet wird, und daraus ein Provisionseingang wird zur Abrechnung.
    /// Es gibt verschiedene Arten an Freigaben:
    /// - SP-Freigabe (Art 1): Provision, die sich aus dem Beitrag berechnet.
    /// - Lfp-Freigabe (Art 2)
    /// - Kfz-Freigabe (Art 3)
    /// </remarks>
    public abstract class Sammelfreigabe:BusyObject
    {
        #region Konstruktoren
        /// <summary>
        /// Standard-Konstruktor, wird von dieser Klasse für die drei Unterklassen verwendet
        /// </summary>
        /// <param name="ID">Die ID der Sammelfreigabe (nicht der Ausführungs-Auftrag)</param>
        /// <param name="AusfuehrungsMandant">Der Mandant, für den die Freigaben gelten sollen</param>
        /// <param name="Titel">Der anzuzeigende Titel der Sammelfreigabe</param>
        /// <param name="Abfrage">Die Abfrage, deren Ergebnis die zu verarbeitenden Verträge exakt enthält</param>
        /// <param name="Art">Die Art der Sammelfreigabe (1 - SP, 2 - Lfp, 3 - Kfz)</param>
        /// <param name="Provisionsart">Die Provisionsart, die für die Abrechnung verwendet werden soll</param>
        protected Sammelfreigabe(int ID, decimal AusfuehrungsMandant, string Titel, string Abfrage, byte Art, string Provisionsart)
        {
            this.ID = ID;
            this.AusfuehrungsMandant = AusfuehrungsMandant;
            this.Titel = Titel;
            this.Abfrage = Abfrage;
            this.Art = Art;
            this.Provisionsart = Provisionsart;
        }
        #endregion

        #region Variablen
        /// <summary>
        /// Meldet den Wechsel der Phasen eines Sammelfreigabeauftrags
        /// </summary>
        internal Action<Auftragsphase> Phasenwechsel;

        /// <summary>
        /// Die ID des Mandanten, für den die Sammelfreigabe ausgeführt wird
        /// </summary>
        private decimal AusfuehrungsMandant;

        /// <summary>
        /// Die ID der Sammelfreigabe
        /// </summary>
        protected int ID;

        /// <summary>
        /// Der Titel der Sammelfreigabe
        /// </summary>
        protected string Titel;

        /// <summary>
        /// Die SQL-Abfrage, die als Ergebnis die Vertrags-IDs der gewünschten Verträge enthält
        /// </summary>
        protected string Abfrage;

        /// <summary>
        /// Die IDs der Verträge in diesem Ergebnis
        /// </summary>
        public List<decimal> VertragsIDs { get; private set; } = new List<decimal>();

        /// <summary>
        /// Die Art (SP, Lfp, Kfz) der Sammelfreigabe
        /// </summary>
        protected byte Art;

        /// <summary>
        /// Welche Provisionsart bei der Abrechnung verwendet werden soll
        /// </summary>
        protected string Provisionsart;

        /// <summary>
        /// Ausgewählte Kunden, deren Status von Service unter bestimmten Voraussetzungen dennoch erlauben können.
        /// </summary>
        protected KundenIgnorierKlasse kik;

        /// <summary>
        /// Liste der generierten Freigaben
        /// </summary>
        public List<Freigabe> Freigaben = new List<Freigabe>();

        /// <summary>
        /// Gibt an, ob die Sammelfreigabe die Ergebnisdaten persistieren soll. (Default: true)
        /// </summary>
        private protected bool Persistieren { get; private set; } = true;

        /// <summary>
        /// Class for handling messages from process
        /// </summary>
        public List<ProtokollEintrag> Meldungen;

        /// <summary>
        /// Kompatibilität zur alten Oberfläche
        /// </summary>
        public double Summe;

        /// <summary>
        /// Mandant, dessen Steuerung (Störgründe) bei der Ausführung der Sammelfreigabe verwendet wird.
        /// Gesetzt in der Create-Factory-Funktion
        /// </summary>
        protected Alnolin.DBSpecial.Helper.Mandant Ausfuehrungsmandant;

        /// <summary>
        /// Cache für aktuell verwendete Provisionsformeln (für Vor- und Nachbereitung)
        /// </summary>
        protected List<Provisionsformel> FormelCache = new List<Provisionsformel>();

        /// <summary>
        /// Optionaler Freigabeauftrag via Freigabe.Auftrag.
        /// </summary>
        public int? Auftrag = null;
        #endregion

        /// <summary>
        /// Zum freizugebenden Zeitpunkt die neue Freigabe erzeugen
        /// </summary>
        /// <param name="vertrag">Der freizugebende VertragsFacade</param>
        /// <param name="mandant">Die ID des freizugebenden Mandanten</param>
        /// <param name="provisionsart">Die Art der Provision</param>
        /// <returns>Das Freigabe-Objekt</returns>
        internal Freigabe NeueFreigabe(Vertrag vertrag, decimal mandant, string provisionsart)
            => new Freigabe
            {
                VertragsID = vertrag.ID
                , Provisionsart = provisionsart
                , Abrechnungsmandant = mandant
                , Vergleichsdatum = Jetzt
                , Freigabedatum = Jetzt
                , Faelligkeit = Jetzt
                , Auftrag = Auftrag
            };

        /// <summary>
        /// Berechnet und baut eine neue Freigabe anhand einer vorher bereitgestellten Formel.
        /// </summary>
        /// <param name="vertrag">VertragsFacade</param>
        /// <param name="mandant">Mandant</param>
        /// <param name="provisionsart">Provisionsart</param>
        /// <param name="formel">Vorher ermittelte (gecachte) Provisionsformel</param>
        /// <param name="konstanten">Vorgeladene Formelkonstanten</param>
        /// <param name="abrechnungsnummer">Vorab vergebene Abrechnungsnummer</param>
        /// <returns>Berechnete Freigabe</returns>
        internal virtual Freigabe BerechneVorbereitet(
            Vertrag vertrag
            , decimal mandant
            , string provisionsart
            , Provisionsformel formel
            , Dictionary<string, string> konstanten
            , decimal abrechnungsnummer)
        {
            var f = NeueFreigabe(vertrag, mandant, provisionsart);

            decimal Eingang = (decimal)formel.CalcVorbereitet(vertrag.ID, formel.Eingang, f, konstanten);
            decimal Ausgang = (decimal)formel.CalcVorbereitet(vertrag.ID, formel.Ausgang, f, konstanten);

            f.ReCalc(vertrag, Eingang, Ausgang);
            f.Abrechnungsnummer = abrechnungsnummer;
            f.Einheiten = vertrag.Einheiten;

            return f;
        }

        /// <summary>
        /// Die Rechenprovisionsart in Abhängigkeit der Sammelfreigabe-Art, sonst je nach Konfiguration
        /// </summary>
        private string Rechenprovisionsart
        {
            // SP releases always calculate with the commission type "SP", whatever type is
            // configured.
            get { return this is SPSammelfreigabe ? "SP" : Provisionsart; }
        }

        /// <summary>
        /// Bereitet einen Sammelfreigabeauftrag vor
        /// </summary>
        /// <param name="connection">Eine offene Connection</param>
        /// <returns>Ergebnisset</returns>
        internal virtual Sammelfreigabe.Auftragsdaten BereiteAuftragVor(DbConnection connection)
        {
            var selection = GetFreigaben(connection, VertragsIDs, (c, ids, tabelle) => c.Inject<decimal>(ids, tabelle, "ID"), waermeKonstantencache: false);
            decimal[] ids;
            try
            {
                ids = selection.AsList<decimal>("VID", false).Distinct().ToArray();
                // An empty selection returns a job without checks, formulas or numbers.
                // IstSonderkunde then answers false for every customer, and no
                // KundenIgnorierKlasse is created.
                if (ids.Length == 0)
                {
                    return new Sammelfreigabe.Auftragsdaten
                    {
                        Auswahl = selection
                        , Vertraege = new List<Vertrag>()
                        , Probleme = new Dictionary<decimal, Vertrag.ProvInfos>()
                        , IstSonderkunde = _ => false
                    };
                }

                var datenguide = new DataManager(ids, false);
                var vertraege = Vertrag.LadeVertraege(datenguide);
                // Only contracts that occur exactly once go into the check. Ambiguous contracts
                // are filtered out later, per row, in VerarbeiteFreigaben.
                var eindeutigeVertraege = vertraege.GroupBy(v => v.ID).Where(g => g.Count() == 1).Select(g => g.Single()).ToList();

                var auftrag = new Sammelfreigabe.Auftragsdaten
                {
                    Auswahl = selection
                    , Vertraege = vertraege
                    , Probleme = new Dictionary<decimal, Vertrag.ProvInfos>()
                    , BlockierendeStoergruende = Ausfuehrungsmandant.Stoergruende
                    , IstSonderkunde = new KundenIgnorierKlasse(connection).IsIgnore
                };

                if (eindeutigeVertraege.Count > 0)
                {
                    auftrag.Pruefung = new Vertrag.ProvInfosAll(Provisionsart, ids);
                    auftrag.Pruefgrundlagen = auftrag.Pruefung.BereitePruefungVor(eindeutigeVertraege, connection);
                    auftrag.Probleme = auftrag.Pruefung.VertragsProbleme;
                }

                LadeRechendaten(connection, auftrag);
                return auftrag;
            }
            catch
            {
                // On failure the selection table is released here. On success the caller owns it
                // and disposes it through the using in ProcessInPhasenCore.
                selection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Lädt fachliche Rechendaten ohne GP-/Störgrund-/Stornoprüfung.
        /// </summary>
        internal void LadeRechendaten(DbConnection connection, Auftragsdaten daten)
        {
            // These are the distinct client IDs from the MaID column. Formulas and billing numbers
            // are loaded once for each of these clients.
            var rows = daten.Auswahl.AsList<decimal>("MaID", false).Distinct().ToArray();

            daten.Konstanten = Helper.LadeAuftragskonstanten(connection, daten.Auswahl.AsList<decimal>("VID", false));
            daten.Formeln = Provisionsformel.LadeAuftragsformeln(connection
                , daten.Vertraege.Select(v => v.Produkt)
                , rows
                , Rechenprovisionsart).ToLookup(f => (f.Produkt, f.Mandant));
            // One billing number is fetched for each client in the selection. All releases of one
            // client in this job share that number; they are not counted up per release.
            daten.Abrechnungsnummern = rows.ToDictionary(id => id, id => NaechsteAbrechnungsnummer(connection, id));
        }

        private protected const string NICHT_GEPRUEFT = "Vertrag konnte nicht geprüft werden";

        internal sealed class Auftragsdaten
        {
            internal DataTable Auswahl;
            internal List<Vertrag> Vertraege;
            internal IReadOnlyDictionary<decimal, Vertrag.ProvInfos> Probleme;
            internal uint BlockierendeStoergruende;
            internal Func<decimal, bool> IstSonderkunde;
            internal Vertrag.ProvInfosAll Pruefung;
            internal Vertrag.ProvInfosAll.Pruefdaten Pruefgrundlagen;
            internal Dictionary<decimal, Dictionary<string, string>> Konstanten;
            internal ILookup<(decimal Produkt, decimal Mandant), Provisionsformel> Formeln;
            internal Dictionary<decimal, decimal> Abrechnungsnummern;
        }

        internal enum Auftragsphase
        {
            Vorbereiten
            , Berechnen
            , Speichern
            , Beendet
        }

        private protected void ProcessInPhasen(DbConnection connection, string username)
        {
            Phasenwechsel?.Invoke(Auftragsphase.Vorbereiten);
            try
            {
                ProcessInPhasenCore(connection, username);
            }
            finally
            {
                // Beendet is reported even if preparation or calculation throws.
                Phasenwechsel?.Invoke(Auftragsphase.Beendet);
            }
        }

        private void ProcessInPhasenCore(DbConnection connection, string username)
        {
            Sammelfreigabe.Auftragsdaten daten = BereiteAuftragVor(connection);
            // The selection table is disposed after calculation and saving, whether they succeed
            // or fail.
            using (daten.Auswahl)
            {
                Phasenwechsel?.Invoke(Auftragsphase.Berechnen);
                ProcessVorbereiteteFreigaben(connection, username, daten);
            }
        }

        internal void ProcessVorbereiteteFreigaben(DbConnection connection, string username, Auftragsdaten daten)
        {
            daten.Pruefung?.CheckVorbereitet(daten.Pruefgrundlagen);
            // The index holds only contracts that occur once. VerarbeiteFreigaben skips the other
            // rows before the calculation delegate runs, so the lookup below finds its key.
            var index = daten.Vertraege.GroupBy(v => v.ID).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
            VerarbeiteVorbereitet(connection, username, daten, (row, vertraege) =>
            {
                Vertrag vertrag = index[(decimal)row["VID"]];
                decimal mandant = (decimal)row["MaID"];
                var vergleichsdatum = GetVergleichsdatum(vertrag);
                var formel = Provisionsformel.WaehleAuftragsformel(
                    daten.Formeln[(vertrag.Produkt, mandant)]
                    , vertrag.Produkt
                    , mandant
                    , Rechenprovisionsart
                    , vergleichsdatum);
                // Contracts without preloaded constants get null as konstanten.
                daten.Konstanten.TryGetValue(vertrag.ID, out var konstanten);
                // The billing number for this client was reserved in LadeRechendaten. A client
                // that is missing from there causes a KeyNotFoundException.
                return BerechneVorbereitet(vertrag, mandant, Rechenprovisionsart, formel, konstanten, daten.Abrechnungsnummern[mandant]);
            });
        }

        internal void VerarbeiteVorbereitet(DbConnection connection, string username, Auftragsdaten daten, Func<DataRow, List<Vertrag>, Freigabe> berechne)
        {
            var berechnete = new List<Freigabe>();
            VerarbeiteFreigaben(daten.Auswahl, daten.Probleme, daten.Vertraege, daten.BlockierendeStoergruende, daten.IstSonderkunde
                , (row, vertraege) =>
                {
                    Freigabe f = berechne(row, vertraege);
                    // In a dry run, a release with a team amount is given the user name without
                    // being saved, matching GibFrei.
                    if (!Persistieren && (f.Team1Betrag != decimal.Zero || f.Team2Betrag != decimal.Zero)) f.Username = username;
                    berechnete.Add(f);
                    Freigaben.Add(f);
                    return Convert.ToDouble(f.SollBetrag);
                });
            // Saving happens only after all rows have been calculated, in one call. A dry run
            // saves nothing, but the releases stay in Freigaben.
            if (Persistieren)
            {
                Phasenwechsel?.Invoke(Auftragsphase.Speichern);
                SpeichereFreigaben(connection, berechnete, username);
            }
        }

        internal virtual void SpeichereFreigaben(DbConnection connection, IReadOnlyList<Freigabe> freigaben, string username)
            => SammelfreigabeSpeicher.Speichern(connection, freigaben, username);

        #region DB-Ressourcen
        /// <summary>
        /// Methode liefert alle verfügbaren Sammelfreigaben zurück, die für den jeweiligen Anmeldemandanten verfügbar sind.
        /// </summary>
        /// <param name="AnmeldeMandant">ID des Anmeldemandanten</param>
        /// <param name="Connection">Die Verbindung zur Datenbasis an der der Mandant angemeldet ist</param>
        /// <returns>Dictionary mit Key = ID + Value = Titel der Sammelfreigabe</returns>
        public static Dictionary<int, string> getSammelfreigaben(decimal AnmeldeMandant, DbConnection Connection)
        {
            string SQL = "SELECT f.ID, f.Titel FROM Provisionssammelfreigaben f INNER JOIN Mandanten m ON m.ID=f.Mandanten WHERE (((SELECT Art FROM Mandanten WHERE ID=@Anmeldemandant) <> 'Extern') AND m.Art = 'Vertrieb') OR m.ID=@Anmeldemandant";
            return Connection.Fill(SQL, "@Anmeldemandant", AnmeldeMandant).AsDictionary<int, string>();
        }
        #endregion

        /// <summary>
        /// Generiert die Liste der Freigaben, die nach der Ausführung des Freigabelaufs in die Provisionseingänge eingetragen werden würden.
        /// </summary>
        public IEnumerable<Freigabe> VorgeseheneInserts
        {
            // Only releases with a nonzero team amount would be written. Releases whose amounts
            // are zero stay in Freigaben only for display.
            get { return Freigaben.Where(f => f.Team1Betrag != decimal.Zero || f.Team2Betrag != decimal.Zero); }
        }

        private protected DateTime? Probelaufzeitpunkt { get; private set; } = null;

        /// <summary>
        /// A dry run at a fixed time uses Probelaufzeitpunkt for all dates, so results can be
        /// reproduced.
        /// </summary>
        private protected DateTime Jetzt => Probelaufzeitpunkt ?? DateTime.Now;

        /// <summary>
        /// Liefert ein DT mit den Rohdaten aus den beiden bekannten Abfragen (ggf. gemacht für Unit Test-Mockup, daher static)
        /// </summary>
        /// <param name="Connection">Connection, mit der <paramref name="VIDs"/> in die TEmp-Tabelle geladen werden soll</param>
        /// <param name="VIDs">IDs der Verträge, die als Grundlage für die Query dienen sollenb</param>
        /// <returns>Result-DataTable</returns>
        public static DataTable GetFreigaben(DbConnection Connection, IEnumerable<decimal> VIDs) =>
            GetFreigaben(Connection, VIDs, (connection, ids, tabelle) => connection.Inject<decimal>(ids, tabelle, "ID"));

        internal static DataTable GetFreigaben(DbConnection Connection, IEnumerable<decimal> VIDs, Action<DbConnection, decimal[], string> inject)
        {
            return GetFreigaben(Connection, VIDs, inject, waermeKonstantencache: true);
        }

        internal static DataTable GetFreigaben(DbConnection Connection, IEnumerable<decimal> VIDs, Action<DbConnection, decimal[], string> inject, bool waermeKonstantencache)
        {
            var ids = VIDs.ToArray();
            // The GUID in the name keeps parallel runs on the same connection from sharing a
            // temporary table.
            string NameTempTable = "#SammelfreigabeVertragsIDs_" + Guid.NewGuid().ToString("N");
            Exception fachlicherFehler = null;
            DataTable result = null;
            try
            {
                inject(Connection, ids, NameTempTable);

                // The rows are sorted by Gesell, which sets the order of the log and of the
                // releases.
                result = Connection.Fill("SELECT * FROM FreigabeVertraege v WHERE VID IN (SELECT ID FROM " + NameTempTable + ") ORDER BY Gesell");
                if (waermeKonstantencache) Helper.ErmittleAlleKonstanten(Connection, ids);

                return result;
            }
            catch (Exception ex)
            {
                fachlicherFehler = ex;
                result?.Dispose();
                throw;
            }
            finally
            {
                try
                {
                    // The temporary table is always dropped. If the drop fails while a processing
                    // error is already in flight, both errors are raised together in an
                    // AggregateException, so neither is lost.
                    Connection.ExecuteNonQuery("DROP TABLE IF EXISTS " + NameTempTable);
                }
                catch (Exception ex) when (fachlicherFehler != null)
                {
                    // Without an earlier error, a failing drop propagates on its own, because the
                    // filter does not match.
                    throw new AggregateException("Sammelfreigabe und Temp-Bereinigung fehlgeschlagen.", fachlicherFehler, ex);
                }
            }
        }

        private void LadeVertragsIDs(DbConnection Connection)
        {
            try
            {
                // The stored query receives the executing client as @MandantenID and must return a
                // VertragsID column.
                using (DataTable dt = Connection.Fill(Abfrage, "@MandantenID", AusfuehrungsMandant))
                {
                    VertragsIDs = dt.AsList<decimal>("VertragsID", false);
                }
            }
            catch (DbException ex)
            {
                // Only database errors are wrapped. Other exceptions pass through unchanged.
                throw new InvalidOperationException("Freigaben konnten nicht geladen werden!", ex);
            }
        }

        protected void IterateFreigaben(DbConnection Connection, DataTable dt, Vertrag.ProvInfosAll stoergruende, Func<DataRow, List<Vertrag>, double> executeFreigabe)
        {
            KundenIgnorierKlasse ik = new KundenIgnorierKlasse(Connection);
            var VIDsInTable = dt.AsList<decimal>("VID", false).ToArray();
            var datenguide = new DataManager(VIDsInTable);
            var Vertraege = Vertrag.LadeVertraege(datenguide);

            VerarbeiteFreigaben(dt, stoergruende.VertragsProbleme, Vertraege, Ausfuehrungsmandant.Stoergruende, ik.IsIgnore, executeFreigabe);
        }

        /// <summary>
        /// IterateFreigaben führt diese mit der Datentabelle aus.
        /// </summary>
        /// <param name="Connection">Eine offene Connection</param>
        /// <param name="dt">Ein DataTable Handler für die Verträge der Freigaben</param>
        /// <param name="executeFreigabe">Das Action-Delegate, was eine konkrete Freigabe ausführt</param>
        private protected void IterateFreigaben(DbConnection Connection, DataTable dt,  Func<DataRow, List<Vertrag>, double> executeFreigabe)
        {
            KundenIgnorierKlasse ik = new KundenIgnorierKlasse(Connection);
            PruefeUndVerarbeiteFreigaben(
                dt,
                Ausfuehrungsmandant.Stoergruende,
                ik.IsIgnore,
                ids => Vertrag.LadeVertraege(ids),
                (ids, vertraege) =>
                {
                    var infos = new Vertrag.ProvInfosAll(Provisionsart, ids);
                    infos.Check(vertraege);
                    return infos.VertragsProbleme;
                },
                executeFreigabe);
        }

        internal void PruefeUndVerarbeiteFreigaben(
            DataTable dt,
            uint blockierendeStoergruende,
            Func<decimal, bool> istSonderkunde,
            Func<decimal[], List<Vertrag>> ladeVertraege,
            Func<decimal[], List<Vertrag>, IReadOnlyDictionary<decimal, Vertrag.ProvInfos>> pruefe,
            Func<DataRow, List<Vertrag>, double> executeFreigabe)
        {
            // Duplicate rows for the same contract ID count once for loading. Processing still
            // happens per row.
            var VIDsInTable = dt.AsList<decimal>("VID", false).Distinct().ToArray();
            if (VIDsInTable.Length == 0) return;

            var Vertraege = ladeVertraege(VIDsInTable);
            var eindeutigeVertraege = Vertraege.GroupBy(v => v.ID).Where(g => g.Count() == 1).Select(g => g.Single()).ToList();
            // With no unique contracts, the check is skipped and an empty result is used. All rows
            // are then rejected as not found or ambiguous.
            IReadOnlyDictionary<decimal, Vertrag.ProvInfos> Probleme = eindeutigeVertraege.Count == 0 ? new Dictionary<decimal, Vertrag.ProvInfos>() : pruefe(VIDsInTable, eindeutigeVertraege);
            VerarbeiteFreigaben(dt, Probleme, Vertraege, blockierendeStoergruende, istSonderkunde, executeFreigabe);
        }

        internal void VerarbeiteFreigaben(DataTable dt, IReadOnlyDictionary<decimal, Vertrag.ProvInfos> stoergruende, List<Vertrag> Vertraege, uint blockierendeStoergruende, Func<decimal, bool> istSonderkunde, Func<DataRow, List<Vertrag>, double> executeFreigabe)
        {
            int laufNr = 1;

            var calculateableAndOk = Vertraege.GroupBy(v => v.ID).ToDictionary(g => g.Key, g => g.Count());

            // Zeilenbasiert
            foreach (DataRow r in dt.Rows)
            {
                decimal KundenID = (decimal)r["KID"];
                decimal VertragsID = (decimal)r["VID"];
                string Antragsnummer = (string)r["ANr"];
                decimal MandantenID = (decimal)r["MaID"];
                // A missing policy number appears in the log as "(unbekannt)". All the other
                // string columns must not be DBNull, or the cast throws.
                string PNr = r["PNr"].Equals(DBNull.Value) ? "(unbekannt)" : (string)r["PNr"];
                string FDL = (string)r["FDL"];
                string Gesell = (string)r["Gesell"];
                string GNr = (string)r["GNr"];
                string Betreuer = (string)r["Betreuer"];
                string Sparte = (string)r["Sparte"];
                decimal Jahresbeitrag = r.Get<decimal>("Jahresbeitrag");

                // Progress is reported before the checks, so skipped rows count as well.
                OnProgress(new ProgressEventArgs()
                {
                    Count = r.Table.Rows.Count,
                    Current = laufNr++,
                    VID = VertragsID
                });

                // Contracts that were not found, or that were loaded more than once for one ID,
                // are skipped with an error. TryGetValue leaves anzahl at 0 when the ID is
                // missing, and that selects the "not found" text.
                if (!calculateableAndOk.TryGetValue(VertragsID, out int anzahl) || anzahl != 1)
                {
                    string msg = anzahl == 0 ? $"Vertrag mit der ID {VertragsID} wurde nicht gefunden!" : "Mehrdeutigkeit im Vertrag (Status?)";
                    AddMeldung(Meldungen, Antragsnummer, msg,
                        0, GNr, PNr, FDL, Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte);
                    continue;
                }

                // A contract the check left out (see ProvInfosAll.TechnischeFehler) is not released.
                if (!stoergruende.TryGetValue(VertragsID, out Vertrag.ProvInfos allErgEntry))
                {
                    AddMeldung(Meldungen, Antragsnummer, NICHT_GEPRUEFT,
                        0, GNr, PNr, FDL, Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte);
                    continue;
                }
                allErgEntry.Meldungen.ForEach(m => AddMeldung(Meldungen, Antragsnummer, m.Text,
                       0, GNr, PNr, FDL, Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte));

                
                // Blocking bits that a special customer may waive are 0, 1 and 2, so the mask
                // value is 7. A blocked customer who is a special customer passes only if every
                // remaining blocking bit lies in this mask.
                const uint kundenWaiverErlaubt = 7u;
                // This builds one bit per reported check type, as 1 << Pruefungsart. Example:
                // reports of type 0 and type 3 give 1 | 8 = 9. A check type that appears more than
                // once sets the same bit.
                uint ResMask = allErgEntry.Meldungen.Aggregate(0u, (acc, p) => acc | (uint)(1 << (int)p.Pruefungsart));
                // Only the reported check types that the executing client marks as disturbance
                // reasons in its Stoergruende block the release.
                uint ResultOfCheck = ResMask & blockierendeStoergruende;
                if (ResultOfCheck > 0)
                {
                    if (!istSonderkunde(KundenID))
                    {
                        AddMeldung(Meldungen, Antragsnummer, "Freigabe blockiert durch: " + GetTypeList(ResultOfCheck),
                            0, GNr, PNr, FDL, Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte);
                        continue;
                    }

                    // Clearing the waivable bits leaves only the reasons a special customer cannot
                    // override. Example: 9 & ~7 = 8, so the contract stays blocked, and this
                    // happens without its own log entry.
                    ResultOfCheck &= ~kundenWaiverErlaubt;
                    if (ResultOfCheck != 0) continue;
                    // A waived release is still logged with status Fehler, so the log shows that
                    // it went through only because of the special customer rule.
                    AddMeldung(Meldungen, Antragsnummer, "Freigabe erfolgt nur wegen Sonderkundenstatus",
                        0, GNr, PNr, FDL, Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte);
                }
                try
                {
                    double summ = executeFreigabe(r, Vertraege);
                    Summe += summ;
                    // For SP releases, any amount below 0.000001, negative amounts included, is
                    // logged as zero commission instead of as a release. Summe has already been
                    // increased by the amount at that point.
                    if (Art == 1 && summ < 0.000001)
                        AddMeldung(Meldungen, Antragsnummer, "SP-Formel ergab keine Provision (0,- EUR)",
                               0, GNr, PNr, FDL, Status.NullProvision, Gesell, Betreuer, Jahresbeitrag, Sparte);
                    else
                        AddMeldung(Meldungen, Antragsnummer, string.Format("Freigabe von {0:c} für Betreuer {1}.", summ, r["MaNr"]), summ,
                               GNr, PNr, FDL, Status.Ok, Gesell, Betreuer, Jahresbeitrag, Sparte);
                }
                catch (AbrechnungsException ex) when (ex.IstFachlich)
                {
                    AddMeldung(Meldungen, Antragsnummer, ex.Message,
                               0, GNr, PNr, FDL, Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte);
                }
            }
        }

        /// <summary>
        /// Sammelfreigabe erstellen
        /// </summary>
        /// <param name="ID">Die ID der Sammelfreigabe</param>
        /// <param name="AusfuehrungsMandant">Die Ausführungsrunde</param>
        /// <param name="Connection">Die Connection, über die die Definition der Sammelfreigabe geladen werden soll</param>
        /// <returns>Die Sammelfreigabe</returns>
        /// <exception cref="ArgumentException">Falls es den Auftrag nicht mehr gibt</exception>
        /// <exception cref="InvalidOperationException">Falls die Art keiner der drei Unterklassen entspricht</exception>
        public static Sammelfreigabe Create(int ID, decimal AusfuehrungsMandant, DbConnection Connection)
            => Create(ID, AusfuehrungsMandant, Connection, id => new Alnolin.DBSpecial.Helper.Mandant(id, true));

        internal static Sammelfreigabe Create(
            int ID
            , decimal AusfuehrungsMandant
            , DbConnection Connection
            , Func<decimal, Alnolin.DBSpecial.Helper.Mandant> ladeMandant)
        {
            string SQL = "SELECT Mandanten, Titel, Abfrage, Art, Provisionsart FROM Provisionssammelfreigaben WHERE ID=@ID";

            //General Information
            string Titel;
            string Abfrage;
            byte Art;
            string Provisionsart;
            using (var reader = Connection.ExecuteReader(SQL, "@ID", ID))
            {
                if (!reader.Read()) //load data
                    throw new ArgumentException(string.Format("Keine Sammelfreigabendefinition mit der ID {0} gefunden", ID));
                Titel = reader.GetString(1);
                Abfrage = reader.GetString(2);

                //define Worker
                Art = reader.GetByte(3);
                Provisionsart = reader.GetString(4);
            }

            Sammelfreigabe sammelfreigabe;
            switch (Art)
            {
                case 1:
                    sammelfreigabe = new SPSammelfreigabe(ID, AusfuehrungsMandant, Titel, Abfrage, Art, Provisionsart, Connection);
                    break;
                case 2:
                    sammelfreigabe = new LfpSammelfreigabe(ID, AusfuehrungsMandant, Titel, Abfrage, Art, Provisionsart, Connection);
                    break;
                case 3:
                    sammelfreigabe = new KfzSammelFreigabe(ID, AusfuehrungsMandant, Titel, Abfrage, Art, Provisionsart, Connection);
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unbekannte Art für eine Sammelfreigabendefinition: {0}", Art));
            }
            // Creating the object already loads the contract IDs. AllesFreigeben loads them again
            // on every run.
            sammelfreigabe.LadeVertragsIDs(Connection);
            sammelfreigabe.kik = new KundenIgnorierKlasse(Connection);
            // The client's disturbance reasons are loaded only after the contract IDs, and after
            // KundenIgnorierKlasse.
            sammelfreigabe.Ausfuehrungsmandant = ladeMandant(AusfuehrungsMandant);
            return sammelfreigabe;
        }
        #region Public functions
        #endregion

        #region Worker functions
        /// <summary>
        /// Fügt der Liste einen Protokolleintrag hinzu
        /// </summary>
        protected void AddMeldung(List<ProtokollEintrag> Liste, string Antragsnummer, string NeueMeldung, double Betrag, string GNr, string PNr, string FDL, Status s, string GName, string Kundenbetreuer, decimal Jahresbeitrag, string Sparte)
        {
            ProtokollEintrag eintrag = new ProtokollEintrag()
            {
                ANr = Antragsnummer,
                Meldung = NeueMeldung,
                Betrag = Betrag,
                FDL = FDL,
                GNr = GNr,
                PNr = PNr,
                stat = s,
                GName = GName,
                Kundenbetreuer = Kundenbetreuer,
                Jahresbeitrag = Jahresbeitrag,
                Sparte = Sparte
            };
            Liste.Add(eintrag);
        }

        public virtual void AllesFreigeben(DbConnection Connection, string Username)
            => AllesFreigeben(Connection, Username, true);

        public virtual void AllesFreigeben(DbConnection Connection, string Username, bool Persistieren = true)
        {
            // The previous persistence setting is restored afterwards, so a dry run does not carry
            // over to later calls.
            bool Persistenzmerker = this.Persistieren;
            this.Persistieren = Persistieren;
            try
            {
                Meldungen = new List<ProtokollEintrag>();
                Summe = 0;
                LadeVertragsIDs(Connection);

                Process(Connection, Username);
            }
            finally
            {
                this.Persistieren = Persistenzmerker;
            }
        }

        internal void AllesFreigeben(DbConnection Connection, string Username, bool Persistieren, DateTime Ausfuehrungszeitpunkt)
        {
            DateTime? merker = Probelaufzeitpunkt;
            // The fixed execution time applies only for this call and is then reset to the
            // previous value.
            Probelaufzeitpunkt = Ausfuehrungszeitpunkt;
            try { AllesFreigeben(Connection, Username, Persistieren); }
            finally { Probelaufzeitpunkt = merker; }
        }
            

        /// <summary>
        /// Abrechnungsnummern nach der Nummernregel erstellen
        /// </summary>
        /// <param name="MandantenID">Aktueller Sammelfreigabemandant</param>
        /// <returns>Die nächste freie Abrechnungsnummer des Mandanten</returns>
        protected decimal NaechsteAbrechnungsnummer(DbConnection Connection, decimal MandantenID)
        {
            // This returns the largest existing number plus 1, or 1 when the client has no billing record.
            string sql = "SELECT IsNull(MAX(Nummer), 0)+1 FROM Provisionsabrechnung WHERE Mandanten=@MandantenID";
            return (decimal)Connection.Execute(sql, "@MandantenID", MandantenID);
        }

        protected virtual DateTime GetVergleichsdatum(Vertrag vertrag) => Jetzt;

        /// <summary>
        /// Erzeugt eine Freigabe für den Vertrag, speichert sie ggf. und gibt den Sollbetrag zurück
        /// </summary>
        /// <param name="Connection">Vorhandene Datenbankverbindung</param>
        /// <param name="Username">Benutzer, der die Freigaben ausführt</param>
        /// <param name="vertrag">Der Vertrag</param>
        /// <param name="MandantenID">Die Mandantenauswahl</param>
        /// <param name="ProvisionsArt">Die Provisionsart für die Freigabe</param>
        /// <returns>Der Sollbetrag der Freigabe</returns>
        private protected virtual double GibFrei(DbConnection Connection, string Username, Vertrag vertrag, decimal MandantenID, string ProvisionsArt)
        {
            return GibFrei(Connection, Username, vertrag, MandantenID, ProvisionsArt, (freigabe, vergleichsdatum) =>
            {
                var Abrechnung = Provisionsformel.Laden(vertrag.Produkt, MandantenID, ProvisionsArt, vergleichsdatum);
                freigabe.ReCalc(vertrag, Abrechnung);
            });
        }

        internal double GibFrei(DbConnection Connection, string Username, Vertrag vertrag, decimal MandantenID, string ProvisionsArt, Action<Freigabe, DateTime> berechne)
        {
            if (vertrag == null) throw new VertragNotFoundException("Vertrag muss existieren");

            //Andernfalls fügen wir neuen Provisionseingang an
            decimal? newID = Persistieren ? Alnolin.DBSpecial.Helper.AgentaHelper.GetNewID("Provisionseingang", Connection, null) : default(decimal?);
            Freigabe frei = new Freigabe
            {
                ID = newID
                , Provisionsart = ProvisionsArt
                , Vergleichsdatum = Jetzt
                , Abrechnungsmandant = MandantenID
                , Freigabedatum = Jetzt
                , Faelligkeit = Jetzt
                , VertragsID = vertrag.ID
                , Auftrag = Auftrag
            };

            var vergleichsdatum = GetVergleichsdatum(vertrag);
            berechne(frei, vergleichsdatum);
            // Each call fetches a fresh number, unlike the prepared path, which reserves one
            // number per client.
            frei.Abrechnungsnummer = NaechsteAbrechnungsnummer(Connection, MandantenID);
            frei.Einheiten = vertrag.Einheiten;

            // Releases without a team amount are neither saved nor given a user name, but are
            // still collected in Freigaben.
            if (frei.Team1Betrag != decimal.Zero || frei.Team2Betrag != decimal.Zero)
            {
                if (Persistieren) frei.Speichern(Connection, Username);
                else frei.Username = Username;
            }
            Freigaben.Add(frei);

            return Convert.ToDouble(frei.SollBetrag);
        }
        #endregion

        #region Protected FunctionsA
        /// <summary>
        /// Process worker function
        /// </summary>
        /// <param name="Connection">Connection that holds the ID list</param>
        /// <param name="Username">aktueller Benutzer als Begünstigter</param>
        protected virtual void Process(DbConnection Connection, string Username)
        {
            Meldungen.Clear();
        }

        /// <summary>
        /// Prüft die Vertragsdaten der Sammelfreigabe
        /// </summary>
        /// <param name="Connection">Aktive Connection zur Datenbasis</param>
        public virtual void Check(DbConnection Connection)
        {
            Meldungen = new List<ProtokollEintrag>();
        }

        protected bool CheckRegeln(Vertrag.ProvInfos a, bool Sonderkunde = false)
        {
            Pruefkontext kontext;
            kontext.Infos = a;
            kontext.Besitzer = this;
            foreach (Vertrag.CheckType SpezifischePruefung in (Vertrag.CheckType[])Enum.GetValues(typeof(Vertrag.CheckType)))
            {
                // For special customers, the checks Nacharbeiten, GP and GPDok are not applied.
                if (Sonderkunde && (SpezifischePruefung == Vertrag.CheckType.Nacharbeiten || SpezifischePruefung == Vertrag.CheckType.GP || SpezifischePruefung == Vertrag.CheckType.GPDok))
                {
                    continue;
                }


                if (!IstBlockierend(SpezifischePruefung, ref kontext))
                    continue;
                // Returns false at the first check type that is both blocking and reported.
                if (!IstUnbeanstandet(SpezifischePruefung, ref kontext)) return false;
            }
            return true;
        }
        #endregion

        private protected string GetTypeList(uint bits)
        {
            var allTypes = Enum.GetValues(typeof(Vertrag.CheckType)).Cast<Vertrag.CheckType>();
            var message = allTypes.Where(t => ((int)bits & (1 << (int)t)) != 0);
            return string.Join(", ", message);
        }

        #region Private functions


        /// <summary>
        /// Prüft, ob für die angegebene Prüfungsart keine Meldung vorliegt
        /// </summary>
        /// <param name="SpezifischePruefung">Die Prüfungsart</param>
        /// <param name="kontext">Die Prüfergebnisse des Vertrags</param>
        private bool IstUnbeanstandet(Vertrag.CheckType SpezifischePruefung, ref Pruefkontext kontext)
        {
            Vertrag.ProvProblem Treffer = kontext.Infos.Meldungen.FirstOrDefault(m => m.Pruefungsart == SpezifischePruefung);
            return Treffer == null;
        }

        /// <summary>
        /// Prüft, ob die Prüfungsart laut Ausführungsmandant ein blockierender Störgrund ist
        /// </summary>
        /// <param name="SpezifischePruefung">Die Prüfungsart</param>
        /// <param name="kontext">Die Prüfergebnisse des Vertrags</param>
        private bool IstBlockierend(Vertrag.CheckType SpezifischePruefung, ref Pruefkontext kontext)
        {
            uint MaskedValue = 1;
            // This computes 2 to the power of the check type, which is the same bit as 1 << type.
            // Example: type 3 gives 8.
            for (int i = 0; i < (uint)SpezifischePruefung; i++)
                MaskedValue *= 2;
            if ((Ausfuehrungsmandant.Stoergruende & MaskedValue) == MaskedValue) return true;
            return false;
        }

        /// <summary>
        /// Prüfergebnisse eines Vertrags für die Regelprüfung
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct Pruefkontext
        {
            public Vertrag.ProvInfos Infos;
            public Sammelfreigabe Besitzer;
        }

        /// <summary>
        /// Status of actual process
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// Processed successfully
            /// </summary>
            Ok,

            /// <summary>
            /// Customer has not been eligable to this contract
            /// </summary>
            KeinGP,

            /// <summary>
            /// Eligable time frame for customer is expired
            /// </summary>
            GPAlt,

            /// <summary>
            /// No provision should be paid for this action
            /// </summary>
            NullProvision,

            /// <summary>
            /// Soft-Warning that customer should be informed afterwards
            /// </summary>
            Service,

            /// <summary>
            /// Reason is missing customer file
            /// </summary>
            GPDokument,

            /// <summary>
            /// Direct payment - no update or control needed later
            /// </summary>
            Direkt,

            /// <summary>
            /// Already payed
            /// </summary>
            Vorhanden,

            /// <summary>
            /// Error in process
            /// </summary>
            Fehler,

            /// <summary>
            /// Sonderkunde.
            /// </summary>
            Sonderkunde,

            /// <summary>
            /// Allgemeiner Störgrund.
            /// </summary>
            Stoergruende
        }

        /// <summary>
        /// Class that saves the data on each process
        /// </summary>
        public class ProtokollEintrag
        {
            /// <summary>
            /// Antragsnummer
            /// </summary>
            public string ANr { get; set; }

            /// <summary>
            /// Policennummer
            /// </summary>
            public string PNr { get; set; }

            /// <summary>
            /// Gesellschaftsnummer
            /// </summary>
            public string GNr { get; set; }

            /// <summary>
            /// Gesellschaftsname
            /// </summary>
            public string GName { get; set; }

            /// <summary>
            /// FDL
            /// </summary>
            public string FDL { get; set; }

            /// <summary>
            /// Provisions-Betrag
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public double Betrag { get; set; }

            /// <summary>
            /// Provisionsbetrag
            /// </summary>
            [System.Xml.Serialization.XmlElement("Betrag")]
            public string BetragDE
            {
                // The amount is serialized as currency text in de-DE format and read back in the
                // same culture, currency symbol included.
                get { return Betrag.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("de-DE")); }
                set { Betrag = double.Parse(value, System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.GetCultureInfo("de-DE")); }
            }

            /// <summary>
            /// Kundenbetreuer
            /// </summary>
            public string Kundenbetreuer { get; set; }

            /// <summary>
            /// Jahresbeitrag
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public decimal Jahresbeitrag { get; set; }

            /// <summary>
            /// Jahresbeitrag
            /// </summary>
            [System.Xml.Serialization.XmlElement("Jahresbeitrag")]
            public string JahresbeitragDE
            {
                get { return Jahresbeitrag.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("de-DE")); }
                set { Jahresbeitrag = decimal.Parse(value, System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.GetCultureInfo("de-DE")); }
            }

            /// <summary>
            /// Spare des Vertrages
            /// </summary>
            public string Sparte { get; set; }

            /// <summary>
            /// Individuelle Meldung
            /// </summary>
            public string Meldung { get; set; }

            /// <summary>
            /// Status (OK, Problem....)
            /// </summary>
            public Status stat { get; set; }
        }
        #endregion
    }
}
