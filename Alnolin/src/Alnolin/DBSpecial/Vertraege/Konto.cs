namespace Alnolin.DBSpecial.Vertraege;

/// <summary>
/// Enthält Kontoinformationen.
/// </summary>
public readonly record struct Konto(string IBAN, string BIC, string Kreditinstitut = null, string Inhaber = null);
