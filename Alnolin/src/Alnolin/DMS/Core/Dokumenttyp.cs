using System;
using System.Data.SqlClient;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.DMS.Core
{
	/// <summary>
	/// These are flags, so one int stores several document types. Each value is a power of two: 2^0
	/// up to 2^26 for SPEZIALANALYSE. A plain int can hold up to 2^30, so at most four more types
	/// fit before the underlying type would have to change.
	/// </summary>
	[Flags]
	public enum Dokumenttyp
	{
		/// <summary>
		/// Personalausweis
		/// </summary>
		Personalausweis = 1,
		/// <summary>
		/// Datenschutzerklaerung
		/// </summary>
		Datenschutzerklaerung = 2,
		/// <summary>
		/// Maklervollmacht
		/// </summary>
		Maklervollmacht = 4,
		/// <summary>
		/// Quittierte Erstinformation
		/// </summary>
		QuittierteErstinformation = 8,
		/// <summary>
		/// Rentenversicherungsinfo
		/// </summary>
		Renteninfo = 16,
		/// <summary>
		/// Analyseunterlagen
		/// </summary>
		Analyseunterlagen = 32,
		/// <summary>
		/// Eheurkunde
		/// </summary>
		Eheurkunde = 64,
		/// <summary>
		/// Ehevertrag
		/// </summary>
		Ehevertrag = 128,
		/// <summary>
		/// Führerschein
		/// </summary>
		Fuehrerschein = 256,
		/// <summary>
		/// Maklervertrag
		/// </summary>
		Maklervertrag = 512,
		/// <summary>
		/// Umschlüsselungsvollmacht
		/// </summary>
		Umschluesselungsvollmacht = 1024,
		/// <summary>
		/// Kündigungs- und Änderungsvollmacht
		/// </summary>
		KuendigungsUndAenderungsvollmacht = 2048,
		/// <summary>
		/// Auskunftsvollmacht
		/// </summary>
		Auskunftsvollmacht = 4096,
		/// <summary>
		/// Abschlussvollmacht
		/// </summary>
		Abschlussvollmacht = 8192,
		/// <summary>
		/// Abtretungserklärung
		/// </summary>
		Abtretungserklaerung = 16384,
		/// <summary>
		/// Betreuungsvereinbarung
		/// </summary>
		Betreuungsvereinbarung = 32768,
		/// <summary>
		/// Willkommensschreiben
		/// </summary>
		Willkommensschreiben = 65536,
		/// <summary>
		/// Geburtsurkunde
		/// </summary>
		Geburtsurkunde = 131072,
		/// <summary>
		/// Rahmenvertrag Finanzanlagenvermittlung
		/// </summary>
		RahmenverFinanzanlagenvermittlung = 262144,
		/// <summary>
		/// Vorsorgevollmacht
		/// </summary>
		VORSORGEVOLLMACHT = 524288,
		/// <summary>
		/// Patientenverfügung
		/// </summary>
		PATIENTENVERFUEGUNG = 1048576,
		/// <summary>
		/// Satzung
		/// </summary>
		SATZUNG = 2097152,
		/// <summary>
		/// Handelsregisterdeckblatt
		/// </summary>
		HANDELSREGISTER = 4194304,
		/// <summary>
		/// Organigramm
		/// </summary>
		ORGANIGRAMM = 8388608,
		/// <summary>
		/// Regulierungsbogen
		/// </summary>
		REGULIERUNGSBOGEN = 16777216,
		/// <summary>
		/// Versorgungsordnung
		/// </summary>
		VERSORGUNGSORDNUNG = 33554432,
		/// <summary>
		/// SA
		/// </summary>
		SPEZIALANALYSE = 67108864,
	}

	
}
