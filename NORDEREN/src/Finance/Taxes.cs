/*
 * Computes German income tax from per-year bracket tables held in the static Jahre dictionary.
 * EkSt maps a year to the latest table not after it. For joint filing it taxes half the income and
 * doubles the result; otherwise it floors the income, picks the first zone whose upper bound
 * covers it, and evaluates that zone's formula text with Mathematik.Formelparser. Years after the
 * current one that have no table go to EkStFuture, which computes the same income for recent past
 * years and extends a least-squares line to the requested year.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORDEREN.Finance
{
    /// <summary>
    /// Implementiert die Besteuerung von Einkommen.
    /// Die Daten stammen von der elektronischen Lohnsteuerkarte des Bundesministeriums
    /// der Finanzen, www.bundesfinanzministerium.de oder www.bmf.de
    /// </summary>
    public sealed class Taxes
    {
        /// <summary>
        /// All members are static, so the private constructor only prevents instances.
        /// </summary>
        private Taxes()
        {
        }

        /// <summary>
        /// Berechnet die Einkommensteuer nach dem Stand von 2005
        /// </summary>
        /// <param name="Betrag">Zu versteuerndes Einkommen in €</param>
        /// <param name="Gemeinsam">Gemeinsam besteuert?</param>
        /// <returns>Einkommensteuer in €</returns>
        public static double EkSt2005(double Betrag, bool Gemeinsam)
        {
            // Goes through the same table lookup as any other year, so it always uses the 2005
            // zones.
            return EkSt(2005, Betrag, Gemeinsam);
        }

        /// <summary>
        /// Berechnet die Einkommensteuer nach dem Stand des Jahres
        /// </summary>
        /// <param name="Jahr">Besteuerungsjahr</param>
        /// <param name="Betrag">Zu versteuerndes Einkommen in €</param>
        /// <param name="Gemeinsam">Gemeinsam besteuert?</param>
        /// <returns>Einkommensteuer in €</returns>
        public static double EkSt(int Jahr, double Betrag, bool Gemeinsam)
        {
            // Years after the current calendar year that have no table are extrapolated from past
            // years instead.
            if (Jahr > DateTime.Now.Year && !Jahre.ContainsKey(Jahr)) return EkStFuture(Jahr, Betrag, Gemeinsam);
            else if (Jahr < -2500000)
                return 0.0;
            // A year takes the latest table not after it; a year before the first table has none.
            Jahr = Jahre.Keys.Where(x => x <= Jahr).DefaultIfEmpty(Jahr).Max();
            // Reached only when no table is at or before Jahr, so DefaultIfEmpty left the year
            // unchanged; for example 2000 stays 2000 and throws, while 2030 with no table of its
            // own maps to the latest table (only in the current year or earlier, since later years
            // went to EkStFuture above).
            if (!Jahre.ContainsKey(Jahr))
                throw new ArgumentException(string.Format("Einkommensteuerberechnungen für das Jahr {0} werden noch nicht unterstützt!", Jahr), "Jahr");
            // Stays 0 if the loop below finds no zone.
            double steuer = 0.0;
            // The recursive call gets the year that is already resolved and Gemeinsam false, so it
            // runs the single-filer branch once. Example: 60000 € joint is taxed as 30000 €
            // single, and that tax is doubled.
            if (Gemeinsam) steuer = 2 * EkSt(Jahr, Betrag / 2.0, false);
            else
            {
                // The taxable income counts in whole euros, rounded down (§ 32a (1) EStG); for joint
                // filing that is the half.
                Betrag = Math.Floor(Betrag);
                // The zones are ordered by rising upper bound, and the last zone's bound is
                // UInt32.MaxValue, so the scan below finds a zone for any ordinary income.
                List<Zone> Zonen = Jahre[Jahr];
                // The index is needed, not only the zone, because the previous zone's bound feeds
                // the second argument to Berechne.
                for (int i = 0; i < Zonen.Count; i++)
				{
                    // Zone is a struct, so z is a copy of the list entry.
                    Zone z = Zonen[i];
                    // The bound is inclusive, so an income equal to sup still belongs to this
                    // zone. Example for 2025: 12096 falls in the first zone with formula "0", and
                    // 12097 falls in the second. A negative income also lands in the first zone.
                    if (z.sup >= Betrag)
                    {
                        // A new parser is built from the zone's formula text on every call;
                        // nothing is cached between calls.
                        Mathematik.Formelparser p = new Mathematik.Formelparser(z.Formel);
                        // The formulas refer to the income by the name Betrag, so it is registered
                        // as a named constant before the tree is built.
                        p.KonstantenNamen.Add("Betrag");
                        // The value goes in as its string form, at the same position as the name
                        // added just before, so the two lists stay paired by index.
                        p.KonstantenWerte.Add(Betrag.ToString());
                        // The tree must be built after the constant is registered, because the
                        // formula names Betrag.
                        Mathematik.Knoten k = p.BaueBaum();
                        // The second argument is the income's distance above the previous zone's
                        // upper bound, in units of 10000; in the first zone it is 0. Example for
                        // 2025 with 30000 €: the zone is the one bounded by 68480, and the
                        // argument is (30000 - 17443) / 10000 = 1.2557. Read as ordinary
                        // arithmetic, that zone's formula gives (176.64 * 1.2557 + 2397) * 1.2557
                        // + 1015.13 ≈ 4303.57.
                        if (i > 0) steuer = p.Berechne(k, (Betrag - Zonen[i - 1].sup) / 1e4);
                        else steuer = p.Berechne(k,0);
                        // Only the first matching zone counts; later zones also have larger bounds
                        // and would match too.
                        break;
                    }
                }
            }
            // Rounds the tax down to whole euros, so 4303.57 becomes 4303. For joint filing the
            // doubled value is already whole.
            return Math.Floor(steuer);
        }

		/// <summary>
		/// Vorausschau auf die Einkommensteuerberechnung
		/// </summary>
		/// <param name="Jahr">Besteuerungsjahr</param>
		/// <param name="Betrag">Zu versteuerndes Einkommen in €</param>
		/// <param name="Gemeinsam">Gemeinsam besteuert?</param>
		/// <returns>Einkommensteuer in €</returns>
		private static double EkStFuture(int Jahr, double Betrag, bool Gemeinsam)
		{
			// Repeats the caller's test, so a direct call with a past or current year fails here
			// with a plain Exception.
			if (Jahr <= DateTime.Now.Year)
				throw new Exception(string.Format("Künftige Einkommensteuerberechnungen sind nur für die Zukunft möglich. {0} liegt nicht in der Zukunft!",Jahr));
			// Die bräuchten wir
			int jahresabstand = Jahr - DateTime.Now.Year;
			// Die haben wir in der Vergangenheit
			List<double> Steuern = new List<double>();
			// Uses as many past years as the forecast lies ahead. Example: now 2025 and Jahr 2028
			// give a distance of 3, so the years 2022 to 2024 are used.
			// Years before the first table are left out.
			int von = Math.Max(DateTime.Now.Year - jahresabstand, Jahre.Keys.Min());
			// Each past year is computed through EkSt with its own table. The years lie before the
			// current one, so the calls never come back to EkStFuture.
			for (int x = von; x < DateTime.Now.Year; x++)
				Steuern.Add(EkSt(x, Betrag, Gemeinsam));
			// Best fit lineare Regression
			int n = Steuern.Count;
			// The x-values are the consecutive years from von, one for each entry in Steuern, so X
			// and Steuern line up by index.
			var X = Enumerable.Range(von, n).ToList();
			// Sums for the normal equations of a straight line fitted to (year, tax).
			double SX = X.Sum();
			double SY = Steuern.Sum();
			// Pairs each year with the tax computed for it.
			double SXY = X.Zip(Steuern, (x, y) => x * y).Sum();
			// The values stay small in int: about 2025² ≈ 4.1 million per year, summed over a few
			// years.
			double SXX = X.Sum(x=>x*x);
			// A double copy of n, so the divisions below are done in floating point.
			double rn = n;
			// Least-squares slope over (year, tax) pairs. ch is the intercept, and the result is
			// the fitted line at Jahr; a single past year gives slope 0. The forecast is not floored
			// to whole euros.
			double om = n > 1 ? (rn * SXY - SX * SY) / (rn * SXX - SX * SX) : 0;
			// Worked example: years 2022 to 2024 with taxes 1000, 1100 and 1200 give SX = 6069, SY
			// = 3300, SXY = 6676100 and SXX = 12277589. The slope is (3 * 6676100 - 6069 * 3300) /
			// (3 * 12277589 - 6069²) = 600 / 6 = 100, and ch = (3300 - 100 * 6069) / 3 = -201200.
			double ch = (SY - om * SX)/rn;
			// Continuing the example, 2028 gives 100 * 2028 - 201200 = 1600. The year itself is
			// the x-value, so the slope is tax change per calendar year.
			return om * Jahr + ch;
		}
		/// <summary>
		/// One tax bracket: it covers incomes above the previous zone's bound up to and including
		/// sup.
		/// </summary>
		private struct Zone
		{
            /// <summary>
            /// sup is unsigned and is compared against the double income, and the top zone uses
            /// UInt32.MaxValue as an open upper end.
            /// </summary>
            public uint sup; 
            /// <summary>
            /// Formula text evaluated with Mathematik.Formelparser, written in terms of the
            /// constant Betrag, the floored income.
            /// </summary>
            public string Formel;
        };
        /// <summary>
        /// Keyed by tax year, with each list sorted by rising sup. The years run without gaps, but
        /// the lookup in EkSt would also bridge a gap by using the latest earlier table. The
        /// smallest key is also the earliest year EkStFuture will use.
        /// </summary>
        private static Dictionary<int, List<Zone>> Jahre 
            = new Dictionary<int,List<Zone>>() 
                { { 2005, 
        		    new List<Zone>(){
        		        new Zone(){ sup=  7664, Formel="0"}, 
        				new Zone(){ sup=12739, Formel="(883.74 * ((Betrag - 7664) / 10000) + 1500) * ((Betrag - 7664) / 10000)"}, 
        				new Zone(){ sup=52151, Formel="(228.74 * ((Betrag - 12739) / 10000) + 2397) * ((Betrag - 12739) / 10000) + 989"}, 
        				new Zone(){ sup=UInt32.MaxValue, Formel="0.42*Betrag - 7914"}} }, { 2006, 
        				new List<Zone>(){
        				    new Zone(){ sup=  7664, Formel="0"}, 
        					new Zone(){ sup=12739, Formel="(883.74 * ((Betrag - 7664) / 10000) + 1500) * ((Betrag - 7664) / 10000)"}, 
        					new Zone(){ sup=52151, Formel="(228.74 * ((Betrag - 12739) / 10000) + 2397) * ((Betrag - 12739) / 10000) + 989"}, 
        					new Zone(){ sup=UInt32.MaxValue, Formel="0.42*Betrag - 7914"}} }, { 2007, 
        					new List<Zone>(){
        					    new Zone(){ sup=  7664, Formel="0"}, 
        						new Zone(){ sup=12739, Formel="(883.74 * ((Betrag - 7664) / 10000) + 1500) * ((Betrag - 7664) / 10000)"}, 
        						new Zone(){ sup=52151, Formel="(228.74 * ((Betrag - 12739) / 10000) + 2397) * ((Betrag - 12739) / 10000) + 989"}, 
        						new Zone(){ sup=250000, Formel="0.42 * Betrag - 7914"}, 
        						new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15414"}} }, { 2008, 
        						new List<Zone>(){
        						    new Zone(){ sup= 7664, Formel="0"}, 
        							new Zone(){ sup=12739, Formel="(883.74 * ((Betrag - 7664) / 10000) + 1500) * ((Betrag - 7664) / 10000)"}, 
        							new Zone(){ sup=52151, Formel="(228.74 * ((Betrag - 12739) / 10000) + 2397) * ((Betrag - 12739) / 10000) + 989"}, 
        							new Zone(){ sup=250000, Formel="0.42 * Betrag - 7914"}, 
        							new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15414"}} }, { 2009, 
        							new List<Zone>(){
        							    new Zone(){ sup=  7834, Formel="0"}, 
        								new Zone(){ sup=13139, Formel="(939.68 * ((Betrag - 7834) / 10000) + 1400) * ((Betrag - 7834) / 10000)"}, 
        								new Zone(){ sup=52551, Formel="(228.74 * ((Betrag - 13139) / 10000) + 2397) * ((Betrag - 13139) / 10000) + 1007"}, 
        								new Zone(){ sup=250400, Formel="0.42 * Betrag - 8064"}, 
        								new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15576"}} }, { 2010, 
        								new List<Zone>(){
        								    new Zone(){ sup=  8004, Formel="0"}, 
        									new Zone(){ sup=13469, Formel="(912.17 * ((Betrag - 8004) / 10000) + 1400) * ((Betrag - 8004) / 10000)"}, 
        									new Zone(){ sup=52881, Formel="(228.74 * ((Betrag - 13469) / 10000) + 2397) * ((Betrag - 13469) / 10000) + 1038"}, 
        									new Zone(){ sup=250730, Formel="0.42 * Betrag - 8172"}, 
        									new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15694"}} }, { 2011, 
        									new List<Zone>(){
        									    new Zone(){ sup=  8004, Formel="0"}, 
        										new Zone(){ sup=13469, Formel="(912.17 * ((Betrag - 8004) / 10000) + 1400) * ((Betrag - 8004) / 10000)"}, 
        										new Zone(){ sup=52881, Formel="(228.74 * ((Betrag - 13469) / 10000) + 2397) * ((Betrag - 13469) / 10000) + 1038"}, 
        										new Zone(){ sup=250730, Formel="0.42 * Betrag - 8172"}, 
        										new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15694"}} }, { 2012, 
        										new List<Zone>(){
        										    new Zone(){ sup=  8004, Formel="0"}, 
        											new Zone(){ sup=13469, Formel="(912.17 * ((Betrag - 8004) / 10000) + 1400) * ((Betrag - 8004) / 10000)"}, 
        											new Zone(){ sup=52881, Formel="(228.74 * ((Betrag - 13469) / 10000) + 2397) * ((Betrag - 13469) / 10000) + 1038"}, 
        											new Zone(){ sup=250730, Formel="0.42 * Betrag - 8172"}, 
        											new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15694"}} }, { 2013, 
        											new List<Zone>(){
        											    new Zone(){ sup=  8130, Formel="0"}, 
        												new Zone(){ sup=13469, Formel="(933.70 * ((Betrag - 8130) / 10000) + 1400) * ((Betrag - 8130) / 10000)"}, 
        												new Zone(){ sup=52881, Formel="(228.74 * ((Betrag - 13469) / 10000) + 2397) * ((Betrag - 13469) / 10000) + 1014"}, 
        												new Zone(){ sup=250730, Formel="0.42  *Betrag - 8196"}, 
        												new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15718"}} }, { 2014, 
        												new List<Zone>(){
        												    new Zone(){ sup=  8354, Formel="0"}, 
        													new Zone(){ sup=13469, Formel="(974.58 * (Betrag-8354) / 10000 + 1400) * (Betrag - 8354) / 10000"}, 
        													new Zone(){ sup=52881, Formel="(228.74 * (Betrag-13469) / 10000 + 2397) * (Betrag - 13469) / 10000 + 971"}, 
        													new Zone(){ sup=250730, Formel="0.42 * Betrag - 8239"}, 
        													new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15761"}} }, { 2015, 
        													new List<Zone>(){
        													    new Zone(){ sup=  8472, Formel="0"}, 
        														new Zone(){ sup=13469, Formel="(997.60 * ((Betrag - 8472) / 10000) + 1400) * ((Betrag - 8472) / 10000)"}, 
        														new Zone(){ sup=52881, Formel="(228.74 * ((Betrag - 13469) / 10000) + 2397) * ((Betrag - 13469) / 10000) + 948.68"}, 
        														new Zone(){ sup=250730, Formel="0.42 * Betrag - 8261.29"}, 
        														new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 15783.19"}} }, { 2016, 
        														new List<Zone>(){
        														    new Zone(){ sup=  8652, Formel="0"}, 
        															new Zone(){ sup=13669, Formel="(993.62 * ((Betrag - 8652) / 10000) + 1400) * ((Betrag - 8652) / 10000)"}, 
        															new Zone(){ sup=53665, Formel="(225.40 * ((Betrag - 13669) / 10000) + 2397) * ((Betrag - 13669) / 10000) + 952.48"}, 
        															new Zone(){ sup=254446, Formel="0.42 * Betrag - 8394.14"}, 
        															new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 16027.52"}} }, { 2017, 
        															new List<Zone>(){
        															    new Zone(){ sup=  8820, Formel="0"}, 
        															    new Zone(){ sup=13769, Formel="(1007.27 * ((Betrag - 8820) / 10000) + 1400) * ((Betrag - 8820) / 10000)"}, 
        																new Zone(){ sup=54057, Formel="(223.76 * ((Betrag - 13769) / 10000) + 2397) * ((Betrag - 13769) / 10000) + 939.57"}, 
        																new Zone(){ sup=256303, Formel="0.42 * Betrag - 8475.44"}, 
        																new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 16164.53"}} }, { 2018, 
        																new List<Zone>(){
        																    new Zone(){ sup=  9000, Formel="0"}, 
        																    new Zone(){ sup=13996, Formel="(997.80 * ((Betrag - 9000) / 10000) + 1400) * ((Betrag - 9000) / 10000)"}, 
        																	new Zone(){ sup=54949, Formel="(220.13 * ((Betrag - 13996) / 10000) + 2397) * ((Betrag - 13996) / 10000) + 948.49"}, 
        																	new Zone(){ sup=260532, Formel="0.42 * Betrag - 8621.75"}, 
        																	new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 16437.70"}} }, { 2019, 
        																	new List<Zone>(){
        																	    new Zone(){ sup=  9168, Formel="0"}, 
        																	    new Zone(){ sup=14254, Formel="(980.14 * ((Betrag - 9168) / 10000) + 1400) * ((Betrag - 9168) / 10000)"}, 
        																		new Zone(){ sup=55960, Formel="(216.16 * ((Betrag - 14254) / 10000) + 2397) * ((Betrag - 14254) / 10000) + 965.58"}, 
        																		new Zone(){ sup=265326, Formel="0.42 * Betrag - 8780.90"}, 
        																		new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 16740.68"}} }, { 2020, 
        																		new List<Zone>(){
        																		    new Zone(){ sup=  9408, Formel="0"}, 
        																		    new Zone(){ sup=14532, Formel="(972.87 * ((Betrag - 9408) / 10000) + 1400) * ((Betrag - 9408) / 10000)"}, 
        																			new Zone(){ sup=57051, Formel="(212.02 * ((Betrag - 14532) / 10000) + 2397) * ((Betrag - 14532) / 10000) + 972.79"}, 
        																			new Zone(){ sup=270500, Formel="0.42 * Betrag - 8963.74"}, 
        																			new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 17078.74"}} }, { 2021, 
        																			new List<Zone>(){
        																			    new Zone(){ sup=  9744, Formel="0"}, 
        																			    new Zone(){ sup= 14753, Formel="(995.21 * ((Betrag - 9744) / 10000) + 1400) * ((Betrag - 9744) / 10000)"}, 
        																				new Zone(){ sup=57918, Formel="(208.85 * ((Betrag - 14753) / 10000) + 2397) * ((Betrag - 14753) / 10000) + 950.96"}, 
        																				new Zone(){ sup=274612, Formel="0.42 * Betrag - 9136.63"}, 
        																				new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 17374.99"}} }, { 2022, 
        																				new List<Zone>(){
        																				    new Zone(){ sup=  10347, Formel="0"}, 
        																				    new Zone(){ sup=14926, Formel="(1088.67 * ((Betrag - 10347) / 10000) + 1400) * ((Betrag - 10347) / 10000)"}, 
        																					new Zone(){ sup=58596, Formel="(206.43 * ((Betrag - 14926) / 10000) + 2397) * ((Betrag - 14926) / 10000) + 869.32"}, 
        																					new Zone(){ sup=277825, Formel="0.42 * Betrag - 9336.45"}, 
        																					new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 17671.20"}} }, { 2023, 
        																					new List<Zone>(){
        																					    new Zone(){ sup=  10908, Formel="0"}, 
        																					    new Zone(){ sup=15999, Formel="(979.18 * ((Betrag - 10908) / 10000) + 1400) * ((Betrag - 10908) / 10000)"}, 
        																						new Zone(){ sup=62809, Formel="(192.59 * ((Betrag - 15999) / 10000) + 2397) * ((Betrag - 15999) / 10000) + 966.53"}, 
        																						new Zone(){ sup=277825, Formel="0.42 * Betrag - 9972.98"}, 
        																						new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 18307.73"}} }, { 2024, 
        																						new List<Zone>(){
        																						    new Zone(){ sup=  11784, Formel="0"}, 
        																						    new Zone(){ sup=17005, Formel="(954.80 * ((Betrag - 11784) / 10000) + 1400) * ((Betrag - 11784) / 10000)"}, 
        																							new Zone(){ sup=66760, Formel="(181.19 * ((Betrag - 17005) / 10000) + 2397) * ((Betrag - 17005) / 10000) + 991.21"}, 
        																							new Zone(){ sup=277825, Formel="0.42 * Betrag - 10636.31"}, 
        																							new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 18971.06"}} }, { 2025, 
        																							new List<Zone>(){
        																							    new Zone(){ sup=  12096, Formel="0"}, 
        																							    new Zone(){ sup=17443, Formel="(932.3 * ((Betrag - 12096) / 10000) + 1400) * ((Betrag - 12096) / 10000)"}, 
        																								new Zone(){ sup=68480, Formel="(176.64 * ((Betrag - 17443) / 10000) + 2397) * ((Betrag - 17443) / 10000) + 1015.13"}, 
        																								new Zone(){ sup=277825, Formel="0.42 * Betrag - 10911.92"}, 
        																								new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 19246.67"}} }, { 2026, 
        																								new List<Zone>(){
        																								    new Zone(){ sup=  12348, Formel="0"}, 
        																								    new Zone(){ sup=17799, Formel="(914.51 * ((Betrag - 12348) / 10000) + 1400) * ((Betrag - 12348) / 10000)"}, 
        																									new Zone(){ sup=69878, Formel="(173.10 * ((Betrag - 17799) / 10000) + 2397) * ((Betrag - 17799) / 10000) + 1034.87"}, 
        																									new Zone(){ sup=277825, Formel="0.42 * Betrag - 11135.63"}, 
        																									new Zone(){ sup=UInt32.MaxValue, Formel="0.45 * Betrag - 19470.38"}} } };
    }
}
