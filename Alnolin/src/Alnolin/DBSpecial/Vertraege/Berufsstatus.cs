namespace Alnolin.DBSpecial.Vertraege
{
 	/// <summary>
 	/// The numbers are stored values, so existing ones must not be changed. 18 is not assigned. The
 	/// Label texts are the display names and are separate from the member names.
 	/// </summary>
 	public enum Berufsstatus
	{
  		/// <summary>
  		/// Unbekannt
  		/// </summary>
		[Label("Unbekannt")]
  		Unbekannt = 0,
  		/// <summary>
  		/// Arbeitnehmer
  		/// </summary>
		[Label("Arbeitnehmer")]
  		Arbeitnehmer = 1,
  		/// <summary>
  		/// Arbeitnehmer ÖD
  		/// </summary>
		[Label("Arbeitnehmer Öff. Dienst")]
  		ArbeitnehmerOeffDienst = 2,
  		/// <summary>
  		/// Beamter
  		/// </summary>
		[Label("Beamter")]
  		Beamter = 3,
  		/// <summary>
  		/// Heilfürsorgeberechtigter
  		/// </summary>
		[Label("Heilfürsorgeberechtigte")]
  		Heilfuersorgeberechtigte = 4,
  		/// <summary>
  		/// Landwirt
  		/// </summary>
		[Label("Landwirt")]
  		Landwirt = 5,
  		/// <summary>
  		/// sebständig: Gewerbe
  		/// </summary>
		[Label("Selbständige: Gewerbe")]
  		SelbstaendigeGewerbe = 6,
  		/// <summary>
  		/// selbständig: Freiberufler
  		/// </summary>
		[Label("Selbständige: Freiberufler")]
  		SelbstaendigeFreiberufler = 7,
  		/// <summary>
  		/// Auszubildende
  		/// </summary>
		[Label("Auszubildende")]
  		Auszubildende = 8,
		/// <summary>
		/// Student
		/// </summary>
		[Label("Student")]
		Student = 9,
  		/// <summary>
  		/// arbeitslos
  		/// </summary>
		[Label("Arbeitslose/r")]
  		Arbeitslose = 10,
  		/// <summary>
  		/// Hausfrau/-mann
  		/// </summary>
		[Label("Hausfrau/-mann")]
  		HausfrauMann = 11,
  		/// <summary>
  		/// Kind nicht berufstätig
  		/// </summary>
		[Label("Kind: nicht berufstätig")]
  		KindNichtBerufstaetig = 12,
  		/// <summary>
  		/// Kind berufstätig
  		/// </summary>
		[Label("Kind: berufstätig")]
  		KindBerufstaetig = 13,
  		/// <summary>
  		/// Rentner
  		/// </summary>
		[Label("Rentner")]
  		Rentner = 14,
  		/// <summary>
  		/// Pensionär
  		/// </summary>
		[Label("Pensionär")]
  		Pensionaer = 15,
 		/// <summary>
 		/// Geschäftsführer
 		/// </summary>
		[Label("GF (sozialvers.-befreit)")]
 		GfSozialversBefreit = 16,
 		/// <summary>
 		/// Leitender Angestellter
 		/// </summary>
		[Label("ltd. Angestellte")]
 		LtdAngestellte = 17,
 		/// <summary>
 		/// Geschäftsführer
 		/// </summary>
		[Label("GF")]
 		Gf = 19,
 		/// <summary>
 		/// Geringf. beschäftigt
 		/// </summary>
		[Label("geringf. beschäftigt")]
 		GeringfBeschaeftigt = 20,
 		/// <summary>
 		/// Geringf. beschäftigt
 		/// </summary>
		[Label("geringf. beschäftigt (+ RV)")]
 		GeringfBeschaeftigtPlusRv = 21,
 		/// <summary>
 		/// Soldat
 		/// </summary>
		[Label("Soldat")]
 		Soldat = 22,
		/// <summary>
		/// Vorstand
		/// </summary>
		[Label("Vorstand")]
		Vorstand = 23,
		/// <summary>
		/// Vorstand ÖD
		/// </summary>
		[Label("Vorstand Öff. Dienst")]
		VorstandOeffDienst = 24,
		/// <summary>
		/// GF ÖD
		/// </summary>
		[Label("GF Öff. Dienst")]
		GfOeffDienst = 25,
		/// <summary>
		/// Dualer Student
		/// </summary>
		[Label("Student (Dual)")]
		StudentDual = 26
	}
}
