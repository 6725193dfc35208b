namespace Alnolin.DBSpecial.Vertraege;

/// <summary>
/// Ein Kommunikationsmedium.
/// </summary>
public readonly record struct Kommunikation(string Art, string Nummer);
