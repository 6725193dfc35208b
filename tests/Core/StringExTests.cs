/*
 * Checks a suffix-tree search for the longest common substring, and two edit distances. The Lcs
 * tree takes both texts joined by separators, with size1 marking where the first text ends.
 * buildSuffixTree must run before getLongestCommonSubstring. Console output is redirected so that
 * any write by either call shows up.
 */
using System;
using NORDEREN.Sys;
using Xunit;

namespace Tests.Core
{
    public class StringExTests
    {
        [Fact]
        public void Lcs_findet_den_laengsten_gemeinsamen_Teilstring()
        {
            // the recognition compares through it: nothing goes to the console
            var konsole = Console.Out;
            var ausgabe = new System.IO.StringWriter();
            Console.SetOut(ausgabe);
            // size1 = 7 spans "xabxac#", the first text plus its separator; the rest is the second
            // text closed by '$'.
            var baum = new Lcs { text = "xabxac#abcabxabcd$".ToCharArray(), size1 = 7 };
            baum.buildSuffixTree();
            Assert.Equal("abxa", baum.getLongestCommonSubstring());

            string gemeinsam = null;
            // The return value is the length, and the substring itself comes back through the ref
            // argument.
            Assert.Equal(10, StringEx.lcs("MUSTERMANN GMBH", "DIE MUSTERMANNGRUPPE", ref gemeinsam));
            Assert.Equal("MUSTERMANN", gemeinsam);
            // '#', '$' and characters above 255 are only characters here
            Assert.Equal(4, StringEx.lcs("A#1€$", "x#1€$y", ref gemeinsam));
            Assert.Equal("#1€$", gemeinsam);
            // When no character is shared, the result is 0 and an empty string, not null.
            Assert.Equal(0, StringEx.lcs("ABC", "XYZ", ref gemeinsam));
            Assert.Equal("", gemeinsam);
            Console.SetOut(konsole);
            // Empty captured output shows that neither call wrote to the console.
            Assert.Equal("", ausgabe.ToString());
        }

        [Fact]
        public void Editdistanzen()
        {
            Assert.Equal(3, StringEx.ukkonen("KITTEN", "SITTING", 1000));
            // With a limit of 1, the call returns 2, one past the limit, instead of the full
            // distance 3.
            Assert.Equal(2, StringEx.ukkonen("KITTEN", "SITTING", 1));
            // dld counts swapping the adjacent "EI" to "IE" as one edit, while ukkonen on the next
            // line counts it as two.
            Assert.Equal(1, StringEx.dld("MEIER", "MIEER"));
            Assert.Equal(2, StringEx.ukkonen("MEIER", "MIEER", 1000));
            Assert.Equal(3, StringEx.dld("KITTEN", "SITTING"));
        }
    }
}
