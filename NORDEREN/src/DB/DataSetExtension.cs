using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using NORDEREN.Sys;
using System.Linq;

namespace NORDEREN.DB {
	public static class DataSetExtension {
		public static void FromExcelWorkbook(this DataSet bookData, string fileName) {

			//using Microsoft.Jet.OLEDB to read from Excel 2003 or less
			//use Microsoft.ACE.OLEDB to read from Excel 2007 or above.
			//Open the Excel workbook
			//For Office 2003 or less -> "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + fileName + "; Jet OLEDB:Engine Type=5;Extended Properties=\"Excel 8.0;HDR=Yes;IMEX=1\""
			//For Office 2007 or above -> "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + fileName + "; Jet OLEDB:Engine Type=5;Extended Properties=\"Excel 12.0;HDR=YES;IMEX=1\";";

			string connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + fileName + "; Jet OLEDB:Engine Type=5;Extended Properties=\"Excel 8.0;\"";
			// The Jet 4.0 provider runs only in a 32-bit process and reads .xls workbooks.
			using (var conn = new OleDbConnection(connectionString)) {
				conn.Open();

				var sheets = conn.GetTableNames().Select(x => x.Filter("'".ToCharArray(), false)).ToList();
				// Each sheet becomes one table in bookData, in the order the sheet names are
				// listed.
				foreach (var sheetName in sheets)
					bookData.Tables.Add(conn.Fill("SELECT * FROM [" + sheetName + "]"));
			}
		}
	}
}
