namespace Alnolin.DBSpecial.Vertraege
{
	/// <summary>
	/// Unbekannt = 0 is the default value of an uninitialised field. Partnerschaft with 3 sits
	/// between Ledig and GetrenntLebend, so sorting by number is not alphabetical.
	/// </summary>
	public enum Familienstaende
	{
 		/// <summary>
 		/// Unbekannt
 		/// </summary>
		[Label("unbekannt")]
 		Unbekannt = 0,
 		/// <summary>
 		/// verheiratet
 		/// </summary>
		[Label("verheiratet")]
 		Verheiratet = 1,
 		/// <summary>
 		/// ledig
 		/// </summary>
		[Label("ledig")]
 		Ledig = 2,
		/// <summary>
		/// eingetragene Lebenspartnerschaft
		/// </summary>
		[Label("Partnerschaft")]
		Partnerschaft = 3,
 		/// <summary>
 		/// getrennt lebend
 		/// </summary>
		[Label("getrennt lebend")]
 		GetrenntLebend = 4,
 		/// <summary>
 		/// geschieden
 		/// </summary>
		[Label("geschieden")]
 		Geschieden = 5,
 		/// <summary>
 		/// Verwitwet
 		/// </summary>
		[Label("verwitwet")]
 		Verwitwet = 6
	}
}
