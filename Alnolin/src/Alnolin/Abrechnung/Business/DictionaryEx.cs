/*
 * Adds a lookup that returns null for a missing key instead of throwing, so lookups in nested
 * dictionaries can be chained with ?. and end in null at the first missing level.
 */
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Business
{
  public static class DictionaryEx
  {
    public static U NullDef<T, U>(this Dictionary<T, U> d, T Key) where U : class
    {
      U Konto;
      if (d.ContainsKey(Key))
        Konto = d[Key];
      else
        Konto = null;
      return Konto;
    }
  }
}
