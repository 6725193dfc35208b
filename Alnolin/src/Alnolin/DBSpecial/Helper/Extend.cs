using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Hier stehen die ALNOLIN-Connection-Manager drin.
    /// </summary>
    public static class ConnectionManager
    {
        /// <summary>
        /// Wir erstellen ein DBConnection-Objekte. Default-Parameter. Es wird auf Basis der Web-Config Verbindung aufgebaut.
        /// </summary>
        /// <returns>Die aufgebaute Verbindung.</returns>  
        public static DbConnection GetConnection() => global::Allgemein.Verbindung.ConnectionManager.GetConnection();
    }
}

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Helper für Kunden-Transfer.
    /// </summary>
    public static class KundenTransferHelper
    {
        /// <summary>
        /// Es wird geprüft, ob die persoen die letzte des Kunden ist, von dem wir sie übertragen.
        /// </summary>
        /// <param name="conn">Verbindung zur Datenbank.</param>
        /// <param name="personenId">ID der zu prüfenden Person.</param>
        /// <param name="kundenId">ID des derzeitigen Kunden.</param>
        /// <param name="transaction">Die optionale Transaktion.</param>
        /// <returns>Wahr, falls letzte Person.</returns>
        public static bool LetztePerson(DbConnection conn, decimal personenId, decimal kundenId, DbTransaction? transaction = default)
        {
            // Counts the customer's links to every other person, so the person being moved is
            // excluded. A count of zero means no one else remains on the customer.
            var anz = conn.Execute("SELECT Count(kp.PersonID) FROM KundenPersonen AS kp WHERE kp.KundenID = @KundenID AND kp.PersonID != @PersonenID", transaction, "@KundenID", kundenId, "@PersonenID", personenId);
            int anzahl = 0;
            // A null result, or one whose text is not an integer, leaves the count at zero, and
            // the method then reports the person as the last one.
            if (anz is not null) int.TryParse(anz.ToString(), out anzahl);

            // Only an exact zero counts, so a customer with any other linked person returns false,
            // whether or not the checked person is linked at all.
            return anzahl == 0;
        }
    }
}

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Container für VKVS-Liste.
    /// </summary>
    public class VKVSContainer
    {
        /// <summary>
        /// Die Kundennummer.
        /// </summary>
        public decimal KID { get; set; }
        /// <summary>
        /// Die Vertragsnummer.
        /// </summary>
        public decimal VID { get; set; }
        /// <summary>
        /// Der Vertragsstatus.
        /// </summary>
        public string VS { get; set; }
    }
}
