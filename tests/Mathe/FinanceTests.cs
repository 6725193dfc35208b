using System;
using System.Collections.Generic;
using NORDEREN.Finance;
using Xunit;

namespace Tests.Mathe
{
    public class FinanceTests
    {
        [Fact]
        public void EkSt_nach_Jahr_einzeln_und_gemeinsam()
        {
            Assert.Equal(2850, Taxes.EkSt2005(20000, false));
            Assert.Equal(5700, Taxes.EkSt(2005, 40000, true));
            // 2010 bis 2012: 0,42 x - 8172 ab 52882 €, 0,45 x - 15694 ab 250731 €
            Assert.Equal(17028, Taxes.EkSt(2011, 60000, false));
            Assert.Equal(119306, Taxes.EkSt(2012, 300000, false));
            Assert.Equal(10872, Taxes.EkSt(2024, 50000.99, false));   // zählt in vollen Euro
            Assert.Equal(21744, Taxes.EkSt(2024, 100000, true));
            // Vor der ersten Tabelle (2005) galt ein anderer Tarif
            Assert.Throws<ArgumentException>(() => Taxes.EkSt(2004, 60000, false));
            // Ein Jahr voraus wird aus dem Vorjahr fortgeschrieben
            Assert.Equal(Taxes.EkSt(DateTime.Now.Year - 1, 50000, false), Taxes.EkSt(DateTime.Now.Year + 1, 50000, false), 6);
        }

        [Fact]
        public void Sparkassenformel_jede_Unbekannte_aus_den_anderen_vier()
        {
            // K0 = 1000, R = 100, z = 5 %, n = 10 ergeben Kn = 2886,68; gelesene Vorgaben bleiben unverändert
            var s = new Sparkassenformel { Anfangskapital = 1000, Rate = 100, Zinssatz = 5, Laufzeit = 10 };
            Assert.Equal(100m, s.Rate);
            Assert.Equal(2886.68m, Math.Round(s.Endkapital, 2));
            Assert.Equal(1000m, Math.Round(new Sparkassenformel { Rate = 100, Zinssatz = 5, Laufzeit = 10, Endkapital = 2886.68388m }.Anfangskapital, 4));
            Assert.Equal(100m, Math.Round(new Sparkassenformel { Anfangskapital = 1000, Zinssatz = 5, Laufzeit = 10, Endkapital = 2886.68388m }.Rate, 4));
            Assert.Equal(5, new Sparkassenformel { Anfangskapital = 1000, Rate = 100, Laufzeit = 10, Endkapital = 2886.68388m }.Zinssatz, 5);
            Assert.Equal(10, new Sparkassenformel { Anfangskapital = 1000, Rate = 100, Zinssatz = 5, Endkapital = 2886.68388m }.Laufzeit, 5);
            // Ohne Zins addieren sich die Raten; gleiches End- und Anfangskapital trotz Raten heißt Verlust
            Assert.Equal(2000m, new Sparkassenformel { Anfangskapital = 1000, Rate = 100, Zinssatz = 0, Laufzeit = 10 }.Endkapital);
            Assert.Equal(10, new Sparkassenformel { Anfangskapital = 1000, Rate = 100, Zinssatz = 0, Endkapital = 2000 }.Laufzeit, 5);
            Assert.Equal(-10, new Sparkassenformel { Anfangskapital = 1000, Rate = 100, Laufzeit = 10, Endkapital = 1000 }.Zinssatz, 5);
            // Ohne Laufzeit braucht ein Zuwachs einen unendlich hohen Zins
            s = new Sparkassenformel { Anfangskapital = 100, Rate = 0, Laufzeit = 0, Endkapital = 200 };
            Assert.Equal(double.PositiveInfinity, s.Zinssatz);
        }

        [Fact]
        public void RiesterBrutto_mit_Zulagen()
        {
            Assert.Equal(1200, FinancialMath.RiesterBrutto(30000, 746, new List<ushort> { 2010 }));
            Assert.Equal(600, FinancialMath.RiesterBrutto(30000, 373, new List<ushort> { 2010 }));
            // 4 % höchstens 2100, mindestens der Sockelbetrag von 60
            Assert.Equal(2100, FinancialMath.RiesterBrutto(80000, 1946, null));
            Assert.Equal(854, FinancialMath.RiesterBrutto(10000, 100, new List<ushort> { 2010, 2012 }));
        }

        [Fact]
        public void KLV_RLV_und_SKF()
        {
            Assert.Equal(1329.6m, Math.Round(FinancialMath.SKF(100, 6, 1, 2, 1000), 6));
            Assert.Equal(20832m, Math.Round(FinancialMath.KLV(100, 0, 12, 20, 0, 0, DateTime.MaxValue), 6));
            Assert.Equal(1131.895047m, Math.Round(FinancialMath.RLV(100, 6, 1, 10, 0, 0, DateTime.MaxValue), 6));
            // Mit Dynamik, jährlich gezahlt: 50 + 99 (110 - 10 %) + 108,9 (121 - 10 %), verzinst mit 6 %
            Assert.Equal(270.02m, Math.Round(FinancialMath.KLV(100, 6, 1, 3, 10, 1, DateTime.MaxValue), 6));
            // ohne Zins zählt die Dynamik ebenso: 50 + 99 + 108,9
            Assert.Equal(257.9m, Math.Round(FinancialMath.KLV(100, 0, 1, 3, 10, 1, DateTime.MaxValue), 6));
        }

        [Fact]
        public void fDynamik_bucht_die_Kosten_der_ersten_Zahlung()
        {
            // 12 Monatsbeiträge zu 100: die erste zur Hälfte Kosten, danach 10 %
            Assert.Equal(1040m, FinancialMath.fDynamik(0, 0, 100, 12, 1, 12, 10));
        }
    }
}
