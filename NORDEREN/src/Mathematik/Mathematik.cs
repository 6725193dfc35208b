/*
 * Polynomial arithmetic and sample-point helpers. Polynom keeps coefficients lowest power first
 * and supports addition, multiplication, evaluation, text output, and plotting onto a Graphics
 * surface mapped from a world rectangle. Stuetzstellen holds sample points, computes Newton
 * divided differences using a memo list kept sorted for binary search, builds Newton basis
 * polynomials and draws the points in the same mapping. Interpoliere fits a polynomial of a given
 * maximum degree to the points through PolyFit.Regression.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace NORDEREN.Mathematik
{
    public class Polynom
    {
        /// <summary>
        /// Koeffizienten[i] is the coefficient of x^i. The params constructor keeps the caller's
        /// array itself, so later changes to either show in both.
        /// </summary>
        public double[] Koeffizienten;

        public bool IsEmpty
        {
            get { return Grad < 0; }
        }

        public int Grad
        {
            // Trailing zeros count: new Polynom(1, 0) has Grad 1.
            get { if (Koeffizienten.Length == 0) return -1; else return Koeffizienten.Length - 1; }
        }

        private Polynom Add(Polynom p)
        {
            // Swaps operands so the longer one is copied and the shorter one added in: (1, 2) +
            // (3) gives (4, 2).
            if (p.Grad > Grad) return p.Add(this);
            else
            {
                Polynom sum = new Polynom(this);
                for (int i = 0; i < p.Koeffizienten.Length; i++) sum.Koeffizienten[i] += p.Koeffizienten[i];
                return sum;
            }
        }
        public static Polynom operator +(Polynom a, Polynom b) { if (a == null || b == null) return null; else return a.Add(b); }
        /// <summary>
        /// The empty polynomial: no coefficients, degree -1.
        /// </summary>
        public Polynom() { Koeffizienten = new double[0]; }
        public Polynom(Polynom p)
        {
            int len = p.Koeffizienten.Length;
            Koeffizienten = new double[len];
            Array.Copy(p.Koeffizienten, Koeffizienten, len);
        }
        public Polynom(params double[] Koeffizienten)
        {

            this.Koeffizienten = Koeffizienten;
        }
        /// <summary>
        /// Highest power first, zero terms skipped, the leading " + " cut off; negatives keep the
        /// plus, so (-1, 0, 1) prints "x^2 + -1". All zeros or no coefficients print "0".
        /// </summary>
        public override string ToString()
        {
            string erg = "";
            int idx = Koeffizienten.Length - 1;
            while (idx >= 0)
            {
                if (Koeffizienten[idx] != 0)
                {
                    switch (idx)
                    {
                        case 0: erg += string.Format(" + {0}", Koeffizienten[0]); break;
                        case 1: if (Koeffizienten[1] == 1)
                                erg += " + x"; else
                                erg += string.Format(" + {0}x", Koeffizienten[1]); break;
                        default:
                            if (Koeffizienten[idx] == 1) erg += string.Format(" + x^{0}", idx);
                            else erg += string.Format(" + {0}x^{1}", Koeffizienten[idx], idx);
                            break;
                    }
                }
                idx--;
            }
            if (!string.IsNullOrEmpty(erg)) return erg.Substring(3);
            else return "0";
        }
        public static Polynom Interpoliere(Stuetzstellen s, int MaxGrad)
        {
            PolyFit.Regression reg = new PolyFit.Regression();
            reg.Degree = MaxGrad;
            for (int i = 0; i < s.Koordinaten.Count; i++) reg.XYAdd(s.Koordinaten[i].X, s.Koordinaten[i].Y);
            // The array has Degree + 1 entries, for the coefficients of x^0 to x^Degree.
            double[] koeff = new double[reg.Degree + 1];
            for (int i = 0; i <= reg.Degree; i++)
            {
                double k = reg.get_Coeff(i);
                if (Math.Abs(k) > 1E-12) koeff[i] = k;
            }
            return new Polynom(koeff);
        }
        /// <summary>
        /// Uses 25 as the maximum degree.
        /// </summary>
        public static Polynom Interpoliere(Stuetzstellen s) { return Interpoliere(s, 25); }


        //Kapitel 3.3
        public static Polynom operator *(Polynom a, Polynom b)
        {

            // Coefficient i sums a[j]*b[i-j] over the pairs both polynomials have: (1, 1) * (-1,
            // 1) gives (-1, 0, 1), that is x^2 - 1.
            int newGrad = a.Grad + b.Grad;
            double[] retC = new double[newGrad + 1];
            for (int i = 0; i <= newGrad; i++)
            {
                for (int j = 0; j <= i; j++)
                    if (a.Grad >= j && b.Grad >= (i - j))
                        retC[i] += a.Koeffizienten[j] * b.Koeffizienten[i - j];
            }
            return new Polynom(retC);
        }

        /// <summary>
        /// The scalar becomes a constant polynomial.
        /// </summary>
        public static Polynom operator *(double d, Polynom a) { return a * new Polynom(d); }
        public static Polynom operator *(Polynom a, double d) { return a * new Polynom(d); }
        public double this[float x]
        {
            get { return Value(x); }
        }
        public double Value(float x)
        {
            double erg = 0;
            for (int i = 0; i < Koeffizienten.Length; i++)
                erg += Koeffizienten[i] * Math.Pow(x, i);
            return erg;
        }
        public void Draw(System.Drawing.Graphics g, RectangleF View, Pen p)
        {
            // World units per pixel along each axis.
            float wx = View.Width / g.VisibleClipBounds.Width;
            float wy = View.Height / g.VisibleClipBounds.Height;
            PointF p1 = PointF.Empty, p2 = PointF.Empty;
            // One sample per pixel column; y is flipped because screen y grows downward. No line
            // is drawn to the first point, since p1 is still empty then.
            for (float i = g.VisibleClipBounds.Left; i < g.VisibleClipBounds.Right; i++)
            {
                float x = i * wx + View.Left;
                float y = (float)this[x];
                y = (y - View.Top) / wy;
                y = g.VisibleClipBounds.Height - y;
                p2 = new PointF(i, y);
                if (p1 != PointF.Empty) g.DrawLine(p, p1, p2);
                p1 = p2;
            }
        }

    }
    public class Stuetzstellen
    {
        public List<System.Drawing.PointF> Koordinaten = new List<PointF>();

        /// <summary>
        /// Memo of divided differences, ordered by Diff.CompareTo. Entries are never removed, so
        /// they stay tied to the points present when first computed.
        /// </summary>
        private readonly List<Diff> Diffs = new List<Diff>();
        public int Hits = 0;
        public int Misses = 0;

        /// <summary>
        /// Computes f[x_idx0..x_idx1] = (f[idx0+1..idx1] - f[idx0..idx1-1]) / (x_idx1 - x_idx0),
        /// reading each inner value from the memo or computing and inserting it. For points (0,1),
        /// (1,3), (2,7): DivDiff(0,1) = 2, DivDiff(1,2) = 4, DivDiff(0,2) = (4 - 2) / 2 = 1. The X
        /// values must differ.
        /// </summary>
        public double DivDiff(int idx0, int idx1)
        {
            if (idx0 == idx1) return Koordinaten[idx0].Y;
            else
            {

                double Diff1, Diff2;
                Diff c = new Diff();
                c.idx0 = idx0 + 1;
                c.idx1 = idx1;
                // A negative result is the complement of the insertion point, so Insert(~idx)
                // keeps the list sorted.
                int idx = Diffs.BinarySearch(c);
                if (idx < 0)
                {
                    c.erg = DivDiff(c.idx0, c.idx1);
                    Diffs.Insert(~idx, c);
                    Misses++;
                }
                else { Hits++; c.erg = Diffs[idx].erg; }
                Diff1 = c.erg;
                c = new Diff();
                c.idx0 = idx0;
                c.idx1 = idx1 - 1;
                idx = Diffs.BinarySearch(c);
                if (idx < 0)
                {
                    c.erg = DivDiff(c.idx0, c.idx1);
                    Diffs.Insert(~idx, c);
                    Misses++;
                }
                else { Hits++; c.erg = Diffs[idx].erg; }
                Diff2 = c.erg;
                return (Diff1 - Diff2) / (Koordinaten[idx1].X - Koordinaten[idx0].X);
            }
        }

        /// <summary>
        /// Product (x - x0)...(x - x_{i-1}), the Newton basis term paired with DivDiff(0, i). With
        /// x = 0, 1, 2, basis 2 is x^2 - x, and 1 + 2x + 1*(x^2 - x) = x^2 + x + 1 passes through
        /// all three points above.
        /// </summary>
        public Polynom NewtonBasis(int i)
        {
            if (i == 0) return new Polynom(1);
            Polynom P = new Polynom(-Koordinaten[0].X, 1);
            for (int j = 1; j < i; j++) P *= new Polynom(-Koordinaten[j].X, 1);
            return P;
        }

        public void Draw(Graphics g, RectangleF View, Pen p)
        {
            float wx = View.Width / g.VisibleClipBounds.Width;
            float wy = View.Height / g.VisibleClipBounds.Height;

            // Only points inside View are drawn, each as a 4-pixel circle centred on the mapped
            // position.
            foreach (PointF point in Koordinaten)
                if (View.Contains(point))
                {
                    PointF p2 = new PointF((point.X - View.Left) / wx, (point.Y - View.Top) / wy);
                    p2.Y = g.VisibleClipBounds.Height - p2.Y;
                    g.DrawEllipse(p, p2.X - 2, p2.Y - 2, 4, 4);
                }
        }
        /// <summary>
        /// Ordered by idx0, then idx1; erg plays no part, so a search key with erg 0 finds the
        /// stored entry.
        /// </summary>
        public class Diff : IComparable<Diff>
        {
            public int idx0;
            public int idx1;
            public double erg;
            public int CompareTo(Diff other)
            {
                if (idx0.CompareTo(other.idx0) == 0)
                    return idx1.CompareTo(other.idx1);
                else
                    return idx0.CompareTo(other.idx0);
            }
        }
    }
}
