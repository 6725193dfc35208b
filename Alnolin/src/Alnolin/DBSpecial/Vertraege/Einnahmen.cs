namespace Alnolin.DBSpecial.Vertraege;

/// <summary>
/// Enthält einnahmeseitige Informationen über eine Person.
/// </summary>
public sealed record Einnahmen
{
    /// <summary>
    /// decimal.MinValue means no income recorded, which keeps it distinct from a real zero.
    /// </summary>
    public decimal Bruttoeinkommen { get; set; } = decimal.MinValue;

    public Einnahmen()
    { }

    public Einnahmen(decimal bruttoeinkommen) => Bruttoeinkommen = bruttoeinkommen;
}
