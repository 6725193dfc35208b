using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Collections.Concurrent;
using System.Reflection;

using SimilaritySearch;

namespace Erkennung.Base
{
    public interface IQuery
    {
        void Skaliere(IGewichte g);
    }

    /// <summary>
    /// Restgewicht, normiert oder nicht...
    /// </summary>
    public abstract class Gewichtsvektor : IGewichte
    {
        /// <summary>
        /// Mindestens so viel muss gewichtsmäßig von 1.0f noch übrig bleiben
        /// nachdem alle Gewichtungsbedingungen angewendet wurden.
        /// Ist das nicht mehr der Fall, bleibt (bei normierter Ermittlung)
        /// die Suche nach einer Übereinstimmung erfolglos.
        /// Die behinhaltende Klasse muss die Anpassung im Konstruktor vornehmen.
        /// </summary>
        protected float MinimalesRestgewicht = 1.0f;

        /// <summary>
        /// Unterhalb dieser Grenze ist ein Kundenvergleich nicht möglich.
        /// </summary>
        public bool Erkennbar => (this.Restgewicht >= this.MinimalesRestgewicht);

        /// <summary>
        /// Von 1.0f bis 0.0f (auch negativ möglich), bestimmt wie viele Fakten
        /// aus der QBE einen Einfluß auf den Vergleichsalgorithmus haben.
        /// Nichts Beeinflußtes hat das Restgewicht von 1.0, Nichts Erkanntes von 0.0.
        /// </summary>
        public float Restgewicht { get; protected set; } = 1.0f;

        protected Gewichtsvektor() {}
        public abstract float Gewichte(Gewichtsvektor qbeWeights);

        /// <summary>
        /// Normierung auf eine Summe von 1.0f der Werte der
        /// Gewichtungsvektor-Eigenschaften des Anwendungsfalls.
        /// Verändert nicht das Restgewicht.
        /// </summary>
        public abstract void Normiere();
    }


    public abstract class Query : IQuery, IItem
    {

        /// <summary>
        /// Only ASCII letters and digits are kept by default; spaces, punctuation and umlauts are
        /// dropped.
        /// </summary>
        private static char[] Standardzeichenklasse = (
           "ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
           "abcdefghijklmnopqrstuvwxyz" + "0123456789").ToCharArray();
        /// <summary>
        /// "Normaler" Match.
        /// </summary>
        protected const float VOLLER_MATCH = 1.0f;

        /// <summary>
        /// "Normaler" Zonk.
        /// </summary>
        protected const float ZONK = 0.0f;

        private static bool USE_UKKONEN = true;

        protected Query() { }

        protected abstract Gewichtsvektor ErkenneI(Query q);

        public abstract void Skaliere(IGewichte g);

        /// <summary>
        /// Gibt es nach dem Bereinigen nichts mehr übrig, ist ein Ergebnis von
        /// Bereinigen(input) gleich null.
        /// </summary>
        /// <param name="input">Der potenziell zu bereinigende String.</param>
        /// <param name="AsciiAllowed">null: Standardzeichen. {}: nur Umlaute werden bereinigt.</param>
        /// <returns></returns>
        public static string Bereinigen(string input, char[] AsciiAllowed = null)
        {
            // Empty input maps to null, like input with no allowed characters, so callers never
            // see an empty string from here.
            if (String.IsNullOrEmpty(input))
                return null;

            // Wichtig: immer ALLE JE BENÖTIGTEN Umlaute & Co mitgeben... Punto.
            // das ist aber nicht NAUR "Umlaute und so", sondern alle Sonderzeichen, die
            // im Programm behalten werden sollen.
            var bitmap = AsciiAllowed == null ? DefaultBitmap : BuildBitmap(AsciiAllowed);

            // Compatibility decomposition runs only when a character above 255 occurs. That splits
            // such characters into a base letter plus combining marks, and the marks are then
            // filtered out. Latin-1 umlauts are at most 255, so they are not decomposed and are
            // simply dropped unless allowed.
            string norm = input.Any(c => c > 255)
                ? input.Normalize(NormalizationForm.FormKD)
                : input;

            // Character 255 itself is rejected by the strict comparison, even when it is listed in
            // the allowed set.
            int keepCount = norm.Count(c => c < 255 && ((bitmap[c >> 6] & (1UL << (c & 63))) != 0));

            if (keepCount == 0) return null;
            // When every character is allowed, the normalised string is returned as it is, without
            // building a copy.
            if (keepCount == norm.Length) return norm;

            // Projektion:
            return new string(norm
                .Where(c => c < 255 && ((bitmap[c >> 6] & (1UL << (c & 63))) != 0))
                .ToArray());
        }
        private static ulong[] BuildBitmap(char[] allowed)
        {
            // Four 64-bit words cover characters 0 to 255; c >> 6 picks the word and c & 63 the
            // bit.
            var bm = new ulong[256 >> 6];
            if (allowed.Length != 0)
            {
                foreach (var ch in allowed)
                    if (ch <= 255) bm[ch >> 6] |= 1UL << (ch & 63);
            }
            else
            {
                // Leere Menge: alle ASCII-Zeichen (0 bis 127) bleiben, nur Umlaute & Co entfallen.
                bm[0] = ulong.MaxValue;
                bm[1] = ulong.MaxValue;
            }
            return bm;
        }

        private static readonly ulong[] DefaultBitmap = BuildBitmap(Standardzeichenklasse);
        // Hilfsmethode zum Prüfen eines Zeichens gegen die Bitmap
        internal static bool IsAllowed(char c, ulong[] bitmap)
            => c < 255 && ((bitmap[c >> 6] & (1UL << (c & 63))) != 0);

        /// <summary>
        /// Mallus-Berechnung.
        /// </summary>
        /// <param name="fehlt">Wie viele Zeichen fehlen?</param>
        /// <returns>Der Mallus</returns>
        public static float Malus(int fehlt)
        {
            // Examples: 1 missing gives 0.05, 2 gives 0.10, 3 gives 0.20, 5 gives 0.40, and 11 or
            // more are capped at 1.0.
            return fehlt < 3 ? fehlt * 0.05f : Math.Min(0.1f + 0.1f * (fehlt - 2), 1.0f);


        }

        /// <summary>
        /// Match-Bewertung nach LCS.
        /// </summary>
        /// <param name="s1">Eigenschaft 1.</param>
        /// <param name="s2">Eigenschaft 2.</param>
        /// <returns>Ein Wert zwischen 1.0 (voller Match) und 0.0 (Null-Match).</returns>
        public static float MatchByLcs(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
                return VOLLER_MATCH;
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
                return ZONK;

            // Putting the ordinally greater string into s1 makes the result independent of
            // argument order; the s2 checks below depend on that.
            s1 = s1.ToUpperInvariant();
            s2 = s2.ToUpperInvariant();

            // Maling alignment instead of boolean flip
            if (string.Compare(s1, s2, StringComparison.Ordinal) < 0)
                (s1, s2) = (s2, s1);


            if (string.Equals(s1, s2, StringComparison.Ordinal))
                return VOLLER_MATCH;

            string lcs = null;

            int len = NORDEREN.Sys.StringEx.lcs(s1, s2, ref lcs);

            if (len == 0) return ZONK;

            if (s2.StartsWith(lcs, StringComparison.Ordinal) || s2.EndsWith(lcs, StringComparison.Ordinal))
            {
                // Substring am Rand: nur ein Malus für fehlende Zeichen
                int fehlt = Math.Max(s2.Length - len, s1.Length - len);
                return VOLLER_MATCH - Malus(fehlt);
            }
            else
            {
                // Substring in der Mitte: Malus in zwei Richtungen
                int vorn = s2.IndexOf(lcs, StringComparison.Ordinal);
                int hinten = s2.Length - vorn - len;
                // A match in the middle starts at 0.8 and never drops below 0.0. Example: 1
                // character in front and 1 behind give 0.8 - 0.05 - 0.05 = 0.70.
                return Math.Max(
                     0.8f
                    - Malus(vorn)
                    - Malus(hinten)
                    , 0.0f);
            }
        }

        /// <summary>
        /// Die Domäne ist Fehlertolerante Suche, aber keine Textähnlichkeit (auch wenn das irgendwie zum Teil gelingt).
        /// Hier soll es darum gehen, einen Match zu prüfen im Allgemeinstmöglichen Fall
        /// </summary>
        /// <param name="eigenerAspekt">Eigenschaft 1.</param>
        /// <param name="vorhandenerAspekt">Eigenschaft 2.</param>
        /// <returns>Ein Wert zwischen 1.0 (voller Match) und 0.0 (Null-Match).</returns>
        public static float MatchByDld(string eigenerAspekt, string vorhandenerAspekt)
        {
            if (string.IsNullOrEmpty(eigenerAspekt) && string.IsNullOrEmpty(vorhandenerAspekt))
                return VOLLER_MATCH;
            // Here only null counts as missing; an empty string against text goes on to the
            // distance and scores 1 - n/n = 0.0.
            if(eigenerAspekt is null || vorhandenerAspekt is null)
                return ZONK;

            eigenerAspekt = eigenerAspekt.ToUpperInvariant();
            vorhandenerAspekt = vorhandenerAspekt.ToUpperInvariant();

            // Normalising by the longer length keeps the result at or above 0.0 for plain edit
            // distances. Example: distance 2 over lengths 10 and 9 gives 1 - 2/10 = 0.8.
            float groesserString = Math.Max(eigenerAspekt.Length, vorhandenerAspekt.Length);
            float editDistance = 
                USE_UKKONEN
                ? NORDEREN.Sys.StringEx.ukkonen(eigenerAspekt, vorhandenerAspekt, 1000)
                : NORDEREN.Sys.StringEx.dld    (eigenerAspekt, vorhandenerAspekt);

            return (1.0f - (editDistance / groesserString));
        }


        // Cache für gemeinsame Basistypen, Tupel als Schlüssel
        private static readonly ConcurrentDictionary<(Type, Type), Type> commonBaseCache
            = new();

        private static readonly Lazy<ConcurrentDictionary<Type, Func<IGewichte>>> standardWeightFactories =
            new(() => GetStandardGewichtsFactories());

        private static Type GetCommonBaseCached(Type t1, Type t2) =>
            commonBaseCache.GetOrAdd((t1, t2), key => NORDEREN.Sys.Tools.GetCommonBaseClass(new[] { key.Item1, key.Item2 }));

        public static float Erkenne(Query q1, Query q2) => Erkenne(q1, q2, false);
        public static float Erkenne(Query q1, Query q2, bool normiere)
        {
            return ErkenneCore(q1, q2, normiere);
        }

        private static float ErkenneCore(Query q1, Query q2, bool normiere)
        {
            // This is reference equality, so the same object skips the weight lookup entirely.
            if (q1 == q2) return VOLLER_MATCH;

            // The weights come from the nearest common base class. An LGesellschaft compared with
            // a Gesellschaft therefore uses the Gesellschaft weights.
            Type commonBase = GetCommonBaseCached(q1.GetType(), q2.GetType());

            // A new weight object is created on every call, so Skaliere and Normiere never change
            // shared state.
            Gewichtsvektor? currentWeights = (Gewichtsvektor)GetStandardgewichte(commonBase);


            // Vorläufige Homogenisierung nur für Applikationsspezifische Facts, die NICHT die Verarbeitung aus der allgemeinen  
            // Query beeinflussen sollen: nur in der spezifischen Implementierung
            q1.Skaliere(currentWeights);
            q2.Skaliere(currentWeights);
            if (normiere)
            {
                currentWeights.Normiere();
                // With normalisation, a comparison whose remaining weight falls below the minimum
                // counts as no match before any matching is done.
                if (!currentWeights.Erkennbar)
                {
                    return ZONK;
                }
            }

            // Only q1 decides which comparison runs. The argument order therefore matters when the
            // two types differ.
            Gewichtsvektor newWeights = q1.ErkenneI(q2);
            return currentWeights.Gewichte(newWeights);
        }


        private static IEnumerable<Type> GetAllTypesFromLoadedAssemblies()
        {
            // Nur geladene Assemblies (AppDomain) durchsuchen – keine externen Pfade
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Falls einige Typen nicht geladen werden können → diese auslassen
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                foreach (var t in types)
                {
                    if (t != null)
                        yield return t;
                }
            }
        }

        /// <summary>
        /// Every loaded class with the attribute is registered once, on first use. Assemblies
        /// loaded later are only reached through the fallback in GetStandardgewichte.
        /// </summary>
        private static ConcurrentDictionary<Type, Func<IGewichte>> GetStandardGewichtsFactories()
        {
            var factories = new ConcurrentDictionary<Type, Func<IGewichte>>();

            foreach (var t in GetAllTypesFromLoadedAssemblies().Where(t => t.IsClass))
            {
                var factory = BuildFactory(t);

                if (factory != null)
                    factories[t] = factory;
            }

            return factories;
        }

        public static IGewichte GetStandardgewichte(Type queryType)
        {
            // Erster Versuch: schon vorhandenen Eintrag nutzen (thread-safe)
            if (standardWeightFactories.Value.TryGetValue(queryType, out var factory)
                && factory != null)
            {
                return factory();
            }

            // Optionaler Fallback: dynamisch ableiten
            factory = standardWeightFactories.Value.GetOrAdd(queryType, t =>
            {
                var dynamicFactory = BuildFactory(t);
                return dynamicFactory ?? throw new InvalidOperationException(
                    "Kein Standardgewichte-Attribut an " + t.Name);
            });

            if (factory == null)
                throw new InvalidOperationException(
                    "Kein Standardgewichte-Attribut an " + queryType.Name);

            return factory();
        }

        private static Func<IGewichte> BuildFactory(Type t)
        {
            var attr = t.GetCustomAttribute<GewichtsvektorAttribut>(inherit: true);
            return attr == null
                ? null
                : () => (IGewichte)Activator.CreateInstance(attr.GewichtsTyp);
        }


        public double Distance(IItem other) => Distance(other, false);
        public double Distance(IItem other, bool normiert)
        {
            if (other is Query otherq && this is Query thisq)
                return 1.0f - Erkenne(otherq, thisq, normiert);
            else
                throw new InvalidOperationException(
                    "Vergleich zwischen " + other.GetType().Name + " und " + this.GetType().Name + " nicht möglich!");
        }

        /// <summary>
        /// Liefert eine kurze, prüfungstaugliche Begründung des LCS-basierten Matches
        /// und stellt dabei sicher, dass das Ergebnis exakt mit MatchByLcs übereinstimmt.
        /// </summary>
        public static string ExplainMatchByLcs(string s1, string s2)
        {
            float auszug = MatchByLcs(s1, s2);

            string lsg;
            float erg;

            // 1. Grundfälle
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
            {
                erg = VOLLER_MATCH;
                lsg = $"Beide Zeichenketten sind leer → voller Match ({erg:0.0})";
            }
            else if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            {
                erg = ZONK;
                lsg = $"Eine der Zeichenketten ist leer → kein Match ({erg:0.0})";
            }
            else
            {
                s1 = s1.ToUpperInvariant();
                s2 = s2.ToUpperInvariant();

                // Maling alignment instead of boolean flip
                if (string.Compare(s1, s2, StringComparison.Ordinal) < 0)
                    (s1, s2) = (s2, s1);


                // Exakte Übereinstimmung
                if (string.Equals(s1, s2, StringComparison.Ordinal))
                {
                    erg = VOLLER_MATCH;
                    lsg = $"Zeichenketten sind identisch → voller Match ({erg:0.0})";
                }
                else
                {
                    // 2. LCS berechnen
                    string gemeinsam = null;
                    int lcs = NORDEREN.Sys.StringEx.lcs(s1, s2, ref gemeinsam);

                    if (lcs == 0)
                    {
                        erg = ZONK;
                        lsg = $"Kein gemeinsamer Teilstring gefunden → kein Match ({erg:0.0})";
                    }
                    else if (s2.StartsWith(gemeinsam,  StringComparison.Ordinal) ||
                             s2.EndsWith(gemeinsam,    StringComparison.Ordinal))
                    {
                        int fehlt = Math.Max(s2.Length - lcs, s1.Length - lcs);
                        float malus = Malus(fehlt);
                        erg = VOLLER_MATCH - malus;
                        lsg = $"Längster gemeinsamer Substring ('{gemeinsam}') am Rand → " +
                              $"fehlende Zeichen: {fehlt}, Malus = {malus:0.##} → Match = {erg:0.##}";
                    }
                    else
                    {
                        // 3. Substring in der Mitte
                        int vorn   = s2.IndexOf(gemeinsam, StringComparison.Ordinal);
                        int hinten = s2.Length - vorn - lcs;

                        float malusVorn   = Malus(vorn);
                        float malusHinten = Malus(hinten);
                        erg = Math.Max(0.8f - malusVorn - malusHinten, 0.0f);

                        lsg = $"Längster gemeinsamer Substring ('{gemeinsam}') in der Mitte → " +
                              $"vorn fehlen {vorn} Zeichen (Malus = {malusVorn:0.##}), " +
                              $"hinten {hinten} Zeichen (Malus = {malusHinten:0.##}) → " +
                              $"Match = {erg:0.##}";
                    }
                }
            }

            // Sicherheitsprüfung, falls im Hauptcode gedreht wurde
            if (Math.Abs(auszug - erg) > 1e-4f)
                throw new InvalidOperationException(
                    $"Abweichung vom Originalergebnis: erwartet {erg:0.###}, erhalten {auszug:0.###}");

            return lsg;
        }

        /// <summary>
        /// Liefert eine prüfungstaugliche Begründung analog zur Numerik-Erklärung ExplainMatchByLcs,
        /// und stellt sicher, dass Bereinigen(input) identisch bleibt.
        /// </summary>
        public static string ExplainBereinigen(string input, char[] AsciiAllowed = null)
        {
            string ausgabe = Bereinigen(input, AsciiAllowed);

            // Rekonstruktion des Algorithmus (ohne ihn zu ändern)
            string loesung = null;
            List<string> erklaerung = new List<string>();

            if (string.IsNullOrEmpty(input))
            {
                erklaerung.Add("Eingabe ist leer oder null → Ergebnis = null");
            }
            else
            {
                var bitmap = AsciiAllowed == null ? DefaultBitmap : BuildBitmap(AsciiAllowed);

                // 1) Normierung (nur wenn nötig)
                string norm = input.Any(c => c > 255)
                    ? input.Normalize(NormalizationForm.FormKD)
                    : input;

                if (!ReferenceEquals(norm, input))
                    erklaerung.Add("Zeichen über 255 gefunden → Eingabe wurde normalisiert (FormKD)");

                // 2) Prüfung, ob erlaubte Zeichen vorhanden sind
                int keepCount = norm.Count(c => IsAllowed(c, bitmap));

                if (keepCount == 0)
                {
                    erklaerung.Add("Keine erlaubten Zeichen vorhanden → Ergebnis = null");
                }
                else if (keepCount == norm.Length)
                {
                    erklaerung.Add("Alle Zeichen sind erlaubt → Eingabe bleibt unverändert");
                    loesung = norm;
                }
                else
                {
                    erklaerung.Add($"{keepCount} von {norm.Length} Zeichen sind erlaubt → unerlaubte Zeichen werden entfernt");
                    loesung = new string(norm.Where(c => IsAllowed(c, bitmap)).ToArray());
                    erklaerung.Add($"Ergebnis: '{loesung ?? String.Empty}'");
                }
            }

            // Both the explanation and Bereinigen give null for empty results, so this compares
            // like with like.
            if (ausgabe != loesung)
                throw new InvalidOperationException(
                    $"Abweichung vom Originalergebnis: erwartet '{ausgabe}', rekonstruiert '{loesung}'.");

            return string.Join(" ", erklaerung);
        }
    }

        [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class GewichtsvektorAttribut : Attribute
    {
        public GewichtsvektorAttribut(Type GewichtsTyp) => this.GewichtsTyp = GewichtsTyp;
        public Type GewichtsTyp { get; }
    }
}
