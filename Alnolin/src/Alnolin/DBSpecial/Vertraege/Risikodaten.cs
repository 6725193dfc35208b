namespace Alnolin.DBSpecial.Vertraege
{
    /// <summary>
    /// Risikodaten eines Antragstellers.
    /// </summary>
    public sealed record Risikodaten()
    {
        /// <summary>
        /// decimal.MinValue marks a size that has not been set, so a real height of zero
        /// centimetres can still be told apart from a missing one.
        /// </summary>
        private decimal groesse = decimal.MinValue;
        /// <summary>
        /// Weight uses the same decimal.MinValue marker for "not set", kept apart from a real value
        /// of zero kilograms.
        /// </summary>
        private decimal gewicht = decimal.MinValue;
        /// <summary>
        /// Raucher oder nicht.
        /// </summary>
        public bool Raucher { get; set; }

        /// <summary>
        /// Größe in Zentimetern.
        /// </summary>
        public decimal Groesse { get => groesse; set => groesse = value; }

        /// <summary>
        /// Gewicht in Kilogram.
        /// </summary>
        public decimal Gewicht { get => gewicht; set => gewicht = value; }

        /// <summary>
        /// Erlernter Beruf, freier Text.
        /// </summary>
        public string? ErlernterBeruf { get; set; }

        /// <summary>
        /// Der Schulabschluss laut Freitexttabelle-Stammdaten.
        /// </summary>
        public Schulabschluesse? Schulabschluss { get; set; }

        /// <summary>
        /// Konstruktor zum Annehmen der Risikodaten.
        /// </summary>
        /// <param name="Raucher">Nichtraucher oder Raucher?</param>
        /// <param name="Groesse">Die Größe des Versicherten in Zentimetern.</param>
        /// <param name="Gewicht">Das Gewicht des Versicherten in Kilogram.</param>
        /// <param name="ErlernterBeruf">Erlernter Beruf.</param>
        /// <param name="Schulabschluss">Schulabschluss des Versicherten.</param>
        public Risikodaten(bool Raucher, decimal Groesse, decimal Gewicht, string? ErlernterBeruf, Schulabschluesse? Schulabschluss)
            : this()
        {
            // The parameters share the property names, so each assignment needs the this. prefix
            // to write the property rather than the parameter itself.
            this.Raucher = Raucher;
            // Size and weight are passed through unchecked, so a caller can hand decimal.MinValue
            // straight in and the value stays marked as not set.
            this.Groesse = Groesse;
            this.Gewicht = Gewicht;
            this.ErlernterBeruf = ErlernterBeruf;
            this.Schulabschluss = Schulabschluss;
        }
    }
}
