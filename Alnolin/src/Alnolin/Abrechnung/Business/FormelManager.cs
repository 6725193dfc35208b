/*
 * Loads commission formulas from Provisionsformel once, at construction, and serves lookups from
 * memory, grouped by Mandant and then Produkt. Each filter passed as null or empty is left out, so
 * the defaults load every formula that has both beginn and ende set. The four-key indexer picks
 * one formula by Provisionsart and reference date. The two-key indexer hands out the whole list
 * for a Mandant and Produkt pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq;
using Alnolin.Abrechnung.Business;
using Alnolin.DBSpecial.Helper;
using NORDEREN.Sys;
using BJ.Chronos;
using NORDEREN.Mathematik;
using NORDEREN.Text;
using NORDEREN.Collections;
using NORDEREN.DB;

namespace Alnolin.Abrechnung.Business
{
    public class FormelManager : BaseManager
    {
        /// <summary>
        /// The outer key is Mandant and the inner key is Produkt; each list keeps the order in
        /// which the rows were read.
        /// </summary>
        private Dictionary<decimal, Dictionary<decimal, List<Provisionsformel>>> Formeln;

        public FormelManager(DataManager dm, IEnumerable<decimal> Mandanten = null, IEnumerable<decimal> Produkte = null, IEnumerable<string> Provisionsarten = null) : base(dm)
        {
            Formeln = Laden(Mandanten, Produkte, Provisionsarten);
        }

        private static Dictionary<decimal, Dictionary<decimal, List<Provisionsformel>>> Laden(IEnumerable<decimal> Abrechnungsmandanten = null, IEnumerable<decimal> Produkte = null, IEnumerable<string> Provisionsarten = null)
        {
            Dictionary<decimal, Dictionary<decimal, List<Provisionsformel>>> result = new Dictionary<decimal, Dictionary<decimal, List<Provisionsformel>>>();
            // Geldeingang falls back to Mandanten, and blank Eingang or Ausgang become empty
            // strings. Faktor reads 'Faktor veraltet' unless FaktorDatum is at least UpdateDatum;
            // under SQL comparison rules this also happens when either date is null.
            string strSql = "SELECT IsNull(Stornoprozente, 0) As Stornoprozente, IsNull(Geldeingang, Mandanten) As Geldeingang, Verteilungsart, IsNull(Vorlaufzeit, 0) As Vorlaufzeit, LTRIM(RTRIM(IsNull(Eingang, ''))) As Eingang, LTRIM(RTRIM(IsNull(Ausgang, ''))) As Ausgang, ID, beginn, ende, Provisionsart, Produkte, Mandanten, CASE WHEN FaktorDatum >= UpdateDatum THEN Faktor ELSE 'Faktor veraltet' END As Faktor FROM Provisionsformel WHERE NOT beginn IS NULL AND NOT ende IS NULL";
            if (Produkte != null && Produkte.Count() > 0)
                strSql = $"{strSql} AND Produkte IN ({Produkte.Concatenate(",")})";
            if (Abrechnungsmandanten != null && Abrechnungsmandanten.Count() > 0)
                strSql = $"{strSql} AND Mandanten IN ({Abrechnungsmandanten.Concatenate(",")})";
            List<object> paras = new List<object>();
            if (Provisionsarten != null && Provisionsarten.Count() > 0)
            {
                List<string> namen = new List<string>();
                foreach (string art in Provisionsarten)
                {
                    // Names run @Provart0, @Provart1 and so on, and paras alternates name and
                    // value. For ["a","b"] this gives @Provart0="a" and @Provart1="b"; a null
                    // entry is sent as an empty string.
                    string name = "@Provart" + namen.Count;
                    namen.Add(name);
                    paras.Add(name);
                    paras.Add(art ?? string.Empty);
                }
                strSql = $"{strSql} AND Provisionsart IN ({string.Join(",", namen)})";
            }
            using (DbConnection Connection = ConnectionManager.GetConnection())
            using (DataTable dt = Connection.Fill(strSql, paras.ToArray()))
            {
                foreach (DataRow row in dt.Rows)
                {
                    // Fields are read by direct cast, so a null Produkte, Mandanten or ID column
                    // fails at this line.
                    Provisionsformel pf = new Provisionsformel((decimal)row["Stornoprozente"], (decimal)row["Geldeingang"], row["Verteilungsart"].ToString(), (int)row["Vorlaufzeit"], row["Eingang"].ToString(), row["Ausgang"].ToString(), row["Provisionsart"].ToString(), (decimal)row["Produkte"], (decimal)row["Mandanten"], (decimal)row["ID"], (DateTime)row["beginn"], (DateTime)row["ende"], row.fs("Faktor"));
                    if (!result.ContainsKey(pf.Mandant))
                        result.Add(pf.Mandant, new Dictionary<decimal, List<Provisionsformel>>());
                    if (!result[pf.Mandant].ContainsKey(pf.Produkt))
                        result[pf.Mandant].Add(pf.Produkt, new List<Provisionsformel>());
                    result[pf.Mandant][pf.Produkt].Add(pf);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when the Mandant or Produkt is unknown or no formula matches. Provisionsart
        /// is compared ignoring case, and the first list entry whose Zeitraum contains Stichtag
        /// wins.
        /// </summary>
        public Provisionsformel this[decimal Mandant, decimal Produkt, string Provisionsart, DateTime Stichtag] => Formeln.ContainsKey(Mandant) && Formeln[Mandant].ContainsKey(Produkt) ? Formeln[Mandant][Produkt].FirstOrDefault(f => StringEx.Equali(f.ProvisionsArt, Provisionsart, StringComparison.InvariantCultureIgnoreCase) && f.Zeitraum.Contains(Stichtag)) : null;

        /// <summary>
        /// Unlike the four-key indexer, an unknown Mandant or Produkt throws KeyNotFoundException
        /// instead of returning null.
        /// </summary>
        public IEnumerable<Provisionsformel> this[decimal Mandant, decimal Produkt] => Formeln[Mandant][Produkt];
    }
}
