/*
 * Defines combinable permission flags, each a separate power of two.
 */
using System;

namespace Alnolin.DBSpecial.Helper
{
	[Flags]
	public enum Berechtigungen
	{
		Keine = 0,
		Lesen = 1,
		Aendern = 2,
		Loeschen = 4,
		DokLesen = 8,
		DokAendern = 16,
		DokLoeschen = 32,
		DokAnlegen = 64,
		LoeschenFremd = 128
	}
	
}
