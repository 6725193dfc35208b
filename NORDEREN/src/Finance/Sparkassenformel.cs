using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS3001 
#pragma warning disable CS3002 


namespace NORDEREN.Finance
{
	/// <summary>
	/// Verstetigte Sparkassenformel, mit wohldefiniertem Algorithmus.
	/// </summary>
	public class Sparkassenformel
	{
		/// <summary>
		/// Für decimals sind keine Potenzen vorgesehen...
		/// </summary>
		protected static decimal pow(decimal a, decimal b)
		{
			return (decimal)Math.Pow((double)a, (double)b);
		}
		
		protected static double pow(double a, double b)
		{
			return Math.Pow(a, b);
		}

		/// <summary>
		/// "(*)" marks that an input changed since the last calculation.
		/// </summary>
		public override string ToString()
		{
			return string.Format("K0={0:#,##0.00} €, R={1:#,##0.00} €, z={2:}, Kn={3:#,##0.00} €, n={4} {5}", _Anfangskapital, _Rate, _Zinssatz, _Endkapital, _Laufzeit, dirty?"(*)":"");
		}
		/// <summary>
		/// Kalkuliert das Anfangskapital aus den Vorgaben.
		/// </summary>
		protected virtual void CalculateAnfangskapital()
		{
			decimal qStnq = (decimal)pow(q, _Laufzeit);
			// Solves Kn = K0·q^n + R·(q^n - 1)/(q - 1) for K0.
			_Anfangskapital = (_Endkapital - _Rate * Rentenfaktor) / qStnq;
		}

		protected virtual void CalculateRate()
		{
			decimal qStnq = (decimal)pow(q, _Laufzeit);
			// The same equation solved for R.
			_Rate = (_Endkapital - _Anfangskapital * qStnq) / Rentenfaktor;
		}


		public virtual void CalculateZinssatz(decimal epsilon=0.0000001M, int maxIterations = 10000)
		{
			// Endkapital gleich Anfangskapital plus Raten - null Zinssatz
			if (_Endkapital == _Anfangskapital + _Rate * (decimal)_Laufzeit) _Zinssatz = 0.0;
			// Laufzeit gleich null, Zinssatz +∞ oder -∞
			else if (_Laufzeit == 0.0) _Zinssatz = Double.PositiveInfinity * Math.Sign(_Endkapital - _Anfangskapital);
			// Newtonsches Verfahren für nichttriviale Probleme
			else
			{
				// Schätzwert für Q z.B. 1.01
				decimal Qn = 1.0M+1.0M/100.0M;
				// Vorgängerwert
				decimal Qn_1;
				// Zum Start: setze auf irgendwas, das so weit weg ist, dass die
				// Iteration starten kann.
				Qn_1 = default(decimal);
				// Newtonsches Verfahren Q(n) = Q(n-1)-Kn(Q(n-1))/Kn'(Q(n-1));
				while ((Math.Abs(Qn-Qn_1) > epsilon) && (maxIterations-- > 0))
				{
					Qn_1 = Qn;
					// Newton step on Kn(Q) = 0. The loop stops when the step falls below epsilon
					// or after maxIterations steps.
					Qn = Qn - Kn(Qn) / dKn(Qn);
				}
				// Out pops q.
				_Zinssatz = ((double)Qn - 1.0)*100.0;
			}
		}
		/// <summary>
		/// Laufzeitendkapitalisierungsfunktion als Formelergebnis
		/// </summary>
		/// <param name="Q">Ein Q der Gleichung einsetzen</param>
		/// <returns>Formelergebnis</returns>
		private decimal Kn(decimal Q)
		{
			// Zero exactly when Q reproduces the given end capital.
			return _Anfangskapital * pow(Q, (decimal)_Laufzeit) + _Rate * (pow(Q, (decimal)_Laufzeit) - 1.0M) / (Q - 1.0M) - _Endkapital;
		}

		/// <summary>
		/// Derivative of Kn with respect to Q. It returns zero for Q = 0 or a zero term.
		/// </summary>
		private decimal dKn(decimal Q)
		{
			if (Q==decimal.Zero || _Laufzeit==0.0) return decimal.Zero; 
			
			// Abgekaspert wegen den harten decimal-Typen der math-Routinen.
			decimal n = (decimal)_Laufzeit;
			// Blockteil 2
			decimal b2 = (n - 1.0M) * pow(Q,n+1.0M) - n * pow(Q, n) + Q;
			// und die ganze Geschichte zusammen:
			decimal b = _Rate * b2;
			b /= (decimal)Math.Pow((double)(Q - 1.0M), 2.0);
			b += n * _Anfangskapital * pow(Q, n);
			b /= Q;
			return b;
		}

		protected virtual void CalculateEndkapital()
		{
			decimal qStnq = (decimal)pow(q, _Laufzeit);
			_Endkapital = _Anfangskapital * qStnq + _Rate * Rentenfaktor;
		}

		protected virtual void CalculateLaufzeit()
		{	// Alles wieder in double
			double K0 = (double)_Anfangskapital, R = (double)_Rate, Kn = (double)_Endkapital;
			// The same equation solved for n, using logarithms; without interest the rates only add up.
			if (q == 1.0) _Laufzeit = (Kn - K0) / R;
			else _Laufzeit = ((Math.Log(Kn * (q - 1.0) + R) - Math.Log(K0 * q - K0 + R))) / Math.Log(q);
		}

		/// <summary>
		/// Only the requested target is recomputed, and only when it is not one of the last four
		/// properties set. All other fields are treated as inputs.
		/// </summary>
		protected virtual void Calculate(BerechnungsZiel Modus)
		{
			if (!dirty || Vorgaben.Skip(Vorgaben.Count - 4).Contains(Modus)) return;
			switch (Modus)
			{
				case BerechnungsZiel.Anfangskapital: CalculateAnfangskapital(); break;
				case BerechnungsZiel.Rate: CalculateRate(); break;
				case BerechnungsZiel.Zinssatz: CalculateZinssatz(0.0000001M, 10000); break;
				case BerechnungsZiel.Endkapital: CalculateEndkapital(); break;
				case BerechnungsZiel.Laufzeit: CalculateLaufzeit(); break;
			}
			dirty = false;
		}
		#region Properties
		public decimal Anfangskapital
		{
			get { Calculate(BerechnungsZiel.Anfangskapital); return _Anfangskapital; }
			// Setters mark the object dirty only on an actual change, so repeated reads reuse the
			// result.
			set { Vorgabe(BerechnungsZiel.Anfangskapital); if (_Anfangskapital != value) { _Anfangskapital = value; dirty = true; } }
		}
		decimal _Anfangskapital = 0M;

		public decimal Rate
		{
			get { Calculate(BerechnungsZiel.Rate); return _Rate; }
			set { Vorgabe(BerechnungsZiel.Rate); if (_Rate != value) { _Rate = value; dirty = true; } }
		}
		decimal _Rate = 0M;
	
		double _Zinssatz = 0.0;
		/// <summary>
		/// Gibt den Zinssatz in Prozent an. Beispiel: 6% wird als 6 eingegeben.
		/// Die Umrechnung zur Formel erfolgt intern.
		/// </summary>
		public double Zinssatz
		{
			get { Calculate(BerechnungsZiel.Zinssatz); return _Zinssatz; }
			set { Vorgabe(BerechnungsZiel.Zinssatz); if (_Zinssatz != value) { _Zinssatz = value;  dirty = true; } }
		}
		/// <summary>
		/// Hilfsvariable, schöner zu lesen als dauernd 1.0+_Zinssatz/100
		/// </summary>
		protected double q
		{
			get
			{
				// Example: a Zinssatz of 6 gives q = 1.06.
				return 1.0 + _Zinssatz / 100.0;
			}
		}
		/// <summary>
		/// (q^n - 1)/(q - 1), der Wert der Raten am Ende; ohne Zins die Laufzeit
		/// </summary>
		protected decimal Rentenfaktor
		{
			get { return q == 1.0 ? (decimal)_Laufzeit : ((decimal)pow(q, _Laufzeit) - 1) / ((decimal)q - 1); }
		}
		decimal _Endkapital = 0M;

		public decimal Endkapital
		{
			get { Calculate(BerechnungsZiel.Endkapital); return _Endkapital; }
			set { Vorgabe(BerechnungsZiel.Endkapital); if (_Endkapital != value) { _Endkapital = value; dirty = true; } }
		}

		double _Laufzeit=0.0;
		/// <summary>
		/// Gibt die Laufzeit in Jahren an, Zahlungstermin ist immer Jahresende.
		/// </summary>
		public double Laufzeit
		{
			get { Calculate(BerechnungsZiel.Laufzeit); return _Laufzeit; }
			set { Vorgabe(BerechnungsZiel.Laufzeit); if (_Laufzeit != value) { _Laufzeit = value; dirty = true; } }
		}
		#endregion
		/// <summary>
		/// Die Formel berechnet nach dirty-Pattern
		/// </summary>
		protected bool dirty = false;
		/// <summary>
		/// The properties set, the one set last at the end
		/// </summary>
		readonly List<BerechnungsZiel> Vorgaben = new List<BerechnungsZiel>();
		void Vorgabe(BerechnungsZiel Ziel) { Vorgaben.Remove(Ziel); Vorgaben.Add(Ziel); }
		protected enum BerechnungsZiel { Anfangskapital, Rate, Zinssatz, Endkapital, Laufzeit };

		public Sparkassenformel()
		{
		}
	}
}
