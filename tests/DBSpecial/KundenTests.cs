/*
 * Checks customer lookups against rows inserted by the static Zeilen helpers, each test in its own
 * ID range. From the asserts, NeuerKunde gives a customer with ID n the number "K" + n, a person
 * with ID n + 10 and a fixed Berlin address. Static lookups such as GetKunde, GetKunden and Suche
 * are compared with their KundenHelper counterparts.
 */
using System;
using System.Linq;
using Alnolin.DBSpecial.Helper;
using Alnolin.DMS.Core;
using Xunit;
using static Tests.DBSpecial.Zeilen;

namespace Tests.DBSpecial
{
    /// <summary>Customers: loading, scored search, consultation records, bAV households, documents on file, traffic light.</summary>
    public class KundenTests
    {
        [Fact]
        public void Kunden_laden_einzeln_nach_IDs_und_nach_Betreuer()
        {
            NeuerMitarbeiter(920001);
            NeuerKunde(920101, 920001, "Zander", "Ute");
            NeuerKunde(920102, 920001, "Zander", "Max");

            // GetKunde also stores the loaded customer in Kunde.Cache, as the Same assert shows.
            var k = Kunde.GetKunde(920101);
            // The person ID 920111 is the customer ID 920101 plus 10, as NeuerKunde creates it.
            Assert.Equal(("K920101", "Zander", "Ute", (decimal?)920111m), (k.KNR, k.PName, k.PVorname, k.PersonID));
            Assert.Equal("Hauptstr. 5 10115 Berlin", k.Adresse);
            Assert.Same(k, Kunde.Cache[920101]);
            // Order and repeats in the ID list do not matter: three IDs give two customers.
            Assert.Equal(new[] { 920101m, 920102m }, KundenHelper.GetKunden(920102, 920101, 920101).Select(x => x.KID).OrderBy(x => x));
            // This overload takes an adviser ID and returns both of that adviser's customers.
            Assert.Equal(new[] { 920101m, 920102m }, Kunde.GetKunden(920001m).Select(x => x.KID).OrderBy(x => x));
            // The constructor throws for an ID with no row instead of returning an empty customer.
            Assert.Throws<InvalidOperationException>(() => new Kunde(920199));
        }

        [Fact]
        public void Kunden_suchen_mit_Punkten()
        {
            NeuerMitarbeiter(920201);
            NeuerKunde(920301, 920201, "Yilmaz", "Ute");
            // a second person of the same customer, read after the one the search names
            NeuePerson(920320, 920301, "Yilmaz", "Max");
            // The phone is stored with a slash and searched with a space, so the score of 100
            // shows that the phone comparison ignores that formatting.
            Neu("KuKommunikation", "Kunden", 920301, "Nummer", "030/1234567");
            // Same name and first name but a different postcode and no phone, so this customer
            // scores only 40.
            NeuerKunde(920302, 920201, "Yilmaz", "Ute", "80331");
            // found through Person.Kunden alone, without KundenPersonen there is no Kunde to give: left out
            Neu("Kunden", "ID", 920303, "Nummer", "K920303", "Mitarbeiter", 920201);
            Neu("Person", "ID", 920313, "Name", "Yilmaz", "Vorname", "Ute", "Kunden", 920303);
            var suche = new SuchKunde();
            // typed in lower case: the SQL finds them regardless of case, and so must the points
            suche.Namen.Add("yilmaz");
            suche.Vornamen.Add("ute");
            suche.Telefonnummern.Add("030 1234567");

            // name, first name and phone of one person are certain; name and first name alone give 25 + 15
            Assert.Equal(new[] { (920301m, 100), (920302m, 40) }, Kunde.Suche(suche, 5).Select(t => (t.kunde.KID, t.passt)));
            // Of the two customers scored 100 and 40, only the one scoring 100 is returned with
            // the argument 100.
            Assert.Equal(new[] { 920301m }, KundenHelper.SucheKundenRadius(suche, 100).Select(t => t.kunde.KID));
            // An empty search gives no results at all.
            Assert.Empty(KundenHelper.SucheKundenNN(new SuchKunde(), 5));
        }

        [Fact]
        public void Gespraechsprotokoll_Status_und_juengstes_Gespraech()
        {
            NeuerMitarbeiter(930001);
            NeuerKunde(930101, 930001);
            NeuerKunde(930102, 930001);
            NeuerKunde(930103, 930001);
            var datum = DateTime.Today.AddMonths(-1);
            Neu("Gespraechsprotokoll", "ID", 930201, "Kunden", 930101, "Datum", datum, "GespraechsArt", 2);
            // A signed document on the record makes this customer's status Signiert.
            NeuesDokument("Gespraechsprotokoll", 930201, signiert: true);
            // This customer has no record, only a consultation with an appointment. That gives
            // status DB, and the appointment time counts as the latest consultation date.
            Neu("BER_Beratung", "ID", 930301, "Kunde", 930102);
            Neu("BER_Termin", "ID", 930401, "Beratung", 930301, "Zeit", datum.AddDays(3));

            Assert.Equal(Kunde.GPStatus.Signiert, Kunde.GPOK(930101));
            Assert.Equal(Kunde.GPStatus.DB, Kunde.GPOK(930102));
            Assert.Equal(Kunde.GPStatus.Fehlt, Kunde.GPOK(930103));
            // GetGPIndex returns the same statuses as GPOK for each customer, in one dictionary.
            var index = Kunde.GetGPIndex();
            Assert.Equal(new[] { Kunde.GPStatus.Signiert, Kunde.GPStatus.DB, Kunde.GPStatus.Fehlt }, new[] { index[930101], index[930102], index[930103] });
            Assert.Equal(datum, Kunde.JuengstesGP(930101));
            Assert.Equal(datum.AddDays(3), Kunde.JuengstesGP(930102));
            Assert.Equal(1, Documents.AnzDokumente("Gespraechsprotokoll", 930201));
        }

        [Fact]
        public void bAV_Haushalte_Dokumente_und_Ampel()
        {
            NeuerMitarbeiter(930501);
            NeuerKunde(930601, 930501);
            NeuerKunde(930602, 930501);
            NeuerKunde(930603, 930501);
            // the statuses Vertrag and Antrag ship with the schema (Vertragsstati) in their groups
            NeuerVertrag(930701, 930601, 0, "Vertrag");
            // The bAV funding type on the life policy row of contract 930701 is what makes
            // customer 930601 a bAV household.
            Neu("VersLV", "LebenVersId", 930801, "LV_PoliceRef", 930701, "LV_Foerderungsart", "bAV");
            NeuerVertrag(930702, 930602, 0, "Vertrag");
            NeuerVertrag(930703, 930603, 0, "Antrag");
            // Person 930611 is the person of customer 930601 (ID plus 10).
            Neu("Zusammenarbeit", "Person", 930611, "Dokumenttyp", (long)Dokumenttyp.Maklervollmacht);
            Neu("Zusammenarbeit", "Person", 930611, "Dokumenttyp", (long)Dokumenttyp.Personalausweis);
            // one row holding two types
            Neu("Zusammenarbeit", "Person", 930611, "Dokumenttyp", (long)(Dokumenttyp.Maklervertrag | Dokumenttyp.Datenschutzerklaerung));

            // Of the two candidates, only the one with the bAV policy is returned.
            Assert.Equal(new[] { 930601m }, Kunde.BavHaushalte(930601, 930602));
            Assert.True(Kunde.GetKunde(930601).IstBavHaushalt);
            Assert.True(Kunde.HatDokument(930601, Dokumenttyp.Maklervollmacht));
            Assert.True(Kunde.HatDokument(930601, Dokumenttyp.Maklervertrag));
            Assert.False(Kunde.HatDokument(930602, Dokumenttyp.Maklervollmacht));
            // GetDokumenttypen ORs the types of every row for a customer into one value. A
            // customer with no rows (930602) gets no entry, hence Single.
            Assert.Equal(Dokumenttyp.Maklervollmacht | Dokumenttyp.Personalausweis | Dokumenttyp.Maklervertrag | Dokumenttyp.Datenschutzerklaerung,
                Assert.Single(Kunde.GetDokumenttypen(930601, 930602)).Value);
            // A customer with a Vertrag contract gets 2 and one with only an Antrag gets 1.
            Assert.Equal((2, 1), (Kunde.GetKunde(930602).GetAmpel(), Kunde.GetKunde(930603).GetAmpel()));
        }
    }
}
