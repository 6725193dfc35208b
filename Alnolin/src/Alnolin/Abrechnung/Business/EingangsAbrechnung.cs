/*
 * Collects the incoming bookings for a NormalAbrechnung in the order Add is called, with no
 * filtering or duplicate check.
 */
using System.Collections.Generic;
using Alnolin.DBSpecial.Helper;
using NORDEREN.Sys;
using System.Xml.Serialization;

namespace Alnolin.Abrechnung.Business
{
	public class EingangsAbrechnung : VertragsTeilAbrechnung
	{
		public List<Eingangsbuchung> Ergebnis { get; private set; } = new List<Eingangsbuchung>();

		public EingangsAbrechnung(NormalAbrechnung a) : base(a) { }

		public void Add(Eingangsbuchung b) => Ergebnis.Add(b);
	}
}
