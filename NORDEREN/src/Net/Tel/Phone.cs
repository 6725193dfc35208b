using System;
using System.Text.RegularExpressions;

namespace NORDEREN.Net.Tel {
    public class Phone {
        /// <summary>
        /// "0171 1234567" gives "+491711234567" (12 digits). "0049 30 123" gives "+4930123" (7
        /// digits), so null.
        /// </summary>
        public static string ToE164(string input, string defaultCountryCode = "49") {
            if(string.IsNullOrWhiteSpace(input)) return null;

            // 1. Alles außer Ziffern und führendem + entfernen; die Verkehrsausscheidungsziffer "(0)" nach der Ländervorwahl fällt weg
            var cleaned = Regex.Replace(input.Replace("(0)", ""), @"[^\d+]", "");

            // 2. Wenn ein + nicht vorne steht, entfernen
            cleaned = Regex.Replace(cleaned, @"(?<=.)\+", "");

            // 3. Wenn mit 00 beginnt, ersetze durch +
            if(cleaned.StartsWith("00"))
                cleaned = "+" + cleaned.Substring(2);

            // 4. Wenn kein + vorne, füge + + defaultCountryCode ein
            if(!cleaned.StartsWith("+")) {
                // The leading zeros of the national prefix are dropped before the country code is
                // added.
                cleaned = cleaned.TrimStart('0');
                cleaned = "+" + defaultCountryCode + cleaned;
            }

            // 5. Prüfe auf gültiges Format (+ gefolgt von mindestens 8 und maximal 15 Ziffern)
            if(!Regex.IsMatch(cleaned, @"^\+\d+$")) return null;

            // A lone "+" already failed the pattern above.
            int digits = cleaned.Length - 1; // nur die Ziffern zählen, nicht das +
            if(digits < 8 || digits > 15) return null;

            return cleaned;
        }
    }
}
