namespace Alnolin.DBSpecial.Helper
{
	/// <summary>
	/// Sucharten
	/// </summary>
	internal enum Suchart
	{
		/// <summary>
		/// The numeric values may be stored or passed on, so they must not be renumbered.
		/// </summary>
		Kunde = 0,
		Vertrag = 1,
		Mitarbeiter = 2
	}
}
