namespace NORDEREN.Sys {
    using System;
    using System.Collections.Generic;

    public static class ExceptionEx {
        /// <summary>
        /// Typ und Meldung der Exception und ihrer InnerExceptions, höchstens <paramref name="Tiefe"/> Ebenen.
        /// </summary>
        /// <param name="Trenner">Zwischen den Ebenen; null ist Environment.NewLine</param>
        public static string Info(this Exception e, int Tiefe = int.MaxValue, string Trenner = null) {
            var ebenen = new List<string>();
            for (; e != null && ebenen.Count < Tiefe; e = e.InnerException)
                ebenen.Add(e.GetType().FullName + ": " + e.Message);
            return string.Join(Trenner ?? Environment.NewLine, ebenen);
        }
    }
}
