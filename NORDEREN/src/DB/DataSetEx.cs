using System.Data;
using System.IO;

namespace NORDEREN.DB {

	/// <summary>Auflösung von Tabellen in SingleSourceTables, maßgefertigt für Excel.</summary>
	[System.Serializable]
	public class DataSetEx : DataSet {

		/// <summary>Konvertieren aus einem string (Filename or content)</summary>
		/// <returns>
		/// The <see cref="DataSetEx" />.
		/// </returns>
		/// <param name="FilenameOrContents">File or contentname</param>
		public static implicit operator DataSetEx(string FilenameOrContents) {
			// An existing file path is read as a file. Any other string is parsed as XML text, so
			// a path to a missing file fails as malformed XML.
			DataSetEx ret = new DataSetEx();
			if (File.Exists(FilenameOrContents))
				ret.ReadXml(FilenameOrContents);
			else
				ret.ReadXml(new StringReader(FilenameOrContents));
			return ret;
		}

		public static DataSetEx ReadDataSet(string FilenameOrContents) => (DataSetEx)FilenameOrContents;

	}
}
