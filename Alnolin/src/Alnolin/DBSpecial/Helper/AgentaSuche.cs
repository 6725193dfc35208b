using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Suchkriterien für die Mitarbeitersuche in der Nähe eines Kunden.
    /// </summary>
    public sealed class SuchMitarbeiter
    {
        /// <summary>
        /// Der Kunde, dessen Postleitzahl der Mittelpunkt der Suche ist.
        /// </summary>
        public decimal KundenID { get; set; }

        /// <summary>
        /// Sparte (Sparten.Nummer); -1 sucht nur mit spartenunabhängigen Punkten.
        /// </summary>
        public int Sparten_ID { get; set; } = -1;
    }

    /// <summary>
    /// Kunden- und Mitarbeitersuche mit Punkten.
    /// </summary>
    public class AgentaSuche
    {
        private const int MaxPunkte = 100;
        /// <summary>
        /// Für einen laufenden Direktvertrag in der gesuchten Sparte.
        /// </summary>
        private const int PunkteSparte = 20;
        private const double Erdradius = 6371.0;

        public List<(Kunde kunde, int punkte)> SucheKundenNN(SuchKunde suche, int anzahl) =>
            LadeKunden(KundenSuche.Suchen(suche)).Take(anzahl).ToList();

        public List<(Kunde kunde, int punkte)> SucheKundenRadius(SuchKunde suche, int minpunkte) =>
            LadeKunden(KundenSuche.Suchen(suche).Where(t => t.Punkte >= minpunkte).ToList()).ToList();

        /// <summary>
        /// Lädt die Treffer in einer Abfrage (über KundenPersonen); einen Treffer, den die Suche nur
        /// über Person.Kunden findet, gibt es dort nicht als Kunde, er fällt weg.
        /// </summary>
        private static IEnumerable<(Kunde kunde, int punkte)> LadeKunden(List<(decimal ID, int Punkte)> treffer)
        {
            var kunden = KundenHelper.GetKunden(treffer.Select(t => t.ID).ToArray()).ToDictionary(k => k.KID);
            return treffer.Where(t => kunden.ContainsKey(t.ID)).Select(t => (kunden[t.ID], t.Punkte));
        }

        /// <summary>
        /// Die anzahl nächsten Mitarbeiter mit der Entfernung in km, nächster zuerst.
        /// </summary>
        public List<(Mitarbeiter, int)> SucheMitarbeiterNN(SuchMitarbeiter suche, int anzahl) =>
            Entfernungen(suche).OrderBy(e => e.Km).ThenBy(e => e.ID).Take(anzahl)
                .Select(e => (MitarbeiterHelper.GetMitarbeiter(e.ID), e.Km)).ToList();

        /// <summary>
        /// Alle Mitarbeiter mit mindestens minpunkte Punkten, beste zuerst: 100 weniger die km,
        /// dazu PunkteSparte für einen laufenden Direktvertrag in der Sparte, höchstens 100.
        /// </summary>
        public List<(Mitarbeiter, int)> SucheMitarbeiterRadius(SuchMitarbeiter suche, int minpunkte)
        {
            var mitSparte = new HashSet<decimal>();
            if (suche.Sparten_ID != -1)
                foreach (var dv in Mitarbeiter.LadeDirektvertraege())
                    if (dv.Sparten.Any(s => s == "*" || int.TryParse(s, out int n) && n == suche.Sparten_ID))
                        mitSparte.Add(dv.MitarbeiterId);

            return Entfernungen(suche)
                .Select(e => (e.ID, Punkte: Math.Min(MaxPunkte, Math.Max(0, MaxPunkte - e.Km) + (mitSparte.Contains(e.ID) ? PunkteSparte : 0))))
                .Where(e => e.Punkte >= minpunkte).OrderByDescending(e => e.Punkte).ThenBy(e => e.ID)
                .Select(e => (MitarbeiterHelper.GetMitarbeiter(e.ID), e.Punkte)).ToList();
        }

        /// <summary>
        /// Luftlinie in ganzen km zwischen den Postleitzahlen des Kunden und der aktiven
        /// Mitarbeiter (Koordinaten aus Postleitzahlen); ohne Koordinaten keine Treffer.
        /// </summary>
        private static List<(decimal ID, int Km)> Entfernungen(SuchMitarbeiter suche)
        {
            using (var conn = ConnectionManager.GetConnection())
            {
                var kunde = conn.Fill("SELECT g.Breitengrad, g.Laengengrad FROM Kunden k JOIN Postleitzahlen g ON g.Postleitzahl = k.Postleitzahl WHERE k.ID = @KID", "@KID", suche.KundenID);
                if (kunde.Rows.Count == 0) return new List<(decimal, int)>();
                double breite = Convert.ToDouble(kunde.Rows[0]["Breitengrad"]), laenge = Convert.ToDouble(kunde.Rows[0]["Laengengrad"]);

                return conn.Fill("SELECT m.ID, g.Breitengrad, g.Laengengrad FROM Mitarbeiter m JOIN Postleitzahlen g ON g.Postleitzahl = m.Postleitzahl WHERE m.Status = 'Aktiv'")
                    .AsEnumerable()
                    .Select(r => (r.Field<decimal>("ID"), Km(breite, laenge, Convert.ToDouble(r["Breitengrad"]), Convert.ToDouble(r["Laengengrad"]))))
                    .ToList();
            }
        }

        /// <summary>
        /// Großkreisentfernung (Haversine), gerundet auf ganze km.
        /// </summary>
        private static int Km(double breite1, double laenge1, double breite2, double laenge2)
        {
            double rad(double grad) => grad * Math.PI / 180;
            double a = Math.Pow(Math.Sin(rad(breite2 - breite1) / 2), 2) +
                       Math.Cos(rad(breite1)) * Math.Cos(rad(breite2)) * Math.Pow(Math.Sin(rad(laenge2 - laenge1) / 2), 2);
            return (int)Math.Round(2 * Erdradius * Math.Asin(Math.Sqrt(a)));
        }
    }
}
