using System.Data.SqlClient;
using NORDEREN.DB;
using System.Data.Common;

namespace Alnolin.Abrechnung.Business
{
	/// <summary>
	/// Beteiligungsarten
	/// </summary>
	public enum Beteiligungsarten
	{
		/// <summary>
		/// E = Eigenversicherung
		/// </summary>
		E = 'E',
		/// <summary>
		/// T = Tochterbeteiligung
		/// </summary>
		T = 'T',
		/// <summary>
		/// O = Ohne Beteiligung
		/// </summary>
		O = 'O',
		/// <summary>
		/// Z = Inspektionsbeteiligung
		/// </summary>
		Z = 'Z',
		/// <summary>
		/// A = Abwerbebeteiligung
		/// </summary>
		A = 'A',
		/// <summary>
		/// P = Planziel
		/// </summary>
		P ='P',
		/// <summary>
		/// Pauschalprovision, gespeichert als P
		/// </summary>
		Pauschale = P
	}
}
