/*
 * Parses a formula string into a tree of Knoten by recursive descent (BaueBaum) and evaluates that
 * tree for a value of x (Berechne). Parsing keeps one shared cursor, pos, which each grammar
 * method advances. Each method calls the next more tightly binding one, and Atom calls back into
 * Vergleich for parentheses and function arguments. Berechne resolves names only at evaluation
 * time, through the parallel lists KonstantenNamen and KonstantenWerte, so the tree can be
 * evaluated again after those lists change. QFunction builds on both steps: it treats every name
 * as a constant, fills the constants with random values and checks whether the ratio of two
 * formulas stays fixed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NORDEREN.Sys;

namespace NORDEREN.Mathematik
{
    /// <summary>
    /// Ein Knoten des Rechenbaums, den Formelparser.BaueBaum aus einer Formel erzeugt.
    /// </summary>
    public class Knoten
    {
        /// <summary>
        /// Zahl is read only for Zahl nodes; Name serves text literals, names, operators and
        /// functions alike.
        /// </summary>
        internal Knotenart Art;
        internal double Zahl;
        /// <summary>
        /// Operator, Funktions- oder Konstantenname, oder der Text eines Textliterals
        /// </summary>
        internal string Name;
        /// <summary>
        /// Starts empty so Platzhalter can walk leaves without null checks; operator nodes hold one
        /// child (unary minus) or two.
        /// </summary>
        internal Knoten[] Kinder = new Knoten[0];
    }

    internal enum Knotenart { Zahl, Text, Name, Operator, Funktion }

    /// <summary>
    /// Zerlegt eine Formel in einen Rechenbaum und berechnet ihn.
    /// Grammatik (von schwach nach stark bindend):
    ///   Vergleich := Summe { ("=" | "==" | "&lt;&gt;" | "≠" | "&lt;" | "&gt;" | "≤" | "≥") Summe }   wahr = 1, falsch = 0
    ///   Summe     := Produkt { ("+" | "-") Produkt }
    ///   Produkt   := Vorzeichen { ("*" | "/") Vorzeichen }
    ///   Vorzeichen:= ("+" | "-") Vorzeichen | Potenz
    ///   Potenz    := Atom [ "^" Vorzeichen ]                 rechtsassoziativ
    ///   Atom      := Zahl | Text | Name | Name "(" Vergleich { ";" Vergleich } ")" | "(" Vergleich ")"
    /// Zahlen werden mit Dezimalpunkt geschrieben (883.74, 1e4), Texte in "…" oder '…'. Ein Name ist eine der
    /// KonstantenNamen (ohne Beachtung der Groß-/Kleinschreibung, die letzte gewinnt), sonst x, die Variable
    /// von Berechne; jeder andere Name ist ein Platzhalter. Die Werte der Konstanten sind Texte in der
    /// aktuellen Kultur (12,5) oder invariant (12.5). Vergleiche mit einem Text vergleichen Texte.
    /// </summary>
    public class Formelparser
    {
        /// <summary>
        /// Parallel to KonstantenWerte: Konstante finds an index in this list and reads the value
        /// at the same index of the other.
        /// </summary>
        public List<string> KonstantenNamen { get; set; } = new List<string>();
        public List<string> KonstantenWerte { get; set; } = new List<string>();

        private readonly string Formel;
        /// <summary>
        /// Read position in Formel, advanced by Lies, Atom and the Ende property; Fehler reports it
        /// as pos + 1.
        /// </summary>
        private int pos;

        /// <summary>
        /// Funktionen mit ihrer Anzahl an Argumenten
        /// </summary>
        private static readonly Dictionary<string, int> Funktionen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "abs", 1 }, { "sqrt", 1 }, { "exp", 1 }, { "ln", 1 }, { "log", 1 }, { "floor", 1 }, { "ceiling", 1 },
            { "round", 2 }, { "min", 2 }, { "max", 2 }, { "if", 3 }
        };

        /// <summary>
        /// Lies takes the first entry that matches, so two-character operators must come before
        /// their one-character prefixes, or "a&lt;=b" would read "&lt;" and then fail on "=".
        /// </summary>
        private static readonly string[] Vergleiche = { "==", "<>", "<=", ">=", "=", "≠", "<", ">", "≤", "≥" };

        public Formelparser(string Formel)
        {
            // A null formula becomes empty, so BaueBaum reports error 3 instead of failing on
            // null.
            this.Formel = Formel ?? "";
        }

        /// <summary>
        /// Baut den Rechenbaum der Formel. Syntaxfehler werfen eine BJException "Fehler Nummer …".
        /// </summary>
        public Knoten BaueBaum()
        {
            // Resetting pos lets BaueBaum be called more than once on the same instance.
            pos = 0;
            Knoten k = Vergleich();
            // Ende skips trailing whitespace; anything else left over, as in "2 3", is error 1 at
            // the '3'.
            if (Ende) return k;
            throw Fehler(1, "Unerwartetes Zeichen '" + Formel[pos] + "'");
        }

        private BJException Fehler(int Nummer, string Text)
        {
            return new BJException(string.Format("Fehler Nummer {0}: {1} an Position {2} in der Formel '{3}'", Nummer, Text, pos + 1, Formel));
        }

        /// <summary>
        /// Getting this property moves pos past whitespace, which is how Lies and Atom skip blanks
        /// before each token.
        /// </summary>
        private bool Ende
        {
            get
            {
                while (pos < Formel.Length && char.IsWhiteSpace(Formel[pos])) pos++;
                return pos >= Formel.Length;
            }
        }

        /// <summary>
        /// Liest eines der Zeichen, wenn es als nächstes kommt.
        /// </summary>
        private string Lies(params string[] Zeichen)
        {
            if (Ende) return null;
            // Matches only when every character of s follows at pos; a shorter remainder of Formel
            // compares unequal.
            string z = Zeichen.FirstOrDefault(s => string.CompareOrdinal(Formel, pos, s, 0, s.Length) == 0);
            if (z != null) pos += z.Length;
            return z;
        }

        private static Knoten Operator(string Name, params Knoten[] Kinder)
        {
            return new Knoten { Art = Knotenart.Operator, Name = Name, Kinder = Kinder };
        }

        private Knoten Vergleich()
        {
            Knoten k = Summe();
            // The loop builds left-nested nodes, so comparisons chain: "1<2<3" is (1<2)<3, which
            // is 1<3 and gives 1.
            for (string op; (op = Lies(Vergleiche)) != null; ) k = Operator(op, k, Summe());
            return k;
        }

        private Knoten Summe()
        {
            Knoten k = Produkt();
            // Left-nested as well: "1-2-3" is (1-2)-3 = -4.
            for (string op; (op = Lies("+", "-")) != null; ) k = Operator(op, k, Produkt());
            return k;
        }

        private Knoten Produkt()
        {
            Knoten k = Vorzeichen();
            for (string op; (op = Lies("*", "/")) != null; ) k = Operator(op, k, Vorzeichen());
            return k;
        }

        /// <summary>
        /// The sign sits above Potenz in the grammar, so "-2^2" becomes -(2^2) = -4, and a unary
        /// "+" adds no node.
        /// </summary>
        private Knoten Vorzeichen()
        {
            string op = Lies("+", "-");
            if (op == null) return Potenz();
            Knoten k = Vorzeichen();
            return op == "+" ? k : Operator(op, k);
        }

        private Knoten Potenz()
        {
            Knoten k = Atom();
            // The exponent is parsed by Vorzeichen, which re-enters Potenz, so "2^3^2" is 2^9 =
            // 512 and "2^-1" is allowed.
            return Lies("^") != null ? Operator("^", k, Vorzeichen()) : k;
        }

        private Knoten Atom()
        {
            if (Ende) throw Fehler(3, "Unerwartetes Ende der Formel");
            // Kept so errors can point back at the token's start and so the token's text can be
            // cut out.
            int start = pos;
            char c = Formel[pos];
            if (Lies("(") != null)
            {
                Knoten k = Vergleich();
                if (Lies(")") == null) throw Fehler(2, "')' erwartet");
                return k;
            }
            if (c == '"' || c == '\'')
            {
                // There is no escape sequence: the text ends at the next quote of the same kind,
                // so '"' can stand inside '…'.
                int ende = Formel.IndexOf(c, pos + 1);
                if (ende < 0) throw Fehler(6, "Text ohne schließendes " + c);
                pos = ende + 1;
                return new Knoten { Art = Knotenart.Text, Name = Formel.Substring(start + 1, ende - start - 1) };
            }
            if (char.IsDigit(c) || c == '.')
            {
                while (pos < Formel.Length && (char.IsDigit(Formel[pos]) || Formel[pos] == '.')) pos++;
                // Exponent nur, wenn eine Ziffer folgt: 1e4, 2.5E-3
                if (pos < Formel.Length && (Formel[pos] == 'e' || Formel[pos] == 'E'))
                {
                    // 'e' is consumed only when digits follow (with an optional sign); otherwise
                    // it stays unread, and "2e" ends in error 1 at 'e'.
                    int e = pos + 1;
                    if (e < Formel.Length && (Formel[e] == '+' || Formel[e] == '-')) e++;
                    if (e < Formel.Length && char.IsDigit(Formel[e]))
                        for (pos = e; pos < Formel.Length && char.IsDigit(Formel[pos]); ) pos++;
                }
                double Zahl;
                // Digits and dots are gathered greedily, so "1.2.3" is cut out whole and fails
                // here.
                if (!double.TryParse(Formel.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out Zahl))
                {
                    // Moves pos back so the message points at the number's first character.
                    pos = start;
                    throw Fehler(7, "Ungültige Zahl");
                }
                return new Knoten { Art = Knotenart.Zahl, Zahl = Zahl };
            }
            if (char.IsLetter(c) || c == '_')
            {
                while (pos < Formel.Length && (char.IsLetterOrDigit(Formel[pos]) || Formel[pos] == '_')) pos++;
                string Name = Formel.Substring(start, pos - start);
                // A name without "(" stays unresolved in the tree; Berechne decides later whether
                // it is a constant, x or a placeholder.
                if (Lies("(") == null) return new Knoten { Art = Knotenart.Name, Name = Name };
                int Anzahl;
                if (!Funktionen.TryGetValue(Name, out Anzahl))
                {
                    pos = start;
                    throw Fehler(4, "Unbekannte Funktion '" + Name + "'");
                }
                var Argumente = new List<Knoten> { Vergleich() };
                while (Lies(";") != null) Argumente.Add(Vergleich());
                if (Lies(")") == null) throw Fehler(2, "')' erwartet");
                // The count is checked only after the closing parenthesis, so "min(1)" fails with
                // error 5, not error 2.
                if (Argumente.Count != Anzahl) throw Fehler(5, string.Format("'{0}' erwartet {1} Argument(e)", Name, Anzahl));
                // Lowercased so Berechne's switch matches "ABS" or "Max" as well.
                return new Knoten { Art = Knotenart.Funktion, Name = Name.ToLowerInvariant(), Kinder = Argumente.ToArray() };
            }
            throw Fehler(1, "Unerwartetes Zeichen '" + c + "'");
        }

        /// <summary>
        /// Berechnet den Baum mit den Konstanten und dem Wert x der Variablen x. Ein Platzhalter wirft eine
        /// BJException, eine Konstante ohne Zahlenwert eine FormatException; round wirft bei zu vielen
        /// Stellen eine OverflowException oder ArgumentOutOfRangeException("digits").
        /// </summary>
        public double Berechne(Knoten k, double x)
        {
            // Operator nodes match no case here and fall through to the code after the switch.
            switch (k.Art)
            {
                case Knotenart.Zahl: return k.Zahl;
                case Knotenart.Text: return Zahlenwert(k.Name);
                case Knotenart.Name:
                    string Wert;
                    // Constants are checked first, so a constant named x hides the variable.
                    if (Konstante(k.Name, out Wert)) return Zahlenwert(Wert);
                    if (string.Equals(k.Name, "x", StringComparison.OrdinalIgnoreCase)) return x;
                    throw new BJException("Platzhalter sind hier nicht erlaubt!");
                case Knotenart.Funktion:
                    // All arguments are evaluated first, so both branches of "if" are computed
                    // even though only one is returned.
                    double[] a = k.Kinder.Select(n => Berechne(n, x)).ToArray();
                    switch (k.Name)
                    {
                        case "abs": return Math.Abs(a[0]);
                        case "sqrt": return Math.Sqrt(a[0]);
                        case "exp": return Math.Exp(a[0]);
                        case "ln": return Math.Log(a[0]);
                        case "log": return Math.Log10(a[0]);
                        case "floor": return Math.Floor(a[0]);
                        case "ceiling": return Math.Ceiling(a[0]);
                        case "round": return Math.Round(a[0], Convert.ToInt32(a[1]), MidpointRounding.AwayFromZero);
                        case "min": return Math.Min(a[0], a[1]);
                        case "max": return Math.Max(a[0], a[1]);
                        // The remaining function is "if": any nonzero condition, NaN included,
                        // picks the second argument.
                        default: return a[0] != 0 ? a[1] : a[2];
                    }
            }
            // Only unary minus has a single child.
            if (k.Kinder.Length == 1) return -Berechne(k.Kinder[0], x);
            double l, r;
            // Only direct Text children switch to a text comparison. Compare's sign becomes l and
            // r is 0, so the switch below works unchanged: "'abc' < 'abd'" gives a negative l and
            // the result 1.
            if (Vergleiche.Contains(k.Name) && k.Kinder.Any(n => n.Art == Knotenart.Text))
            {
                l = string.Compare(Text(k.Kinder[0], x), Text(k.Kinder[1], x), StringComparison.OrdinalIgnoreCase);
                r = 0;
            }
            else
            {
                l = Berechne(k.Kinder[0], x);
                r = Berechne(k.Kinder[1], x);
            }
            switch (k.Name)
            {
                case "+": return l + r;
                case "-": return l - r;
                case "*": return l * r;
                case "/": return l / r;
                case "^": return Math.Pow(l, r);
                case "=": case "==": return l == r ? 1 : 0;
                case "<>": case "≠": return l != r ? 1 : 0;
                case "<": return l < r ? 1 : 0;
                case ">": return l > r ? 1 : 0;
                case "<=": case "≤": return l <= r ? 1 : 0;
                // Covers ">=" and "≥".
                default: return l >= r ? 1 : 0;
            }
        }

        private bool Konstante(string Name, out string Wert)
        {
            // FindLastIndex makes the last of several equal names win.
            int i = KonstantenNamen.FindLastIndex(n => string.Equals(n, Name, StringComparison.OrdinalIgnoreCase));
            Wert = i < 0 ? null : KonstantenWerte[i];
            return i >= 0;
        }

        /// <summary>
        /// Ein Wert als Text, für Vergleiche mit einem Textliteral
        /// </summary>
        private string Text(Knoten k, double x)
        {
            string Wert;
            if (k.Art == Knotenart.Text) return k.Name;
            if (k.Art == Knotenart.Name && Konstante(k.Name, out Wert)) return Wert;
            return Berechne(k, x).ToString(CultureInfo.CurrentCulture);
        }

        private static double Zahlenwert(string Wert)
        {
            double d;
            // The current culture is tried first, so "12,5" parses under a German culture; "12.5"
            // fails there and is then read invariantly.
            if (double.TryParse(Wert, NumberStyles.Float, CultureInfo.CurrentCulture, out d) || double.TryParse(Wert, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw new FormatException(string.Format("'{0}' ist kein Zahlenwert.", Wert));
        }

        private static void Platzhalter(Knoten k, List<string> Namen)
        {
            // Every name except x is collected once, whatever its case, keeping the first spelling
            // seen.
            if (k.Art == Knotenart.Name && !string.Equals(k.Name, "x", StringComparison.OrdinalIgnoreCase) && !Namen.Contains(k.Name, StringComparer.OrdinalIgnoreCase)) Namen.Add(k.Name);
            foreach (Knoten n in k.Kinder) Platzhalter(n, Namen);
        }

        /// <summary>
        /// Der Faktor Ausgang / Eingang zweier Formeln mit Platzhaltern: eine Zahl (mit Dezimalpunkt), wenn er für
        /// alle Werte der Platzhalter gleich ist, sonst die Formel "(Ausgang)/(Eingang)". Die Platzhalter erhalten
        /// dazu mehrmals zufällige Werte, x ist 0.
        /// </summary>
        public static string QFunction(string Eingang, string Ausgang)
        {
            var ein = new Formelparser(Eingang);
            var aus = new Formelparser(Ausgang);
            Knoten kEin = ein.BaueBaum(), kAus = aus.BaueBaum();
            var Namen = new List<string>();
            Platzhalter(kEin, Namen);
            Platzhalter(kAus, Namen);
            // Both parsers share one list object, so values assigned below reach both trees at
            // once.
            ein.KonstantenNamen = aus.KonstantenNamen = Namen;
            // Seeding with the name count makes the same pair of formulas always draw the same
            // values.
            var Zufall = new Random(Namen.Count);
            double Faktor = double.NaN;
            for (int i = 0; i < 8; i++)
            {
                // 6 * NextDouble() - 2 lies in [-2, 4), so each value falls between 0.01 and
                // 10000; "R" in the current culture is a form Zahlenwert reads back under that
                // culture.
                ein.KonstantenWerte = aus.KonstantenWerte = Namen.Select(n => Math.Pow(10, 6 * Zufall.NextDouble() - 2).ToString("R", CultureInfo.CurrentCulture)).ToList();
                double q = aus.Berechne(kAus, 0) / ein.Berechne(kEin, 0);
                // For "a" and "1000*a" every ratio is 1000, giving "1000"; for "a" and "a+1" the
                // ratio changes between draws, giving "(a+1)/(a)".
                if (double.IsNaN(q) || double.IsInfinity(q) || i > 0 && Math.Abs(q - Faktor) > 1e-9 * Math.Abs(Faktor))
                    return "(" + Ausgang + ")/(" + Eingang + ")";
                Faktor = q;
            }
            // The invariant culture writes a decimal point, as in "0.001".
            return ((decimal)Faktor).ToString(CultureInfo.InvariantCulture);
        }
    }
}
