namespace Erkennung.Base
{
    /// <summary>
    /// Algorithmus für die Ermittlung des Speichens dürfen die Werte angepasst werden
    /// (z.B. Normierung).
    /// </summary>
    public interface IGewichte
    {
    }
}
