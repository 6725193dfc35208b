/*
 * Internal contract for building a DataTable from a type, a list or a single value.
 */
namespace NORDEREN.DB {
	using System.Data;
	using System.Collections.Generic;
	
	interface IDataTableImporter {
		DataTable CreateFromType<T>();
		DataTable CreateFromList<T>(List<T> list);
		DataTable CreateFromValue<T>(T value);
	}
}
