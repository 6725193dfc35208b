/*
 * Decodes quoted-printable and Base64 text, including encoded words of the form
 * "=?charset?X?text?=". The static Decode splits a string into space-separated tokens and decodes
 * each through DecodeSingleToken. That method either follows an encoded word's specifier or
 * guesses the scheme with Create, which tries the QuotedPrintable check before the Base64 one. The
 * decoded tokens are then joined again. Each subclass turns its bytes into text with
 * TargetEncoding, and a subclass falls back to UTF-8 when it is given none.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace NORDEREN.Text
{
    public abstract class TransferEncoding
    {
        protected Encoding TargetEncoding = Encoding.UTF8;
        /// <summary>
        /// Result cache for QuotedPrintable.Decode; it stays null until the first decode.
        /// </summary>
        protected string DecodedString = null;
        public readonly string EncodedString;

        protected internal TransferEncoding(string EncodedString, Encoding TargetEncoding)
        {
            this.TargetEncoding = TargetEncoding;
            this.EncodedString = EncodedString;
        }

        public abstract string Decode();

        /// <summary>
        /// Returns the text between a leading "=?" and the next '?', e.g. "=?utf-8?Q?abc?=" gives
        /// "utf-8". It returns null for an empty string, for one without the "=?" prefix, and for
        /// one with no second '?'.
        /// </summary>
        public static string ExtractEncodingName(string WithEncoding)
        {
            string res = null;
            if (!string.IsNullOrEmpty(WithEncoding))
            {
                WithEncoding = WithEncoding.Trim();
                if (WithEncoding.StartsWith("=?"))
                {
                    // The search starts at 2, so the '?' of "=?" itself is not found.
                    int p = WithEncoding.IndexOf('?', 2);
                    if (p >= 0)
                        res = WithEncoding.Substring(2, p - 2);
                }
            }
            return res;
        }

        /// <summary>
        /// True only when the named charset is one Encoding.GetEncoding accepts.
        /// </summary>
        public bool EncodingNameSpecified(string WithEncoding)
        { return ExtractEncoding(WithEncoding) != null; }

        /// <summary>
        /// Returns the single char between the two '?' that follow the charset. For "=?utf-8?B?..."
        /// q is 5, so cs[7] and cs[9] must be '?', and cs[8] gives "B".
        /// </summary>
        public static string ExtractTransferEncodingSpecifier(string EncodedString)
        {
            string res = ExtractEncodingName(EncodedString);
            if (res != null)
            {
                int q = res.Length;
                string cs = EncodedString.Trim();
                if ((cs[q + 2] == '?') && (cs[q + 4] == '?')) return cs[q + 3].ToString(); 
            }
            return null;
        }

        /// <summary>
        /// An unknown charset name makes GetEncoding throw ArgumentException, which is caught, so
        /// the result is null.
        /// </summary>
        public static Encoding ExtractEncoding(string WithEncoding)
        {
            string encname = ExtractEncodingName(WithEncoding);
            if (!string.IsNullOrEmpty(encname))
            {
                try
                {
                    return Encoding.GetEncoding(encname);
                }
                catch (ArgumentException)
                { }
            }
            return null;
        }

        /// <summary>
        /// The QuotedPrintable check runs first, so any string with '=' followed by two hex digits
        /// is treated as quoted-printable. When neither check passes, the result is null.
        /// </summary>
        public static TransferEncoding Create(string EncodedString, 
            Encoding CharacterEncoding = null)
        {
            if (QuotedPrintable.Valid(EncodedString))
                return new QuotedPrintable(EncodedString, CharacterEncoding);
            else
                if (Base64.Valid(EncodedString))
                    return new Base64(EncodedString, CharacterEncoding);
            return null;
        }

        /// <summary>
        /// Only uppercase A–F count, so "=3d" is not seen as an escape.
        /// </summary>
        protected static bool IsHexChar(char p)
        {
            if (((p >= 'A') && (p <= 'F'))
                || ((p >= '0') && (p <= '9')))
                return true;
            return false;
        }

        /// <summary>
        /// Example: "=?utf-8?Q?abc?=" is trimmed, Substring(8) leaves "Q?abc?=", the specifier and
        /// its '?' are dropped to give "abc?=", and the trailing "?=" is removed, leaving "abc".
        /// Without a charset name the string comes back untrimmed.
        /// </summary>
        public static string RemoveEncodingSpec(string EncodedString)
        {
            if (string.IsNullOrEmpty(EncodedString)) return EncodedString;
            string encName = ExtractEncodingName(EncodedString);
            string s = EncodedString;
            if (encName != null)
            {
                s = s.Trim().Substring(encName.Length + 3);
                if (s[1] == '?')
                    s = s.Substring(2);
                if (s.EndsWith("?="))
                    s = s.Substring(0, s.Length - 2);
            }
            return s;
        }

        public static string Decode(string EncodedString, Encoding CharacterEncoding,
            bool TestForEncoding)
        {
            if (string.IsNullOrEmpty(EncodedString)) return EncodedString;
            string[] toks = TransferEncoding.Tokenize(EncodedString);
            StringBuilder sb = new StringBuilder(EncodedString.Length);
            bool wasEncoded = false, lastEncoded = false;
            for (int i = 0; i < toks.Length; ++i)
            {
                bool tokwasEncoded;
                string decodedSegment = DecodeSingleToken(toks[i], CharacterEncoding, TestForEncoding
                    , out  tokwasEncoded);
                // The space between two encoded words belongs to neither (RFC 2047); every other
                // space stays.
                if (i > 0 && !(lastEncoded && tokwasEncoded)) sb.Append(' ');
                lastEncoded = tokwasEncoded;
                wasEncoded |= tokwasEncoded;
                sb.Append(decodedSegment);
            }
            // When no token was decoded, the caller gets its own string back rather than the
            // rebuilt one.
            if (wasEncoded)
                return sb.ToString();
            return EncodedString;
        }
        private static string DecodeSingleToken(string EncodedToken, 
            Encoding CharacterEncoding, bool TestForEncoding, out bool TokenWasEncoded)
        {
            TokenWasEncoded = false;
            if (string.IsNullOrEmpty(EncodedToken)) return EncodedToken;
            Encoding enc = CharacterEncoding;
            if (TestForEncoding)
            {
                Encoding tenc = ExtractEncoding(EncodedToken);
                // Only an encoded word "=?charset?Q?...?=" or "=?charset?B?...?=" is decoded, the
                // way its specifier says; any other word is plain text, even one like "Test" that
                // reads as Base64.
                string art = ExtractTransferEncodingSpecifier(EncodedToken);
                // No specifier means the token is not an encoded word.
                if (art == null) return EncodedToken;
                EncodedToken = TransferEncoding.RemoveEncodingSpec(EncodedToken);
                // A caller-given encoding wins over the charset named in the token.
                enc = CharacterEncoding ?? tenc;
                TokenWasEncoded = true;
                // In a Q word "_" stands for a space.
                return art.ToUpperInvariant() == "B" ? new Base64(EncodedToken, enc).Decode()
                    : new QuotedPrintable(EncodedToken.Replace('_', ' '), enc).Decode();
            }
            // Without TestForEncoding, the scheme is guessed from the token's content alone.
            TransferEncoding trc = TransferEncoding.Create(EncodedToken, enc);
            if (trc == null) return EncodedToken;
            TokenWasEncoded = true;
            return trc.Decode();
        }


        /// <summary>
        /// Looks up the encoding by name, so an unknown name throws. Tokens are then decoded by
        /// guessing the scheme.
        /// </summary>
        public static string Decode(string EncodedString, string Zeichensatz)
        {
            if (string.IsNullOrEmpty(EncodedString)) return EncodedString;
            Encoding enc = Encoding.GetEncoding(Zeichensatz);
            return TransferEncoding.Decode(EncodedString, enc, false);
        }

        /// <summary>
        /// With no encoding given, decoding uses the charset named in an encoded word, or UTF-8
        /// when there is none.
        /// </summary>
        public static string Decode(string EncodedString, bool TestForEncoding = false)
        {
            return TransferEncoding.Decode(EncodedString, null, TestForEncoding);
        }

        public static string Decode(string EncodedString, Encoding CharacterEncoding)
        {
            return TransferEncoding.Decode(EncodedString,  CharacterEncoding, false);
        }

        /// <summary>
        /// "?==?" marks two encoded words written without a space; inserting one splits them, e.g.
        /// "=?a?Q?x?==?a?Q?y?=" gives two tokens. Consecutive spaces give empty tokens, which
        /// DecodeSingleToken returns unchanged.
        /// </summary>
        public static string[] Tokenize(string MultipleChiffre)
        {
            return MultipleChiffre.Replace("?==?", "?= =?").Split(
                new char[] { ' ' });
        }

        /// <summary>
        /// Collects each lazily matched "=?...?=" group and drops the text between groups. If there
        /// are none, the whole string is the only element.
        /// </summary>
        public static string[] AlternativeTokenize(string MultipleChiffre)
        {
            MatchCollection mc = Regex.Matches(MultipleChiffre, @"=\?.+?\?=");
            if (mc.Count == 0) return new string[] { MultipleChiffre };
            List<string> strl = new List<string>(mc.Count);
            foreach (Match m in mc)
                strl.Add(m.Value);
            return strl.ToArray();          
        }
    }

    public class QuotedPrintable : TransferEncoding
    {
        public static string Decode(string EncodedString, Encoding Zeichensatz)
        {
            if (string.IsNullOrEmpty(EncodedString)) return EncodedString;
            QuotedPrintable Converter = new QuotedPrintable(EncodedString, Zeichensatz);
            return Converter.Decode();
        }

        public static string Decode(string EncodedString, string Zeichensatz)
        {
            if (string.IsNullOrEmpty(EncodedString)) return EncodedString;
            Encoding enc = Encoding.GetEncoding(Zeichensatz);
            return Decode(EncodedString, enc);
        }

        /// <summary>
        /// With TestForEncoding, takes the charset from the header and strips the header before
        /// decoding. Here '_' is not turned into a space.
        /// </summary>
        public static string Decode(string EncodedString, bool TestForEncoding = false)
        {
            Encoding CharacterEncoding = null;
            if (TestForEncoding)
                CharacterEncoding = TransferEncoding.ExtractEncoding(EncodedString);
            return QuotedPrintable.Decode(TestForEncoding ? TransferEncoding.RemoveEncodingSpec(EncodedString)
                                                                : EncodedString,
                            CharacterEncoding ?? Encoding.UTF8);           
        }

        protected internal QuotedPrintable(string EncodedString, Encoding Zeichensatz = null)
            : base(EncodedString, Zeichensatz ?? Encoding.UTF8) { }

        /// <summary>
        /// Decodes once; later calls return the cached text.
        /// </summary>
        public override string Decode()
        {
            if (DecodedString != null) return DecodedString;
            DecodedString = DecodeQuotedPrintable(this.EncodedString);
            return this.DecodedString;
        }

        /// <summary>
        /// States: 1 plain text, 2 after '=', 3 after the first hex digit, 4 group complete, 5
        /// expecting the next '='. A run of complete groups is decoded as one byte sequence, so
        /// characters of any length ("=E2=82=AC") and mixed runs ("=3D=C3=A4") come out whole.
        /// A soft line break ("=" at the end of a line) is dropped. Any other broken sequence is
        /// copied out literally.
        /// </summary>
        private string DecodeQuotedPrintable(string input)
        {
            int i = 0;
            int zustand = 1;
            // Decoded output so far; currentEncodedChar holds the pending run of "=XX" groups.
            string ret = "";
            string currentEncodedChar = "";
            bool fertig = false;
            // Appends the pending chars literally and returns to plain text.
            Action AddEverything = () =>
            {
                ret += currentEncodedChar;
                currentEncodedChar = "";
                zustand = 1;
            };
            while (!fertig)
            {
                if (i >= input.Length)
                {
                    fertig = true;
                    continue;
                }
                switch (zustand)
                {
                    default:
                        continue;
                    case 1:
                        if (input[i] == '=')
                        {
                            currentEncodedChar += input[i++];
                            zustand = 2;
                        }
                        else
                            ret += input[i++];
                        continue;
                    case 2:
                        if (TransferEncoding.IsHexChar(input[i]))
                        {
                            currentEncodedChar += input[i++];
                            zustand = 3;
                        }
                        else if (input[i] == '\r' || input[i] == '\n')
                        {
                            // The soft line break is dropped; a run of groups goes on after it.
                            currentEncodedChar = currentEncodedChar.Remove(currentEncodedChar.Length - 1);
                            // CRLF skips both chars; a lone CR or LF skips one.
                            i += input[i] == '\r' && i + 1 < input.Length && input[i + 1] == '\n' ? 2 : 1;
                            zustand = 5;
                        }
                        else
                            AddEverything();
                        continue;
                    case 3:
                        if (TransferEncoding.IsHexChar(input[i]))
                        {
                            currentEncodedChar += input[i++];
                            zustand = 4;
                        }
                        else
                            AddEverything();
                        continue;
                    case 4:
                        // Moves on without consuming a char, so state 5 examines the char after
                        // the group.
                        zustand = 5;
                        continue;
                    case 5:
                        break;
                }
                // Another '=' continues the run. Otherwise the whole run is decoded at once, e.g.
                // "=C3=A4b" gives "ä" in UTF-8. The 'b' is not consumed here, so state 1 copies it
                // next.
                if (input[i] == '=')
                {
                    currentEncodedChar += "=";
                    i++;
                    zustand = 2;
                }
                else
                {
                    ret += DecodeChar(currentEncodedChar);
                    currentEncodedChar = "";
                    zustand = 1;
                }

            }
            // A final "=" is a soft line break too: the text ends without a line break (RFC 2045).
            if (zustand == 2)
            {
                currentEncodedChar = currentEncodedChar.Remove(currentEncodedChar.Length - 1);
                zustand = 5;
            }
            // Complete groups left at the end are decoded; a partial one is appended raw.
            return ret + (zustand >= 4 ? DecodeChar(currentEncodedChar) : currentEncodedChar);
        }

        /// <summary>
        /// B is a run of "=XX" triples, one byte each. ++i*3-2 picks the two digits after each '=':
        /// for "=C3=A4" it reads Substring(1,2) "C3", then Substring(4,2) "A4".
        /// </summary>
        private string DecodeChar(string B)
        {
            byte[] bytes = new byte[B.Length / 3];
            int i = 0;
            while (i < bytes.Length)
                bytes[i] = byte.Parse(B.Substring(++i * 3 - 2, 2), System.Globalization.NumberStyles.HexNumber);

            return TargetEncoding.GetString(bytes);
        }


        /// <summary>
        /// True as soon as some '=' has two uppercase hex digits after it. The bound i &lt;
        /// s.Length - 2 makes sure both chars exist.
        /// </summary>
        internal static bool Valid(string EncodedString)
        {
            string s = RemoveEncodingSpec(EncodedString);
            int i = 0;
            while ((i = s.IndexOf('=', i)) >= 0)
            {
                if ((i < s.Length - 2)
                    && TransferEncoding.IsHexChar(s[i+1]) && TransferEncoding.IsHexChar(s[i+2]))
                    return true;
                ++i;
            }
            return false;
        }
    }

    public class Base64 : TransferEncoding
    {
        /// <summary>
        /// Not cached. Convert.FromBase64String throws FormatException on text that is not Base64.
        /// </summary>
        public override string Decode()
        {
 
            byte[] byteArray = Convert.FromBase64String(EncodedString);
            string res = TargetEncoding.GetString(byteArray);     
            return res;
        }

        /// <summary>
        /// Rejects "===" and any char outside the Base64 alphabet. It then requires the stripped
        /// length to be a multiple of 4 and a decode attempt to succeed, e.g. "abcd" passes.
        /// </summary>
        internal static bool Valid(string EncodedString)
        {
            string s = TransferEncoding.RemoveEncodingSpec(EncodedString);
            if (s.IndexOf("===") >= 0) return false;
            foreach (char c in EncodedString)
                if (((c < 'A') || (c > 'Z'))
                    && ((c < 'a') || (c > 'z'))
                    && ((c < '0') || (c > '9'))
                    && (c != '+') && (c != '/') && (c != '='))
                    return false;
            bool res = false;
            if (s.Length % 4 == 0)
            {
                try
                {
                    byte[] byteArray = Convert.FromBase64String(EncodedString);
                    res = true;
                }
                catch (Exception) { }
            }
            return res;
        }

        protected internal Base64(string EncodedString, Encoding Zeichensatz = null)
            : base(EncodedString, Zeichensatz ?? Encoding.UTF8) { }
    }
}
