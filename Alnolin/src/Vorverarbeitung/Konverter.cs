using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace Vorverarbeitung
{
    /// <summary>
    /// Richtung einer Umwandlung: Import wandelt die Daten der Gesellschaft in die Alnolin-Form, Export zurück
    /// </summary>
    public enum Umwandlung
    {
        Import = 0,
        Export = 1,
    }

    /// <summary>
    /// Wandelt Policennummern je Gesellschaft (BaFin-Nummer) und Mandant um. Die Regeln (regulärer Ausdruck und Ersetzung)
    /// stehen je Bereich in der Tabelle Konvertierung und werden in ihrer Reihenfolge angewandt.
    /// </summary>
    public class Konverter
    {
        /// <summary>
        /// Der Bereich der Regeln
        /// </summary>
        public enum Bereich
        {
            Geldkonto = 0,
        }

        private readonly DataTable Regeln;

        private Konverter(DataTable Regeln)
        {
            this.Regeln = Regeln;
        }

        /// <summary>
        /// Lädt die Regeln eines Bereichs
        /// </summary>
        public static Konverter Konfiguriere(DbConnection con, Bereich bereich)
        {
            return new Konverter(con.Fill("SELECT Bafin, Mandanten, Sparte, Umwandlung, Muster, Ersetzung FROM Konvertierung WHERE Bereich = @Bereich ORDER BY Reihenfolge", "@Bereich", bereich.ToString()));
        }

        /// <summary>
        /// Wendet die Regeln der Gesellschaft an; Regeln ohne Mandant (Sparte) gelten für alle Mandanten (Sparten)
        /// </summary>
        public string Konvertiere(string Wert, decimal MandantenID, string BafinNr, string Sparte, Umwandlung Richtung)
        {
            foreach (DataRow r in Regeln.Rows)
            {
                if (r.Get("Bafin").Equali(BafinNr) && r.Get("Umwandlung").Equali(Richtung.ToString())
                    && (r.IsNull("Mandanten") || r.fd("Mandanten") == MandantenID) && (r.IsNull("Sparte") || r.Get("Sparte").Equali(Sparte)))
                {
                    Wert = Regex.Replace(Wert, r.Get("Muster"), r.Get("Ersetzung") ?? "", RegexOptions.IgnoreCase);
                }
            }

            return Wert;
        }
    }
}
