/*
 * Reads a delimited text file into a DataTable by passing the file name, delimiter and encoding
 * unchanged to csv_tfp.Standard.Csv.ToDataTable.
 */
using System.Data;
using System.Text;

namespace NORDEREN.Text
{
	public class CSVTool
	{
        static public DataTable ToDataTable(string FileName, string Delimiter = ","
                                                            , Encoding Encoding = default(Encoding))
        {
            return csv_tfp.Standard.Csv.ToDataTable(FileName,
                                                    Delimiter,
                                                    Encoding);
        }
	}
}
