namespace Alnolin.DBSpecial.Vertraege
{
	/// <summary>
	/// 0 is the default when nothing is known. The values are ordered from Hauptschule up to
	/// Abitur.
	/// </summary>
	public enum Schulabschluesse
	{
		/// <summary>
		/// Unbekannt
		/// </summary>
		[Label("Unbekannt")]
		Unbekannt = 0,
		/// <summary>
		/// Hauptschule
		/// </summary>
		[Label("Hauptschule")]
		Hauptschule = 1,
		/// <summary>
		/// Realschule
		/// </summary>
		[Label("Realschule")]
		Realschule = 2,
		/// <summary>
		/// FH-Reife
		/// </summary>
		[Label("Fachhochschulreife")]
		Fachhochschulreife = 3,
		/// <summary>
		/// Abitur
		/// </summary>
		[Label("Abitur")]
		Abitur = 4
	}
}
