/*
 * Re-exposes the customer helper of Alnolin.DBSpecial.Helper under the namespace DBSpecial.Helper
 * by delegating each method and mirroring the GPStatus values.
 */
using NORDEREN.Collections;
using NORDEREN.DB;
using Alnolin.DMS.Core;
using ixvaro.BJ.Text;
using System.Collections;
using System.Collections.Generic;

namespace DBSpecial.Helper
{
    /// <summary>
    /// Forwards every call to Alnolin.DBSpecial.Helper.Kunde, so callers in this namespace keep
    /// working unchanged.
    /// </summary>
    public static class Kunde
    {
        /// <summary>
        /// The params array is handed on as it is, so callers may pass single IDs or an array.
        /// </summary>
        public static List<Alnolin.DBSpecial.Helper.Kunde> GetKunden(params decimal[] ids) => Alnolin.DBSpecial.Helper.Kunde.GetKunden(ids);

        public static IEnumerable<decimal> BavHaushalte(params decimal[] kids) => Alnolin.DBSpecial.Helper.Kunde.BavHaushalte(kids);

        public static Dictionary<decimal, Dokumenttyp> GetDokumenttypen(params decimal[] kids) => Alnolin.DBSpecial.Helper.Kunde.GetDokumenttypen(kids);

        /// <summary>
        /// Callers that omit maxAlter get 24 from this signature, whatever default the target
        /// method declares.
        /// </summary>
        public static Alnolin.DBSpecial.Helper.Kunde.GPIndex GetGPIndex(int maxAlter = 24) => Alnolin.DBSpecial.Helper.Kunde.GetGPIndex(maxAlter);

        /// <summary>
        /// Constants of the target enum type, so code writing Kunde.GPStatus.Fehlt here gets the
        /// same values. Because they are const, they are compiled into callers.
        /// </summary>
        public static class GPStatus
        {
            public const Alnolin.DBSpecial.Helper.Kunde.GPStatus Fehlt = Alnolin.DBSpecial.Helper.Kunde.GPStatus.Fehlt;

            public const Alnolin.DBSpecial.Helper.Kunde.GPStatus DB = Alnolin.DBSpecial.Helper.Kunde.GPStatus.DB;

            public const Alnolin.DBSpecial.Helper.Kunde.GPStatus Dok = Alnolin.DBSpecial.Helper.Kunde.GPStatus.Dok;

            public const Alnolin.DBSpecial.Helper.Kunde.GPStatus Signiert = Alnolin.DBSpecial.Helper.Kunde.GPStatus.Signiert;
        }
    }
}
