namespace NORDEREN.DATEV {
    /// <summary>
    /// Stellt die möglichen Datentypen dar, die mit DCommand-Objekte erstellt werden können.
    /// </summary>
    public enum DatevTyp {
        Betrag = 1,
        Text = 2,
        Zahl = 3,
        Zahl2 = 4,
        Zahl6 = 5,
        Konto = 6,
        Datum = 7,
        Datum8 = 8
    }
}
