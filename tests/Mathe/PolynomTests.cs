/*
 * Tests Polynom and Stuetzstellen: building the Newton form from divided differences,
 * interpolating, and drawing onto a GDI+ Bitmap. The four support points lie on x² + x + 1, so
 * both the Newton sum and the interpolation give the coefficients 1, 1, 1 and the value 31 at x =
 * 5.
 */
using System.Drawing;
using System.Linq;
using NORDEREN.Mathematik;
using Xunit;

namespace Tests.Mathe
{
    public class PolynomTests
    {
        // Stützstellen von x² + x + 1
        static Stuetzstellen Punkte()
        {
            var s = new Stuetzstellen();
            // x = 0 to 3 gives the points (0,1), (1,3), (2,7) and (3,13).
            foreach (var x in new[] { 0f, 1f, 2f, 3f }) s.Koordinaten.Add(new PointF(x, x * x + x + 1));
            return s;
        }

        [Fact]
        public void Newtonform_aus_dividierten_Differenzen()
        {
            var s = Punkte();
            // die Summe beginnt beim leeren Polynom
            Polynom p = new Polynom();
            Assert.True(p.IsEmpty);
            Assert.Equal("0", p.ToString());
            // The divided differences are 1, 2, 1 and 0, so the sum is 1 + 2x + x(x − 1) + 0 = x²
            // + x + 1.
            for (int i = 0; i < 4; i++) p = p + s.DivDiff(0, i) * s.NewtonBasis(i);
            Assert.True(s.Hits > 0);
            // The zero cubic term stays in the array, one entry for each of the four points.
            Assert.Equal(new[] { 1.0, 1, 1, 0 }, p.Koeffizienten);
            Assert.Equal("x^2 + x + 1", p.ToString());
            // p[5] evaluates at 5: 25 + 5 + 1 = 31.
            Assert.Equal(31, p[5]);
        }

        [Fact]
        public void Interpoliere_behaelt_den_hoechsten_Grad()
        {
            // Rounding to nine places absorbs the floating-point error of the degree-2 fit.
            Assert.Equal(new[] { 1.0, 1, 1 }, Polynom.Interpoliere(Punkte(), 2).Koeffizienten.Select(k => System.Math.Round(k, 9)));
            Assert.Equal(31, Polynom.Interpoliere(Punkte())[5], 6);
        }

        [Fact]
        public void Zeichnet_Polynom_und_Stuetzstellen_auf_Bitmap()
        {
            using (var bmp = new Bitmap(100, 100))
            using (var g = Graphics.FromImage(bmp))
            {
                var sicht = new RectangleF(0, 0, 10, 10);
                // The 10×10 view lies over 100×100 pixels, so pixel (50,50) is view point (5,5),
                // which the asserts expect this line to paint, while (50,10) stays transparent.
                new Polynom(0, 1).Draw(g, sicht, Pens.Black);
                var s = new Stuetzstellen();
                s.Koordinaten.Add(new PointF(2, 8));
                // The point (2, 8) is expected near pixel (20, 20), so y runs upward: 10 − 8 = 2
                // view units, which is 20 pixels from the top.
                s.Draw(g, sicht, Pens.Red);
                Assert.Equal(255, bmp.GetPixel(50, 50).A);
                Assert.Equal(0, bmp.GetPixel(50, 10).A);
                Assert.Contains(Enumerable.Range(18, 5).SelectMany(x => Enumerable.Range(18, 5).Select(y => bmp.GetPixel(x, y))), c => c.R == 255 && c.A == 255);
            }
            // a partial repaint whose clip region starts right of the middle
            using (var bmp = new Bitmap(100, 100))
            using (var g = Graphics.FromImage(bmp))
            {
                // Only x from 60 to 99 can be painted, yet the constant 5 must still appear at
                // (80, 50), so Draw has to cover the clip region.
                g.SetClip(new Rectangle(60, 0, 40, 100));
                new Polynom(5.0).Draw(g, new RectangleF(0, 0, 10, 10), Pens.Black);
                Assert.Equal(255, bmp.GetPixel(80, 50).A);
            }
        }
    }
}
