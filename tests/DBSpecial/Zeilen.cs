using System;
using System.Linq;
using Allgemein.Verbindung;
using NORDEREN.DB;

namespace Tests.DBSpecial
{
    /// <summary>Inserts the rows a DBSpecial test needs (each test uses its own ID range).</summary>
    static class Zeilen
    {
        /// <summary>INSERT INTO tabelle with column/value pairs as parameters; returns @@IDENTITY (for the DMS tables).</summary>
        public static decimal Neu(string tabelle, params object[] spaltenUndWerte)
        {
            var spalten = Enumerable.Range(0, spaltenUndWerte.Length / 2).Select(i => (string)spaltenUndWerte[2 * i]).ToArray();
            var parameter = spaltenUndWerte.Select((w, i) => i % 2 == 0 ? "@" + w : w).ToArray();
            using (var c = ConnectionManager.GetConnection())
            {
                var id = c.Execute($"INSERT INTO {tabelle} ({string.Join(", ", spalten)}) VALUES ({string.Join(", ", spalten.Select(s => "@" + s))}); SELECT @@IDENTITY", parameter);
                return id is DBNull || id == null ? 0 : Convert.ToDecimal(id);
            }
        }

        /// <summary>An employee, optionally with a login name (Usernamen.ID = employee ID).</summary>
        public static void NeuerMitarbeiter(decimal id, string username = null, string status = "Aktiv", string plz = null)
        {
            Neu("Mitarbeiter", "ID", id, "Name", "Name" + id, "Vorname", "Vorname" + id, "Nummer", "M" + id, "Eintrittsdatum", DateTime.Today.AddYears(-1),
                "Status", status, "Taetigkeit", "Vertrieb", "Postleitzahl", plz);
            if (username != null) Neu("Usernamen", "ID", id, "MAID", id, "Username", username);
        }

        /// <summary>A customer with one linked person (KundenPersonen and Person.Kunden).</summary>
        public static void NeuerKunde(decimal id, decimal mitarbeiter, string name = "Name", string vorname = "Vorname", string plz = "10115")
        {
            Neu("Kunden", "ID", id, "Nummer", "K" + id, "Strasse", "Hauptstr.", "Hausnummer", "5", "Postleitzahl", plz, "Ort", "Berlin", "Typ", 1, "Mitarbeiter", mitarbeiter);
            NeuePerson(id + 10, id, name, vorname);
        }

        public static void NeuePerson(decimal id, decimal kunde, string name, string vorname)
        {
            Neu("Person", "ID", id, "Name", name, "Vorname", vorname, "PersonArt", 1, "Kunden", kunde);
            Neu("KundenPersonen", "KundenID", kunde, "PersonID", id);
        }

        /// <summary>A contract of the customer with a status valid today.</summary>
        public static void NeuerVertrag(decimal id, decimal kunde, decimal mandant, string status)
        {
            Neu("Vertraege", "ID", id, "Kunden", kunde, "Mandanten", mandant);
            Neu("Vertragsstatus", "Vertraege", id, "Status", status, "Datum", DateTime.Today.AddYears(-1), "GueltigBis", new DateTime(9999, 12, 31));
        }

        /// <summary>A document attached to a record under the relation name.</summary>
        public static void NeuesDokument(string relation, decimal pointer, bool signiert)
        {
            var dok = Neu("DMS_Dokument", "Bezeichnung", relation, "Signiert", signiert ? 1 : 0);
            Neu("DMS_Relation", "Dokument", dok, "Relation", relation, "Pointer", pointer, "Erstellt", DateTime.Now.AddDays(-1));
        }
    }
}
