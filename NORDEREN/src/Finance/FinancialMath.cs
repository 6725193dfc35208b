using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS3001 
#pragma warning disable CS3002 
 

namespace NORDEREN.Finance
{
    public static class FinancialMath
    {
        /// <summary>
        /// Not CLS-compliant because of the List&lt;ushort&gt; parameter.
        /// </summary>
        [CLSCompliant(false)]
        public static double RiesterBrutto(double Jahresbrutto, double JahresNettobeitrag, List<ushort> KGeb)
        {
            double KGes = 0;
            // Each child adds 300 if the year in the list is after 2007, otherwise 185.
            if (KGeb != null && KGeb.Count > 0) KGeb.ForEach(u => KGes += (u > 2007 ? 300 : 185));
            // Required own contribution: 4 % of gross, at most 2100, minus the allowances, and at
            // least the base amount of 60. Example: 30000 € gross and one child from 2010 give
            // 1200 - 300 - 154 = 746.
            double Grundzulage = Math.Max(Math.Min(Jahresbrutto * 0.04, 2100) - KGes - 154, 60);
            // Share of the required contribution actually paid, clamped to between 0 and 1.
            double Prozent = Math.Max(Math.Min(JahresNettobeitrag / Grundzulage, 1), 0);
            // Full allowances plus own payment. In the example above, paying 746 gives 454 + 746 =
            // 1200.
            return (154 + KGes) * Prozent + JahresNettobeitrag;
        }

        /// <summary>
        /// Kostenanteil von Lebensversicherungen
        /// </summary>
        public static decimal LVKOSTENANTEIL = 10.0M;
        /// <summary>
        /// Kostenanteil von Rürup-Versicherungen
        /// </summary>
        public static decimal RVKOSTENANTEIL = 10.0M;

        /// <summary>
        /// ZW is payments per year and LZ is years. The dynamic path works in months, with 12 / ZW
        /// months per payment under integer division (ZW 5 gives 2).
        /// </summary>
        public static decimal KLV(decimal Beitrag, decimal Rendite, int ZW, int LZ, decimal Dynamik, int DInt, DateTime DEnde)
        {
            if (ZW <= 0) return decimal.Zero;
            // A rising premium is modelled whenever there is a premium increase and a positive
            // interval, whatever the return (0 % included).
            if ((Math.Abs(Dynamik) > 0.00001M) && (DInt > 0.00001m)) return fDynamik(Rendite, Dynamik, Beitrag, DInt * 12, 12 / ZW, LZ * 12, LVKOSTENANTEIL);
            else
            {
                // The first 8 % of all payments (ZW 12 and LZ 20 give 19.2 of 240) are credited at
                // half the premium. The rest are credited with LVKOSTENANTEIL % deducted, on top
                // of that capital.
                decimal JKo = .08M * ZW * LZ;
                decimal K0 = SKF(Beitrag / 2, Rendite, ZW, JKo, 0);
                return SKF(((decimal.One - (LVKOSTENANTEIL / 100M)) * Beitrag), Rendite, ZW, (LZ * ZW) - JKo, K0);
            }
        }

        public static decimal RLV(decimal Beitrag, decimal Rendite, int ZW, int LZ, decimal Dynamik, int DInt, DateTime DEnde)
        {
            if (ZW <= 0) return decimal.Zero;
            if ((Math.Abs(Dynamik) > 0.00001M) && (DInt > 0.00001m)) return fDynamik(Rendite, Dynamik, Beitrag, DInt * 12, 12 / ZW, LZ * 12, RVKOSTENANTEIL);
            else
            {
                // Same split as KLV, but with RVKOSTENANTEIL.
                decimal JKo = .08M * ZW * LZ;
                decimal K0 = SKF(Beitrag / 2, Rendite, ZW, JKo, 0);
                return SKF(((decimal.One - (RVKOSTENANTEIL / 100)) * Beitrag), Rendite, ZW, (LZ * ZW) - JKo, K0);
            }
        }

        /// <summary>
        /// End value after t payments with per-period factor q derived from the yearly Rendite,
        /// plus K0 compounded over the same t periods.
        /// </summary>
        public static decimal SKF(decimal Beitrag, decimal Rendite, int ZW, decimal t, decimal K0)
        {
            decimal q = pow(1.0m + (Rendite / 100.0m), 1.0m / ZW);
            // A zero return would divide by q - 1 = 0, so the end value is a plain sum.
            if (q == 1.0m) return K0 + (Beitrag * t);
            return K0 * pow(q, t) + Beitrag * (pow(q, t) - 1.0m) / (q - 1.0m);
        }

        /// <summary>
        /// Computed in double, so results carry double precision. A result outside the decimal
        /// range throws OverflowException on conversion.
        /// </summary>
        private static decimal pow(decimal b, decimal e)
        {
            double bd = (double)b;
            double ed = (double)e;
            return (decimal)Math.Pow(bd, ed);

        }

        /// <summary>
        /// Berechnet das Endkapital eines Vertrags mit Dynamik
        /// </summary>
        /// <param name="Rendite">Garantierter Zins p. a. in %</param>
        /// <param name="Dynamik">Dynamisierung p. a. in %</param>
        /// <param name="Beitrag">Beitrag pro Zahlung</param>
        /// <param name="DInt">Dynamisierungsintervall</param>
        /// <param name="ZInt">Zahlungsintervall</param>
        /// <param name="LZ">Laufzeit</param>
        /// <param name="Kostenanteil">Kostenanteil in %</param>
        public static decimal fDynamik(decimal Rendite, decimal Dynamik, decimal Beitrag, int DInt, int ZInt, int LZ, decimal Kostenanteil)
        {
            if (Beitrag == decimal.Zero) return decimal.Zero;
            if (ZInt <= 0) throw new ArgumentOutOfRangeException("ZInt", ZInt, "Das Zahlungsintervall darf nicht unendlich kurz sein!");
            if (Dynamik != decimal.Zero && DInt <= 0) throw new ArgumentOutOfRangeException("DInt", DInt, "Das Dynamisierungsintervall darf nicht unendlich kurz sein!");
            if ((Math.Abs(Rendite) > 1000000) || (Math.Abs(Dynamik) > 1000000) || (Math.Abs(Beitrag) > 100000000000) || DInt > 6000 || ZInt > 6000 || LZ > 6000 || Kostenanteil > 1000000) throw new ArgumentOutOfRangeException("Die Eingabeparameter müssen sich in einem vernünftigen Bereich bewegen!", innerException: null);
            // Maximum total contributions over the term. With dynamics, this is the geometric sum
            // of the increasing premiums.
            decimal Maxkosten = Beitrag * LZ / ZInt;
            if (Dynamik != decimal.Zero) Maxkosten = (decimal)DInt / ZInt * Beitrag * (pow(Dynamik / 100 + 1, LZ / DInt) - 1) / (Dynamik / 100);
            int j = 1, k = 1;
            decimal Of = Beitrag, Kapital, Kt, Pm, Pn, Kv, Kn;
            // Half of the first payment goes to costs.
            Kv = Kt = Of / 2;
            Kapital = Kn = Of - Kv;
            Pm = 1.0M + (Rendite / 100);
            // Converts the yearly rate into a factor for one payment interval of ZInt months.
            Pn = pow(Pm, ZInt / 12.0M);
            Rendite = (Pn - 1) * 100;
            while ((j * ZInt) < LZ)
            {
                j++;
                // k is the number of premium increases completed when payment j falls due, (j - 1) * ZInt
                // months after the first.
                k = (int)Math.Floor((decimal)(j - 1) * ZInt / DInt);
                Of = Beitrag * pow(1 + Dynamik / 100, k);
                // Until costs reach 4 % of Maxkosten, half of each payment goes to costs. After
                // that, only Kostenanteil % does.
                if (Kt >= 0.04M * Maxkosten) Kv = Kostenanteil / 100M * Of;
                else Kv = Of / 2;
                Kt = Kt + Kv;
                Kn = Of - Kv;
                Kapital = Kapital * Pn + Kn;
            }
            return Kapital;
        }


    }

}
