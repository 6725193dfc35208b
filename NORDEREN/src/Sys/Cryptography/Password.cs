namespace NORDEREN.Sys.Cryptography {
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Gesalzener Hash eines Passworts (PBKDF2 mit SHA-256). Gespeichert werden nur Hash und Salt.
    /// </summary>
    public class Password {
        public byte[] Hash { get; }
        public string Salt { get; }

        /// <param name="Klartext">Das Passwort</param>
        /// <param name="Salt">Ein gespeichertes Salt zum Nachrechnen, oder null für ein neues</param>
        public Password(string Klartext, string Salt) {
            if (Salt == null) {
                byte[] zufall = new byte[16];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(zufall);
                Salt = Convert.ToBase64String(zufall);
            }
            this.Salt = Salt;
            using (var kdf = new Rfc2898DeriveBytes(Klartext, Encoding.UTF8.GetBytes(Salt), 10000, HashAlgorithmName.SHA256))
                Hash = kdf.GetBytes(32);
        }
    }
}
