namespace Alnolin.DBSpecial.Vertraege;

/// <summary>
/// Steuerinformationen über den Versicherungsnehmer
/// </summary>
public sealed record Steuer
{
    /// <summary>Steuer-Identifikationsnummer (kann NULL sein).</summary>
    public string TIN { get; set; }

    /// <summary>Flag, ob der Nehmer kirchensteuerpflichtig ist.</summary>
    public bool Kirche { get; set; }

    /// <summary>Konfession des Nehmers (kann NULL sein).</summary>
    public string Konfession { get; set; }

    /// <summary>Steuerklasse des Nehmers (kann NULL sein).</summary>
    public int? Klasse { get; set; }

    /// <summary>
    /// All four fields stay unset: the strings and Klasse stay null and Kirche stays false.
    /// </summary>
    public Steuer()
    { }

    /// <param name="tin">Steuer-Identifikationsnummer (kann NULL sein).</param>
    /// <param name="kirche">Flag, ob der Nehmer kirchensteuerpflichtig ist.</param>
    /// <param name="konfession">Konfession des Nehmers (kann NULL sein).</param>
    /// <param name="klasse">Steuerklasse des Nehmers (kann NULL sein).</param>
    public Steuer(string tin, bool kirche, string konfession, int? klasse)
    {
        // Null is stored as given for tin, konfession and klasse; nothing is checked.
        TIN = tin;
        Kirche = kirche;
        Konfession = konfession;
        Klasse = klasse;
    }
}
