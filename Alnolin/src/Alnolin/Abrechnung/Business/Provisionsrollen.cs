using NORDEREN.DB;
using System.Data.SqlClient;
using Alnolin.DBSpecial.Vertraege;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business
{
	/// <summary>
	/// Provisionsrollen
	/// </summary>
	public enum Provisionsrollen
	{
		/// <summary>
		/// Betreuer
		/// </summary>
		Betreuer,
		/// <summary>
		/// Erster Vermittler
		/// </summary>
		AV1,
		/// <summary>
		/// Zweiter Vermittler
		/// </summary>
		AV2
	}
}
