/*
 * Books a contract part's override amount as an outgoing entry on a main account, chosen by the
 * distribution type.
 */
using System.Collections.Generic;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business
{
	public class OverrideAbrechnung : VertragsTeilAbrechnung
	{
		public OverrideAbrechnung(NormalAbrechnung a) : base(a) { }

		#region Eigenschaften

		public List<Ausgangsbuchung> Ergebnis { get; private set; } = new List<Ausgangsbuchung>();

		#endregion Eigenschaften

		#region Methoden

		/// <summary>
		/// Each call appends one entry with f.Override as both Brutto and Netto and Beteiligungsart
		/// O. The Normal type books to the billing Mandant with v.Hauptkonto; every other type
		/// books to the holding Mandant's main account taken from its settings.
		/// </summary>
		internal void Add()
		{
			decimal MandantenID;
			decimal Hauptkonto;

			if(g.IsNormal)
			{
				Melden("Gemäß Verteilungsart \"Normal\" wird der Override auf den Abrechnungsmandanten(!) gebucht.");
				MandantenID = f.Abrechnungsmandant;
				Hauptkonto = v.Hauptkonto;
			}
			else
			{
				Melden("Gemäß Verteilungsart \"" + g.Verteilungsart + "\" wird der Override auf das Hauptkonto des Holdingmandanten gebucht.");
				MandantenID = v.HoldingMandant;
				Hauptkonto = v.dm.ManEinstellungen.HauptkontoFor(v.HoldingMandant);
			}

			Ergebnis.Add(new Ausgangsbuchung(v, f, g.Geldeingangsmandant, Hauptkonto,
				f.Override, f.Override, f.Einheiten, MandantenID, Beteiligungsarten.O, Hauptkonto,
				null, null, Abrechnung.Username));
		}

		#endregion Methoden
	}
}
