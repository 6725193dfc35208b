/*
 * One search hit: the value found, two score parts and reasons.
 */
using System.Collections.Generic;

namespace Alnolin.DBSpecial.Helper;

public sealed record Suchtreffer<T>(T Wert, int Basispunkte, int Kontextpunkte, IReadOnlyList<string> Gruende)
{
    /// <summary>
    /// Recomputed on each read, e.g. 30 plus 5 gives 35.
    /// </summary>
    public int Punkte => Basispunkte + Kontextpunkte;
}
