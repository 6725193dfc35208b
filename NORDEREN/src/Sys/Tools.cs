namespace NORDEREN.Sys {
    using System;
    using System.Linq;
    using System.Security.Cryptography;

    public static class Tools {
        /// <summary>
        /// Die nächste Klasse, von der alle <paramref name="Typen"/> erben (object, wenn es keine engere gibt).
        /// </summary>
        public static Type GetCommonBaseClass(Type[] Typen) {
            Type basis = Typen[0];
            while (basis != null && !Typen.All(t => basis.IsAssignableFrom(t)))
                basis = basis.BaseType;
            return basis ?? typeof(object);
        }

        /// <summary>
        /// Ohne 0/O, 1/l/I, damit es sich abtippen lässt.
        /// </summary>
        const string Passwortzeichen = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

        /// <summary>
        /// Ein zufälliges Passwort aus <paramref name="Laenge"/> Buchstaben und Ziffern.
        /// </summary>
        public static string GeneratePassword(int Laenge) {
            byte[] zufall = new byte[Laenge];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(zufall);
            return new string(zufall.Select(b => Passwortzeichen[b % Passwortzeichen.Length]).ToArray());
        }

        /// <summary>
        /// Byteweiser Vergleich; null ist nur null gleich.
        /// </summary>
        public static bool IsEqual(this byte[] a, byte[] b) => a == null ? b == null : b != null && a.SequenceEqual(b);
    }
}
