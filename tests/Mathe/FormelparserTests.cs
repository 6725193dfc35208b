/*
 * Evaluates formulas with Formelparser through Rechne, covering precedence, constants,
 * comparisons, functions, error reporting and QFunction. Rechne registers constants, builds the
 * tree and evaluates it for x.
 */
using System;
using System.Collections.Generic;
using NORDEREN.Mathematik;
using NORDEREN.Sys;
using Xunit;

namespace Tests.Mathe
{
    public class FormelparserTests
    {
        static double Rechne(string formel, double x = 0, params string[] konstanten)
        {
            var p = new Formelparser(formel);
            // konstanten alternates name and value, and an odd count throws at konstanten[i + 1].
            for (int i = 0; i < konstanten.Length; i += 2)
            {
                p.KonstantenNamen.Add(konstanten[i]);
                p.KonstantenWerte.Add(konstanten[i + 1]);
            }
            return p.Berechne(p.BaueBaum(), x);
        }

        [Fact]
        public void Rangfolge_Vorzeichen_Potenz_und_Variable()
        {
            // 4^2 = 16, 3 * 16 = 48, 48 / 8 = 6, 2 + 6 = 8, and 8 - -1 = 9.
            Assert.Equal(9, Rechne("2 + 3 * 4 ^ 2 / 8 - -1"));
            // Powers group from the right: 3^2 = 9, then 2^9 = 512.
            Assert.Equal(512, Rechne("2^3^2"));
            // The power binds tighter than the sign: -(2^2) = -4.
            Assert.Equal(-4, Rechne("-2^2"));
            Assert.Equal(12, Rechne("(1 + 2) * x", 4));
            Assert.Equal(10000, Rechne("1e4"));
        }

        [Fact]
        public void Konstanten_Vergleiche_und_Funktionen()
        {
            // Werte in deutscher oder invarianter Schreibweise, die zuletzt genannte Konstante gilt
            Assert.Equal(49.38, Rechne("Beitrag * 0.04", 0, "Beitrag", "1", "BEITRAG", "1234,5"), 10);
            // Comparisons yield 1 or 0, so with 1234.5 the result is 1 * 10 + 0 * 5 = 10; "≥" is
            // accepted.
            Assert.Equal(10, Rechne("(Beitrag ≥ 1000) * 10 + (Beitrag < 1000) * 5", 0, "Beitrag", "1234.5"));
            Assert.Equal(1, Rechne("Beitrag = 1234.5", 0, "Beitrag", "1234,5"));
            // Text compares without regard to case, and both double and single quotes delimit
            // strings.
            Assert.Equal(1, Rechne("Art = \"EAP\"", 0, "Art", "eap"));
            Assert.Equal(0, Rechne("Art <> 'EAP'", 0, "Art", "EAP"));
            // Function arguments are separated by semicolons, so "2.345" is read with a decimal
            // point.
            Assert.Equal(2.35, Rechne("round(2.345; 2)"));
            Assert.Equal(100, Rechne("min(Beitrag; 100)", 0, "Beitrag", "1234,5"));
            Assert.Equal(3, Rechne("if(x > 1; 2; 3)", 1));
        }

        [Fact]
        public void Fehler_die_die_Provisionsformel_erkennt()
        {
            foreach (var f in new[] { "2 +", "(1 + 2", "foo(1)", "max(1)", "2 # 3" })
                Assert.StartsWith("Fehler Nummer ", Assert.Throws<BJException>(() => Rechne(f)).Message);
            Assert.Equal("Platzhalter sind hier nicht erlaubt!", Assert.Throws<BJException>(() => Rechne("Unbekannt * 2")).Message);
            // A text constant used in arithmetic raises FormatException, not BJException.
            Assert.Throws<FormatException>(() => Rechne("Art * 2", 0, "Art", "EAP"));
            Assert.Equal("digits", Assert.Throws<ArgumentOutOfRangeException>(() => Rechne("round(1; 20)")).ParamName);
        }

        [Fact]
        public void QFunction_gibt_konstanten_Faktor_oder_Quotientenformel()
        {
            // Two constant factors give their ratio, 0.03 / 0.04 = 0.75; otherwise a quotient
            // formula is returned.
            Assert.Equal("0.75", Formelparser.QFunction("BEITRAG*0.04", "BEITRAG*0.03"));
            Assert.Equal("(BEITRAG*0.03 + 5)/(BEITRAG*0.04)", Formelparser.QFunction("BEITRAG*0.04", "BEITRAG*0.03 + 5"));
        }
    }
}
