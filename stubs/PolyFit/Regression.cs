// Stand-in for PolyFit.Regression (a VB polynomial regression library that no registry here serves):
// only the members NORDEREN.Mathematik.Polynom.Interpoliere calls. MathNet.Numerics does the fit.
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;

namespace PolyFit
{
    /// <summary>
    /// Least-squares polynomial through the added points. The fitted degree is Degree, or one less than the
    /// number of distinct x values when there are fewer points; higher coefficients are 0.
    /// </summary>
    public class Regression
    {
        private readonly List<double> xs = new List<double>(), ys = new List<double>();
        private double[] coeff;

        public int Degree { get; set; }

        public void XYAdd(double x, double y)
        {
            xs.Add(x);
            ys.Add(y);
            coeff = null;
        }

        /// <summary>
        /// Coefficient of x^i (the VB indexed property Coeff(i)).
        /// </summary>
        public double get_Coeff(int i)
        {
            if (coeff == null)
            {
                int order = Math.Min(Degree, xs.Distinct().Count() - 1);
                coeff = order < 0 ? new double[0] : Fit.Polynomial(xs.ToArray(), ys.ToArray(), order);
            }
            return i < coeff.Length ? coeff[i] : 0.0;
        }
    }
}
