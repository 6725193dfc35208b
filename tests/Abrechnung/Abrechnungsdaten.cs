/*
 * Writes the test master data straight into the database and offers helpers for the rows each test
 * adds. Anlegen inserts the shared rows once per process. NeuerVertrag calls Anlegen first, so a
 * test that starts with a contract needs no other setup. NeueFreigabe does not call it, so it has
 * to follow a NeuerVertrag. Wert runs any SQL on a fresh connection and returns what Execute gives
 * back.
 */
using System;
using Allgemein.Verbindung;
using NORDEREN.DB;
using static Tests.DBSpecial.Zeilen;

namespace Tests.Abrechnung
{
    /// <summary>
    /// The master data of the Abrechnung tests (IDs 8xxxxx), inserted once: a tenant with a main account, an adviser (AV1)
    /// under a team leader on two career levels (60 % and 100 % of the team amount), two products with their formulas
    /// (product 2 taxable and without SP formula), two customers (the first with a signed consultation record and documents).
    /// Each test adds its own contracts and releases.
    /// </summary>
    static class Abrechnungsdaten
    {
        /// <summary>
        /// Tenant, company, product and customer share 800001, since they live in different tables.
        /// </summary>
        public const decimal Mandant = 800001, AV1 = 800010, Leiter = 800011, Hauptkonto = 800090, Gesellschaft = 800001,
            Produkt = 800001, Produkt2 = 800002, Kunde = 800001, Kunde2 = 800002;
        /// <summary>
        /// Ewig is the open end of every validity range written here.
        /// </summary>
        public static readonly DateTime Antragsdatum = new DateTime(2014, 12, 1), Beginn = new DateTime(2015, 1, 1), Ewig = new DateTime(9999, 12, 31);
        static bool angelegt;

        public static void Anlegen()
        {
            if (angelegt) return;
            // The flag is set before the inserts, so an insert that throws is not retried by a
            // later call in the same process.
            angelegt = true;
            var seit = new DateTime(2010, 1, 1);
            // The tenant row turns VAT on and names the main account that receives the override.
            Neu("Mandanten", "ID", Mandant, "Name", "Abrechnungstest", "Nummer", "8001", "Art", "Vertrieb", "Hauptkonto", Hauptkonto, "Umsatzsteuer", true, "accaris", false);
            Neu("Gesellschaften", "ID", Gesellschaft, "Nummer", "G8001", "Name", "Testversicherung");
            Neu("Sparten", "Nummer", "S800", "Gruppe", "Leben");
            foreach (var (p, ust) in new[] { (Produkt, false), (Produkt2, true) })
                Neu("Produkte", "ID", p, "Gesellschaften", Gesellschaft, "Nummer", "P" + p, "Sparte", "S800", "USt", ust);
            foreach (var m in new[] { AV1, Leiter, Hauptkonto })
            {
                NeuerMitarbeiter(m);
                Neu("Mitarbeitermandant", "Mitarbeiter", m, "Mandant", Mandant, "Eintritt", seit, "Austritt", Ewig);
            }
            Neu("Mitarbeiterstrukt", "Mitarbeiter", AV1, "Vorgesetzter", Leiter, "Mandant", Mandant, "Beginn", seit, "Ende", Ewig, "Direkt", true);
            // The small-business mark is what gives the leader 0.00 VAT on his share in the VAT
            // test.
            Neu("Kleinunternehmer", "Mitarbeiter", Leiter, "Seit", seit, "Kleinunternehmer", true);
            // The adviser's 60 and the leader's 100 apply to the team amount, so the leader keeps
            // the 40 difference.
            foreach (var (stufe, ma, prozent) in new[] { (800001m, AV1, 60m), (800002m, Leiter, 100m) })
            {
                Neu("Karriereplan", "ID", stufe, "Mandanten", Mandant);
                Neu("Mitarbeiterstufe", "Mitarbeiter", ma, "Karriereplan", stufe, "Beginn", seit, "Ende", Ewig);
                Neu("Prozente", "Prozent", prozent, "BPProzent", prozent, "Stornoreserve", 1m, "Stufe", stufe, "GueltigAb", seit, "GueltigBis", Ewig,
                    "Mandanten", Mandant, "Pauschal", 0m);
            }
            // With the contract constant Beitrag of 100, EAP gives 60 incoming, which matches
            // NeueFreigabe's 60, and 50 outgoing, which matches its team 1.
            Formel(800001, Produkt, "EAP", "Beitrag*0.6", "Beitrag*0.5");
            // Only Produkt gets an SP formula: 100 * 12 * 0.01 = 12.
            Formel(800002, Produkt, "SP", "Beitrag*12*0.01", "Beitrag*12*0.01", 84);
            Formel(800003, Produkt, "LFP", "Beitrag*0.2", "Beitrag*0.1");
            Formel(800004, Produkt, "KFZ", "Beitrag*0.3", "Beitrag*0.3");
            Formel(800005, Produkt2, "EAP", "Beitrag*0.6", "Beitrag*0.5");
            using (var c = ConnectionManager.GetConnection())
                foreach (var (art, gruppe) in new[] { ("Antrag", "Antrag"), ("Vertrag", "Vertrag"), ("Storniert", "Storno") })
                    c.Execute("IF NOT EXISTS (SELECT 1 FROM Vertragsstati WHERE Art=@Art) INSERT INTO Vertragsstati (Art, Gruppe) VALUES (@Art, @Gruppe)", "@Art", art, "@Gruppe", gruppe);
            NeuerKunde(Kunde, AV1);
            NeuerKunde(Kunde2, AV1);
            Neu("Gespraechsprotokoll", "ID", 800001m, "Kunden", Kunde, "Datum", DateTime.Today.AddMonths(-1));
            NeuesDokument("Gespraechsprotokoll", 800001m, true);
            // Person Kunde + 10 is the Person that NeuerVertrag writes into each contract of the
            // first customer.
            Neu("Zusammenarbeit", "Person", Kunde + 10, "Dokumenttyp", 514L);
            using (var c = ConnectionManager.GetConnection())
                new Alnolin.Abrechnung.Business.Abrechnung(c);
        }

        static void Formel(decimal id, decimal produkt, string art, string eingang, string ausgang, int? vorlaufzeit = null)
            => Neu("Provisionsformel", "ID", id, "Produkte", produkt, "Mandanten", Mandant, "Provisionsart", art, "Beginn", new DateTime(2010, 1, 1),
                "Ende", Ewig, "Stornoprozente", 10m, "Verteilungsart", "NORMAL", "Vorlaufzeit", vorlaufzeit, "Eingang", eingang, "Ausgang", ausgang);

        /// <summary>A contract of the adviser (premium 100 a month, 10 units) with its status and the formula constant Beitrag.</summary>
        public static void NeuerVertrag(decimal id, string status = "Antrag", decimal kunde = Kunde, decimal produkt = Produkt)
        {
            // Anlegen runs first, so the master data exist before the contract refers to them.
            Anlegen();
            Neu("Vertraege", "ID", id, "Kunden", kunde, "Person", kunde + 10, "Mandanten", Mandant, "Mitarbeiter", AV1, "Produkte", produkt,
                "Gesellschaften", Gesellschaft, "Antragsnummer", "A" + id, "Policenummer", "P" + id, "Antragsdatum", Antragsdatum, "Beginndatum", Beginn,
                "Beitrag", 100m, "Zahlweise", "M", "Einheiten", 10m, "Vermittlerprozente", 0m, "Bilanzengruppe", "Versicherung");
            Neu("Vertragsstatus", "Vertraege", id, "Status", status, "Datum", Antragsdatum, "GueltigBis", Ewig);
            Neu("VertragsKonstanten", "VertragsID", id, "Beitrag", 100m);
        }

        /// <summary>An unbilled release of 60 (team 1: 50, override: 10) in the run ANr; a cancellation names the release it cancels and its share.</summary>
        public static void NeueFreigabe(decimal id, decimal vertrag, uint anr, string art = "EAP", decimal? storniert = null, decimal prozent = 100m)
            => Neu("Provisionseingang", "ID", id, "Vertraege", vertrag, "Art", art, "StornierteID", storniert, "Stornoprozente", storniert.HasValue ? prozent : (decimal?)null,
                "Sollbetrag", 60m, "Istbetrag", 60m, "Team1", 50m, "Team2", 0m, "Override", 10m, "Freigabedatum", new DateTime(2024, 1, 20),
                "Username", "Tester", "Abrechnungsnummer", (decimal)anr, "Mandanten", Mandant, "Einheiten", 10m);

        /// <summary>
        /// Each call opens its own connection, separate from any connection a test holds open.
        /// Tests use it for scalar SELECTs and for UPDATEs alike.
        /// </summary>
        public static object Wert(string sql, params object[] parameter)
        {
            using (var c = ConnectionManager.GetConnection())
                return c.Execute(sql, parameter);
        }
    }
}
