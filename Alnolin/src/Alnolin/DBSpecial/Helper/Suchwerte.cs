using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnolin.DBSpecial.Helper
{
	internal static class Suchwerte
	{
		// Mögliche Trennzeichen in Telefonnummern/Nummerfeldern
		private static readonly string[] Trennzeichen = new[]
		{
			" ", "+", "-", "/", "\\", "(", ")", ".", ",", ";", ":", "\t", "\r", "\n"
		};



		// -----------------------------
		// C# NORMIERER (PARAMETER)
		// -----------------------------

		/// <summary>
		/// Diese Funktion bereinigt die übergebenen Suchwerte-Liste von Sonderzeichen.
		/// </summary>
		/// <param name="werte"></param>
		/// <param name="norm"></param>
		public static void Bereinige(List<string> werte, Func<string, string> norm)
		{
			// The norm function runs first, then empty results are dropped, then duplicates are
			// removed. For example, " 0171-1 ", "01711" and "--" with Telefon become just "01711".
			var bereinigt = werte
				.Select(norm)
				.Where(w => w.Length > 0)
				.Distinct()
				.ToArray();

			// The list is changed in place, so the caller's reference sees the cleaned values.
			werte.Clear();
			werte.AddRange(bereinigt);
		}



		// -----------------------------
		// C# NORMIERER
		// -----------------------------

		/// <summary>
		/// Diese Funktion bereinigt einen Telefonnummer-String in der C# von Sonderzeichen.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string Telefon(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return string.Empty;

			// Only digits are kept. "+49 (171) 123" becomes "49171123", so a leading + or 0 prefix
			// is not unified.
			return new string(value.Where(char.IsDigit).ToArray());
		}

		/// <summary>
		/// Diese Funktion bereinigt einen Telefonnummer-String in der C# von Sonderzeichen und gibt davon die letzten der angegebenen Anzahl Zeichen zurück.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string TelefonSuffix(string value, int minLaenge)
		{
			var phone = Telefon(value);

			// Numbers shorter than minLaenge give an empty string, which Bereinige then drops.
			if (phone.Length < minLaenge)
				return string.Empty;

			// This takes the last minLaenge digits. "0171 1234567" with 7 gives "1234567".
			return phone.Substring(phone.Length - minLaenge);
		}

		/// <summary>
		/// Diese Funktion bereinigt einen PLZ-String in der C# von Sonderzeichen.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string Plz(string value)
		{
			// Postcodes are cleaned the same way as phone numbers, keeping digits only.
			return Telefon(value);
		}


		/// <summary>
		/// Diese Funktion bereinigt einen Email-String in der C# von Leerzeichen davor und danach.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string Email(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return string.Empty;

			return value.Trim();
		}

		/// <summary>
		/// Diese Funktion bereinigt einen Nummer-String in der C# von Sonderzeichen.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string Nummer(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return string.Empty;

			// Unlike Telefon, letters are kept here. "AB-12/3" becomes "AB123".
			return new string(value.Where(char.IsLetterOrDigit).ToArray());
		}

		/// <summary>
		/// Diese Funktion bereinigt einen String in der C# von Leerzeichen davor und danach.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string Text(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return string.Empty;

			return value.Trim();
		}



		// -----------------------------
		// SQL NORMIERER (EXPRESSIONS)
		// -----------------------------

		/// <summary>
		/// Gibt einen SQL-Ausdruck zurück, der einen (Ziffern-)String normalisiert.
		/// </summary>
		/// <param name="expr"></param>
		/// <returns></returns>
		public static string SqlDigits(string expr)
		{
			// In SQL this only removes the Trennzeichen and does not remove every non-digit like
			// Telefon does. A letter in the column therefore stays in the comparison value.
			return SqlRemoveChars(expr);
		}
		/// <summary>
		/// Gibt einen SQL-Ausdruck zurück, der einen (Buchstaben- + Ziffern-)String normalisiert.
		/// </summary>
		/// <param name="expr"></param>
		/// <returns></returns>
		public static string SqlAlphaNum(string expr)
		{
			return SqlRemoveChars(expr);
		}
		/// <summary>
		/// Diese Funktion bereinigt einen Email-String im SQL von Leerzeichen davor und danach.
		/// </summary>
		/// <param name="expr"></param>
		/// <returns></returns>
		public static string SqlEmail(string expr)
		{
			return $"LTRIM(RTRIM(ISNULL({expr}, N'')))";
		}

		/// <summary>
		/// Diese Funktion entfernt Leerzeichen und führt Nullwerte auf den "" Wert zurück.
		/// </summary>
		/// <param name="expr"></param>
		/// <returns></returns>
		private static string SqlRemoveChars(string expr)
		{
			// NULL becomes an empty string first, so the REPLACE chain never returns NULL and an
			// empty column matches no non-empty search value.
			var result = $"LTRIM(RTRIM(ISNULL({expr}, N'')))";

			// einzelne Sonderzeichen ersetzen
			foreach (var ch in Trennzeichen)
			{
				// Each separator wraps the expression in another REPLACE, giving 14 levels of
				// nesting. Quotes are doubled so the literal stays valid. expr itself is inserted
				// as it is and must be a column or expression, not user input.
				result = $"REPLACE({result}, N'{ch.Replace("'", "''")}', N'')";
			}

			return result;
		}
	}
}
