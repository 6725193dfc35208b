/*
 * Runs a commission settlement for one Mandant and settlement number. MandantAbrechnen loads the
 * Freigaben and their contracts into a DataManager, settles each Freigabe and collects the results
 * in a MandantenAbrechnung. When persisting, it saves those results while a Provisionsabrechnung
 * row marks the run 'Aktiv' until it is set to 'Beendet'. ErmittleZielstatus picks the new
 * contract status from the static rule list Regeln, and the UmsatzsteuerBerechnen overloads derive
 * VAT using the static UStAnwenden flags. UnAbrechnen reverses a settlement in one serializable
 * transaction.
 */
using NORDEREN.DB;
using Alnolin.Abrechnung.Buchungen;
using Alnolin.DBSpecial.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using NORDEREN.Collections;
using System.Data;
using System.Data.Common;
using NORDEREN.Sys;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Alnolin.Abrechnung.Business
{
    public sealed class Abrechnung
    {
        /// <summary>
        /// Holds the Umsatzsteuer flag of each Mandant, looked up by Mandant ID in
        /// UmsatzsteuerBerechnen. It is static, so it is shared by all callers, and LoadUSt
        /// replaces it as a whole.
        /// </summary>
        public static Dictionary<decimal, bool> UStAnwenden = null;
        /// <summary>
        /// Fills both static caches. MandantAbrechnen is static and loads the rules itself, and
        /// UmsatzsteuerBerechnen reloads the flags when they are missing.
        /// </summary>
        public Abrechnung(DbConnection Connection)
        {
            LoadUSt(Connection);
            LoadRegeln();
        }

        /// <summary>
        /// An empty array is the signal for LoadRegeln to build the list; after that it is reused.
        /// </summary>
        private static Regel[] Regeln = Array.Empty<Regel>();

        private static void LoadRegeln()
        {
            // Builds the list only once per process.
            if (Regeln.Length > 0) return;
            var rDynRegel = new MethodenRegel()
            {
                Zielstatus = "Vertrag",
                Bedingung = (v, f) => "EAP RAP ".Contains(f.Provisionsart.ToUpper()),
                Info = "Auf Vertrag setzen, wenn es sich um EAP oder RAP handelt"
            };

            // Provisionsart is tested as a substring of "EAP " after ToUpper, so "eap" matches,
            // and IsWiederInKraft must also be true.
            var rEapDynRegel = new MethodenRegel()
            {
                Zielstatus = "Vertrag",
                Bedingung = (v, f) => "EAP ".Contains(f.Provisionsart.ToUpper()) && f.IsWiederInKraft,
                Info = "Auf Vertrag setzen, wenn es sich um EAP handelt und Wiederinkraftsetzung festgelegt ist (egal, ob es AltProvision gibt)"
            };

            // Split(' ') gives whole tokens, so Provisionsart must equal one of the listed kinds.
            // Abrechnungsdatum.Value is read only when the earlier conditions hold, because &&
            // short-circuits.
            var rAntrag = new MethodenRegel()
            {

                Zielstatus = "Vertrag",
                Bedingung = (v, f) => v.IstAntrag() && "BP SP EAP RAP DYN DYA DYK LFP LAP".Split(' ').Contains(f.Provisionsart.ToUpper()) && !f.IsStornoArt && !v.HatAltProvision(f.Abrechnungsdatum.Value),
                Info = "Auf Vertrag setzen, wenn es sich um BP, SP, EAP oder RAP, DYN, DYA, DYK, LAP oder LFP handelt, der Vertrag zur Statusgruppe Antrag gehört und es noch keine bisherige abgerechnete Provision gibt"
            };

            // ProvRegel overrides IstErfuellt to compare Art with Provisionsart, so these rules
            // need no Bedingung.
            var ProvRegeln = new ProvRegel[]
            {
                new ProvRegel(){ Art="SVN" , Zielstatus="Storniert" , Info="SVN immer auf Storniert setzen" },
                new ProvRegel(){ Art="SGE" , Zielstatus="Storniert" , Info="SGE immer auf Storniert setzen" },
                new ProvRegel(){ Art="SBF" , Zielstatus="Beitragsfrei" , Info="SBF immer auf Beitragsfrei setzen" },
                new ProvRegel(){ Art="DYN" , Zielstatus="Vertrag" , Info="Wenn eine DYN eingeht, dann geht der Status auf Vertrag" },
            };
            // Order matters because ErmittleZielstatus returns the first match: the four
            // ProvRegeln come first, then rAntrag, then rEapDynRegel. Union compares by reference
            // here, so all six distinct instances stay. A DYN Freigabe matches the DYN ProvRegel
            // and yields "Vertrag" before rAntrag is tried.
            Regeln = ProvRegeln.Union(new MethodenRegel[]
            {
                rAntrag,
                rEapDynRegel,
            }).ToArray();
        }

        private static void LoadUSt(DbConnection Connection)
        {
            string cmd = $@"SELECT ID, Umsatzsteuer FROM Mandanten";
            // The result is replaced, not merged, so a Mandant added in the database appears only
            // after a reload.
            UStAnwenden = Connection.Fill(cmd).AsDictionary<decimal, bool>();
        }

        /// <summary>
        /// With Persistieren false the results are only computed: no run row is written, no status
        /// is queued and nothing is saved.
        /// </summary>
        public static MandantenAbrechnung MandantAbrechnen(DbConnection Connection, 
            string Username, decimal MandantenID, uint ANr,
            DateTime Abrechnungsdatum,
            bool Persistieren = false)
        {
            // Collects every contract result, including failures, and is also passed into
            // vertrag.Abrechnen.
            MandantenAbrechnung res = new MandantenAbrechnung();
            var Messbeginn = DateTime.Now;

            bool bAbgeschlossen = false;
            int? AbrechnungsID = null;

            // Builds the note stored with the new status. For example, Username "<user>" with an
            // Updatedatum and Provisionsart SP gives "<user> am dd.MM.yyyy, SP". Without a
            // Username the note starts with "Unbekannter Benutzer".
            VertragsAbrechnung FreigabeAbrechnen(DataManager dm, Vertrag vertrag, Freigabe freigabe)
            {
                var vermerk = "Unbekannter Benutzer";
                if (!string.IsNullOrEmpty(freigabe.Username))
                    vermerk = freigabe.Username;

                if (freigabe.Updatedatum.HasValue)
                    vermerk += " am " + freigabe.Updatedatum.Value.ToString("dd.MM.yyyy");

                vermerk += ", " + freigabe.Provisionsart;

                var abrechnung = vertrag.Abrechnen(freigabe, res, Username);

                res.Add(abrechnung);

                if (Persistieren)
                {
                    // A null target means the status stays as it is; this happens for failed
                    // results or when no rule matches.
                    string zs = ErmittleZielstatus(abrechnung);
                    if (zs != null)
                        dm.Status.Add(zs, Abrechnungsdatum, $"({vermerk})", vertrag.ID);
                }

                return abrechnung;
            }

            // Makes sure the rules exist even if no instance was ever constructed.
            LoadRegeln();
            if (Persistieren)
            {
                // The check comes before the insert so that a second run for the same Mandant and
                // number stops while the first row is still 'Aktiv'.
                FailIfRunning(Connection, MandantenID, ANr);
                AbrechnungsID = SetRunning(Connection, Username, MandantenID, ANr, Abrechnungsdatum);
            }

            try
            {
                // With no Freigaben the whole block is skipped: the run is still marked done and
                // an empty result is returned.
                var freigaben = Freigabe.Laden(Connection, MandantenID, ANr);
                if (freigaben.Length > 0)
                {
                    var FallStatusZurueck = new List<Vertrag.NeuerStatus>();
                    var dm = new DataManager(freigaben) { Abrechnungsdatum = Abrechnungsdatum };
                    dm.Status.Benutzername = Username;
                    var vertraege = Vertrag.LadeVertraege(dm);

                    int FreigabenAnzahl = freigaben.Select(f => f.VertragsID).Distinct().Count();
                    Debug.WriteLine($"{freigaben.Length} Freigaben für {FreigabenAnzahl} Verträge, {vertraege.Count} Verträge geladen");

                    if (vertraege.Count == 0)
                    {
                        // The distinct count of contract IDs in the DataManager's ID table is put
                        // into the message to help tell a loading problem from missing IDs; the
                        // throw reaches the catch below.
                        int ZielVerträge = Convert.ToInt32(Connection.Execute($"SELECT COUNT(DISTINCT VID) FROM {dm.VIDsTableName} WHERE Discriminator={dm.Discriminator}"));
                        throw new AbrechnungsException($"Für {freigaben.Length} Freigaben mit {FreigabenAnzahl} verschiedenen Vertrags-IDs wurde kein Vertrag in die Abrechnung geladen. {dm.VIDsTableName} enthält für den Discriminator {dm.Discriminator} zu diesem Zeitpunkt {ZielVerträge} verschiedene Vertrags-IDs.");
                    }

                    Debug.WriteLine($"{(DateTime.Now - Messbeginn).TotalMilliseconds} für die Vorbereitung");
                    Messbeginn = DateTime.Now;
                    var AbgerechneteFreigaben = new ConcurrentBag<Freigabe>();

                    foreach (var f in freigaben)
                    {
                        Vertrag v = vertraege.FirstOrDefault(vt => vt.ID == f.VertragsID);

                        // A contract missing from the loaded set does not stop the run: a
                        // FehlerAbrechnung with a null contract is recorded and the loop goes on.
                        if (v == null)
                            res.Add(new FehlerAbrechnung(v, f, new AbrechnungsException($"Zur Freigabe ID {f.ID} wurde der Vertrag {f.VertragsID} nicht in die Abrechnung geladen!"),
                                $"Zur Freigabe ID {f.ID} wurde der Vertrag {f.VertragsID} nicht in die Abrechnung geladen!",
                                Username));
                        else
                        {
                            var abr = FreigabeAbrechnen(dm, v, f);

                            // Only successful results are passed on to SaveAsync.
                            if (abr.IstErfolgreich)
                                AbgerechneteFreigaben.Add(f);

                        }
                    }

                    Debug.WriteLine($"{(DateTime.Now - Messbeginn).TotalMilliseconds} für die Abrechnung");
                    Messbeginn = DateTime.Now;

                    if (Persistieren)
                    {
                        // The incoming and outgoing entries gathered in res are handed to the
                        // DataManager so that SaveAsync writes them with the Freigaben.
                        foreach (var e in res.Eingaenge)
                            dm.Eingang.Add(e);
                        foreach (var a in res.Ausgaenge)
                            dm.Ausgang.Add(a);

                        // Blocks until saving is finished, so SetDone runs only after the data is
                        // written.
                        Task.Run(() => dm.SaveAsync(AbgerechneteFreigaben))
                            .GetAwaiter()
                            .GetResult();

                        Debug.WriteLine($"{(DateTime.Now - Messbeginn).TotalMilliseconds} zum Zurückspeichern");
                    }
                }

                // Set before SetDone, so if SetDone then fails the catch keeps the run row instead
                // of deleting data that was already saved.
                bAbgeschlossen = true;

                if (Persistieren)
                    SetDone(Connection, AbrechnungsID.Value);
            }

            catch (Exception ex)
            {
                Debug.WriteLine("Fehler bei der Abrechnung: " + ex.Info());
                // Removing the 'Aktiv' row lets a later retry pass FailIfRunning. A failed delete
                // is only logged, so the original exception is the one rethrown.
                if (Persistieren && !bAbgeschlossen)
                {
                    try
                    {
                        DeleteRunning(Connection, AbrechnungsID.Value);
                    } catch(Exception delex)
                    {
                        Debug.WriteLine("Der Eintrag der fehlgeschlagenen Abrechnung konnte nicht entfernt werden: " + delex.Info());
                    }
                }

                // A bare throw keeps the original stack trace.
                throw;
            }

            return res;
        }

        /// <summary>
        /// Returns null for unsuccessful results. Otherwise the first rule in Regeln that matches
        /// and has a non-null Zielstatus decides; a match with a null Zielstatus lets later rules
        /// be checked.
        /// </summary>
        internal static string ErmittleZielstatus(VertragsAbrechnung abrechnung)
        {
            if (!abrechnung.IstErfolgreich)
                return null;

            LoadRegeln();
            for (int i = 0; i < Regeln.Length; i++)
            {
                if (Regeln[i].IstErfuellt(abrechnung.vertrag, abrechnung.freigabe))
                    if (Regeln[i].Zielstatus != null)
                        return Regeln[i].Zielstatus;
            }

            return null;
        }

        private static void SetDone(DbConnection Connection, int AbrechnungsID)
            => Connection.Execute("UPDATE Provisionsabrechnung SET Status='Beendet' WHERE ID=@ID", "@ID", AbrechnungsID);

        private static void FailIfRunning(DbConnection Connection, decimal MandantenID, decimal Abrechnungsnummer)
        {
            // IsNull turns a null Status into '', and "Aktiv".Equals also returns false when no
            // row is found.
            string cmd = "SELECT IsNull(Status, '') As Status FROM Provisionsabrechnung WHERE Mandanten=@Mandant and Nummer=@PNummer";
            if ("Aktiv".Equals(Connection.Execute(cmd, "@Mandant", MandantenID, "@PNummer", Abrechnungsnummer)))
                throw new ApplicationException($"Die Abrechnung {Abrechnungsnummer} läuft bereits!");
        }

        private static int SetRunning(DbConnection Connection, string Username, decimal MandantenID, uint ANr, DateTime Abrechnungsdatum)
        {
            // SCOPE_IDENTITY returns the ID generated by this insert, which SetDone and
            // DeleteRunning use later.
            string cmd = @"INSERT INTO Provisionsabrechnung (Nummer, Datum, Updatedatum, Username, Mandanten,Status) VALUES (@Nummer, @Datum, GetDate(), @User, @Mandant, @Status); SELECT CAST(SCOPE_IDENTITY() AS int)";

            return Convert.ToInt32(Connection.Execute(cmd,
                                                      "@Nummer", (decimal)ANr,
                                                      "@Datum", Abrechnungsdatum,
                                                      "@User", Username,
                                                      "@Mandant", MandantenID,
                                                      "@Status", "Aktiv")
                                   );
        }

        /// <summary>
        /// The Status condition ensures that a run already set to 'Beendet' is never deleted.
        /// </summary>
        private static void DeleteRunning(DbConnection Connection, int AbrechnungsID)
            => Connection.Execute("DELETE FROM Provisionsabrechnung WHERE ID=@ID AND Status='Aktiv'", "@ID", AbrechnungsID);

        /// <summary>
        /// 19 % as a factor, 0.19.
        /// </summary>
        readonly static decimal USTFAKTOR = 19m / 100;

        /// <summary>
        /// A taxable product with Betrag 200 gives 38, and a non-taxable one gives 0.
        /// </summary>
        public static decimal UmsatzsteuerBerechnen(Eingang gp, Vertrag v)
          => IstUmsatzsteuerbar(v) ? gp.Betrag * USTFAKTOR : 0;

        public static decimal UmsatzsteuerBerechnen(Ausgang mp, Vertrag v, Freigabe f)
        {
            bool IstKleinunternehmer(decimal MID, DateTime Datum)
                => v.dm.Mitarbeiter.IsKleinunternehmer(MID, Datum);

            // A client created after the flags were loaded (its first run) has them loaded again.
            if (UStAnwenden == null || !UStAnwenden.ContainsKey(f.Abrechnungsmandant))
            {
                using (var conn = ConnectionManager.GetConnection())
                {
                    LoadUSt(conn);
                }
            }

            // A Mandant whose flag is false pays no VAT at all. A key that is still missing after
            // the reload makes the indexer throw KeyNotFoundException.
            if (UStAnwenden != null && !UStAnwenden[f.Abrechnungsmandant]) return 0;

            bool bKleinunternehmer = IstKleinunternehmer(mp.MitarbeiterID, f.Vergleichsdatum);
            bool bVorgangUSt = IstUmsatzsteuerbar(v);
            bool bGemeinsamVermittelt = v.GemeinsamVermittelt;
            // Without a Kleinunternehmer, VAT applies if the product is taxable or the contract
            // was not brokered jointly. For example, a non-taxable product that was brokered
            // jointly gives no VAT.
            bool bMitUSt = !bKleinunternehmer && (bVorgangUSt || !bGemeinsamVermittelt);

            // For Beteiligungsart E only product taxability and the Kleinunternehmer check count;
            // joint brokering is ignored.
            if (mp.Beteiligungsart == Beteiligungsarten.E)
                bMitUSt = bVorgangUSt && !bKleinunternehmer;

            // For example, a Bruttoprovision of 100 gives 19.
            return bMitUSt ? mp.Bruttoprovision * USTFAKTOR : 0;
        }

        public static bool IstUmsatzsteuerbar(Vertrag v)
            => v.dm.Produkte[v.Produkt].USt;

        /// <summary>
        /// Never throws: it returns an empty dictionary on success, or one entry with the exception
        /// keyed by MandantenID.
        /// </summary>
        public static Dictionary<decimal, Exception> AbrechnungStornieren(DbConnection Connection, decimal MandantenID, int ANr, DateTime Abrechnungsdatum)
        {
            var dic = new Dictionary<decimal, Exception>();

            try
            {
                UnAbrechnen(Connection, Abrechnungsdatum, MandantenID, ANr);
            } 

            catch (Exception ex)
            {
                dic.Add(MandantenID, ex);
            }

            return dic;
        }

        private static void UnAbrechnen(DbConnection Connection,
            DateTime Abrechnungsdatum, decimal MandantenID, int ANr)
        {
            // Serializable isolation keeps concurrent writers from changing the selected rows
            // until the commit.
            using (var TX = Connection.BeginTransaction(IsolationLevel.Serializable))
            {

                // The GUID suffix gives each call its own session-local temp table name.
                string AbrechnungStornoIDs = "#AbrechnungStornoIDs_" + Guid.NewGuid().ToString("N");

                try
                {
                    string cmd = "CREATE TABLE " + AbrechnungStornoIDs + " (ID decimal)";
                    Connection.ExecuteNonQueryEx(cmd, TX);

                    // Dates are compared without their time part, so every Freigabe of that day
                    // with the given Mandant and number is selected.
                    cmd = $@"INSERT INTO {AbrechnungStornoIDs} ( ID )
SELECT ID FROM Provisionseingang WHERE CAST(Abrechdatum as date)=CAST(@VDatum as date) AND Mandanten=@MandantenID AND Abrechnungsnummer=@ANr";

                    int ID_Anzahl = Connection.ExecuteNonQuery(cmd, TX, "@VDatum", Abrechnungsdatum.Date, "@MandantenID", MandantenID, "@ANr", ANr);
                    Debug.WriteLine($"{ID_Anzahl} IDs zu stornierender Freigaben ermittelt!");

                    // Commission rows are deleted before anything else, while the temp table still
                    // holds the Provisionseingang IDs they refer to.
                    cmd = "DELETE FROM Provision WHERE Provisionseingang IN (SELECT ID FROM " + AbrechnungStornoIDs + ")";
                    int Count = Connection.ExecuteNonQuery(cmd, TX);
                    Debug.WriteLine($"{Count} Provisionsdatensätze (Ausgang) gelöscht!");


                    cmd = "DELETE FROM GEProvision WHERE Provisionseingang in (SELECT ID FROM " + AbrechnungStornoIDs + ")";
                    Count = Connection.ExecuteNonQuery(cmd, TX);
                    Debug.WriteLine($"{Count} Provisionsdatensätze (Eingang) gelöscht!");

                    // The temp table is emptied and refilled with contract IDs. This must happen
                    // before Abrechdatum is cleared, because the join filters on Abrechdatum.
                    cmd = $"DELETE FROM {AbrechnungStornoIDs};INSERT INTO {AbrechnungStornoIDs} ( ID ) SELECT v.ID FROM Vertraege v INNER JOIN Provisionseingang e ON e.Vertraege=v.ID WHERE CAST(e.Abrechdatum as date)=CAST(@VDatum As date) AND e.Mandanten=@MandantenID AND e.Abrechnungsnummer=@ANr";
                    Count = Connection.ExecuteNonQuery(cmd, TX, "@VDatum", Abrechnungsdatum.Date, "@MandantenID", MandantenID, "@ANr", ANr);
                    Debug.WriteLine($"{Count} IDs zurückzusetzender Verträge ermittelt!");

                    var DTable = Connection.Fill(TX, "SELECT * FROM " + AbrechnungStornoIDs);

                    // Statuses that ended on the settlement date are reopened by setting their end
                    // date back to 31.12.9999.
                    cmd = "UPDATE vertragsstatus SET Gueltigbis = '31.12.9999' WHERE CAST(GueltigBis as date)=CAST(@VDatum as date) AND Vertraege IN (SELECT ID FROM " + AbrechnungStornoIDs + ")";

                    Count = Connection.ExecuteNonQuery(cmd, TX, "@VDatum", Abrechnungsdatum.Date, "@MandantenID", MandantenID, "@ANr", ANr);
                    Debug.WriteLine($"{Count} Vertragsstatus zurückgesetzt!");

                    // Statuses that began on the settlement date are removed, as they were created
                    // by the settlement run.
                    cmd = "DELETE FROM vertragsstatus WHERE CAST(Datum as date)=CAST(@VDatum as date) AND Vertraege IN (SELECT ID FROM " + AbrechnungStornoIDs + ")";
                    Count = Connection.ExecuteNonQuery(cmd, TX, "@VDatum", Abrechnungsdatum.Date, "@MandantenID", MandantenID, "@ANr", ANr);
                    Debug.WriteLine($"{Count} Vertragsstatus gelöscht!");

                    // Clearing Abrechdatum makes these Freigaben available again for a new run.
                    cmd = $"UPDATE Provisionseingang SET Abrechdatum = NULL WHERE CAST(Abrechdatum as date)=CAST(@VDatum As date) AND Mandanten=@MandantenID AND Abrechnungsnummer=@ANr";
                    Count = Connection.ExecuteNonQuery(cmd, TX, "@VDatum", Abrechnungsdatum.Date, "@MandantenID", MandantenID, "@ANr", ANr);
                    Debug.WriteLine($"{Count} Freigaben zurückgesetzt!");

                    cmd = $"DELETE FROM Provisionsabrechnung WHERE CAST(Datum as date)=CAST(@VDatum As date) AND Mandanten=@MandantenID AND Nummer=@ANr";
                    Count = Connection.ExecuteNonQuery(cmd, TX, "@VDatum", Abrechnungsdatum.Date, "@MandantenID", MandantenID, "@ANr", ANr);
                    Debug.WriteLine($"{Count} Einträge im Abrechnungslog gelöscht!");

                    cmd = $"DELETE FROM Provisionsabrechnungsarchiv WHERE CAST(Abrechnungsdatum as date)=CAST(@VDatum As date) AND Mandanten=@MandantenID AND Abrechnungsnummer=@ANr";
                    Count = Connection.ExecuteNonQuery(cmd, TX, "@VDatum", Abrechnungsdatum.Date, "@MandantenID", MandantenID, "@ANr", ANr);

                    Debug.WriteLine($"{Count} Archiveinträge gelöscht!");

                    cmd = "DROP TABLE " + AbrechnungStornoIDs;
                    Connection.ExecuteNonQuery(cmd, TX);

                    TX.Commit();
                }

                catch (Exception)
                {
                    // Any failure undoes every step before rethrowing, so AbrechnungStornieren
                    // records the exception.
                    TX.Rollback();
                    throw;
                }
            }

        }

        /// <summary>
        /// A status rule: when IstErfuellt holds, Zielstatus becomes the contract's new status, and
        /// Info describes the rule in words.
        /// </summary>
        private abstract class Regel
        {
            public string Zielstatus;

            public abstract bool IstErfuellt(Vertrag v, Freigabe f);

            public string Info { get; set; }
        }

        private class MethodenRegel : Regel
        {
            /// <summary>
            /// Invoked on each check, so a rule without a Bedingung throws NullReferenceException.
            /// </summary>
            public Func<Vertrag, Freigabe, bool> Bedingung;

            public override bool IstErfuellt(Vertrag v, Freigabe f) => Bedingung(v, f);
        }

        private class ProvRegel : MethodenRegel
        {
            public string Art { get; set; }

            /// <summary>
            /// Case-insensitive comparison, so "svn" matches Art "SVN"; the inherited Bedingung is
            /// never called.
            /// </summary>
            public override bool IstErfuellt(Vertrag v, Freigabe f) => f.Provisionsart.Equals(Art, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Matches every Freigabe and always yields the status "Vertrag".
        /// </summary>
        private class ImmerVertragRegel : Regel
        {
            public override bool IstErfuellt(Vertrag v, Freigabe f) => true;

            public ImmerVertragRegel()
            {
                Zielstatus = "Vertrag";
                Info = "Ohne irgendwelche Prüfungen auf Vertrag setzen";
            }
        }
    }
}
