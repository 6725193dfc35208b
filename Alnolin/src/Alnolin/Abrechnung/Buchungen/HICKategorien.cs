/*
 * Defines the category names HIC bookings are grouped under.
 */
namespace Alnolin.Abrechnung.Buchungen
{
	public enum HICKategorien
	{
		Fonds,
		Kredit,
		Versicherung,
		Immobilie,
		Servicegebuehr
	}
}
