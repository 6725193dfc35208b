using System;
using Alnolin.DBSpecial.Helper;
using NORDEREN.DB;
using Xunit;
using static Tests.DBSpecial.Zeilen;

namespace Tests.DBSpecial
{
    /// <summary>AgentaHelper: a user's rights on customers and the records hanging on them, and its cache.</summary>
    public class BerechtigungTests
    {
        const Berechtigungen Voll = Berechtigungen.Lesen | Berechtigungen.Aendern | Berechtigungen.Loeschen | Berechtigungen.DokLesen
            | Berechtigungen.DokAendern | Berechtigungen.DokLoeschen | Berechtigungen.DokAnlegen;

        /// <summary>User 1 in office role (41) on tenant 201, own customer 101; customer 102 belongs to an adviser of tenant 202.</summary>
        static void Struktur(decimal b)
        {
            Neu("Mandanten", "ID", b + 201, "Name", "Vertrieb", "Art", "Vertrieb", "SchadenBerechtigung", 0);
            Neu("Mandanten", "ID", b + 202, "Name", "Andere", "Art", "Vertrieb");
            NeuerMitarbeiter(b + 1, "u" + b);
            NeuerMitarbeiter(b + 2);
            Neu("Mitarbeitermandant", "Mitarbeiter", b + 1, "Mandant", b + 201, "Eintritt", DateTime.Today.AddYears(-2));
            Neu("Mitarbeitermandant", "Mitarbeiter", b + 2, "Mandant", b + 202, "Eintritt", DateTime.Today.AddYears(-2));
            Neu("UserRollen", "Usernamen", b + 1, "Rollentypen", 41, "Mandanten", b + 201);
            NeuerKunde(b + 101, b + 1);
            NeuerKunde(b + 102, b + 2);
        }

        [Fact]
        public void Rechte_auf_Kunden_Personen_Vertraege_Schaeden_und_Gespraechsprotokolle()
        {
            Struktur(910000);
            NeuerVertrag(910301, 910101, 910201, "Vorschlag");
            Neu("SB_Schaden", "ID", 910501, "Vertrag", 910301);
            Neu("Gespraechsprotokoll", "ID", 910401, "Kunden", 910101, "Datum", DateTime.Now.AddDays(-1));
            Neu("Gespraechsprotokoll", "ID", 910402, "Kunden", 910101, "Datum", DateTime.Now.AddDays(-10));
            Neu("Gesellschaften", "ID", 910901, "Name", "Versicherer");

            Assert.Equal(Voll, AgentaHelper.GetBerechtigung("u910000", "KUNDEN", 910101));
            Assert.Equal(Berechtigungen.Keine, AgentaHelper.GetBerechtigung(910001, "KUNDEN", 910102));
            Assert.Equal(Voll, AgentaHelper.GetBerechtigung(910001, "PERSON", 910111));
            Assert.Equal(Voll, AgentaHelper.GetBerechtigung(910001, "VERTRAEGE", 910301));
            // the company of the contract lets claims take every right (SchadenBerechtigung 0)
            Assert.Equal(AgentaHelper.ALLE_BERECHTIGUNGEN, AgentaHelper.GetBerechtigung(910001, "SB_SCHADEN", 910501));
            // a record of the last 3 days may be deleted by others too; the older one of the same customer not
            var gp = AgentaHelper.GetBerechtigungen(910001, "GESPRAECHSPROTOKOLL", 910401, 910402);
            Assert.Equal(Voll | Berechtigungen.LoeschenFremd, gp[910401]);
            Assert.Equal(Voll, gp[910402]);
            Assert.Equal(Berechtigungen.Keine, AgentaHelper.GetBerechtigung("unbekannt", "KUNDEN", 910101));
            // the office role is one of the shipped role types (UserRollentypen) that give rights on companies
            Assert.Equal(Voll & ~(Berechtigungen.Loeschen | Berechtigungen.DokLoeschen), AgentaHelper.GetBerechtigung(910001, "GESELLSCHAFT", 910901));
        }

        [Fact]
        public void Rechte_kommen_bis_zum_Reset_aus_dem_Cache()
        {
            Struktur(910600);
            Assert.Equal(Berechtigungen.Keine, AgentaHelper.GetBerechtigung(910601, "Kunden", 910702));
            using (var c = ConnectionManager.GetConnection())
                c.ExecuteNonQuery("UPDATE Kunden SET Mitarbeiter2 = @MA WHERE ID = @ID", "@MA", 910601m, "@ID", 910702m);

            Assert.Equal(Berechtigungen.Keine, AgentaHelper.GetBerechtigung(910601, "Kunden", 910702));
            // the entity name in another case names the same entry
            Assert.Equal(Berechtigungen.Keine, AgentaHelper.GetBerechtigung(910601, "KUNDEN", 910702));
            AgentaHelper.ResetEntitaet("kunden", 910702);
            Assert.Equal(Voll & ~Berechtigungen.Loeschen, AgentaHelper.GetBerechtigung(910601, "Kunden", 910702));
        }
    }
}
