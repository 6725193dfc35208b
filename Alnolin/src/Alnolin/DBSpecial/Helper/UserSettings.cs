using System.Data.Common;
using System.Data.SqlClient;
using System;
using NORDEREN.DB;

namespace Alnolin.DBSpecial.Helper
{
	/// <summary>
	/// Einstellungen des Nutzers
	/// </summary>
	public class UserSettings
	{
		public bool Eml { get; set; }

		public static UserSettings Get(decimal UserId)
		{
			var settings = new UserSettings();
			// This reads only the 'eml' setting. The column is named Usernamen but it is compared
			// with the numeric user ID.
			var sql = "SELECT Value FROM UserSettings WHERE Usernamen=@UID AND Setting='eml'";
			object val;

			using (var con = ConnectionManager.GetConnection()) 
			{
				val = con.Execute(sql, "@UID", UserId);
			}

			// With no row or NULL, Eml stays false. The stored value is a bit, "True"/"False" or "1"/"0".
			if(val != null && val != DBNull.Value)
				settings.Eml = val is string s && int.TryParse(s, out var zahl) ? zahl != 0 : Convert.ToBoolean(val);

			return settings;
		}
	}
}
