using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;
using Alnolin.Abrechnung.Business;
using NORDEREN.Sys;

namespace Alnolin.Abrechnung.Business
{
    public class ProvisionsManager : BaseManager
    {
        protected class FreigabeComparer : IEqualityComparer<Freigabe>
        {
            /// <summary>
            /// Two releases are equal when contract and cancellation id match.
            /// </summary>
            public bool Equals(Freigabe x, Freigabe y) => x.VertragsID == y.VertragsID && x.StornoID == y.StornoID;

            /// <summary>
            /// The hash casts both ids to int; a release without StornoID uses the default value
            /// for it.
            /// </summary>
            public int GetHashCode(Freigabe obj) => (int)obj.VertragsID * (int)obj.StornoID.GetValueOrDefault() % int.MaxValue;
        }

        /// <summary>
        /// Gibt eine Tabelle mit allen RTC-Werten aller <paramref name="buchungen"/> zurück.
        /// </summary>
        internal static DataTable CreateTransport<T>(List<T> buchungen)
        {
            // Builds one column per public property, with nullable types unwrapped because
            // DataTable columns cannot be Nullable; null values become DBNull.
            var result = new DataTable();
            var properties = typeof(T).GetProperties();
            foreach (var p in properties)
                result.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
            foreach (var b in buchungen)
            {
                var row = result.NewRow();
                foreach (var p in properties)
                    row[p.Name] = p.GetValue(b) ?? DBNull.Value;
                result.Rows.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Rounds decimal values to the scale of the target column before the bulk insert, so
        /// the database does not reject or alter them; with umgekehrt the mapping is read from
        /// value to key.
        /// </summary>
        internal static void PrepareDezimalwerte(DataTable daten, DbConnection connection, DbTransaction transaction, string tabelle, Dictionary<string, string> mapping, bool umgekehrt = false)
        {
            var typeInformation = new Dictionary<string, (byte Type, byte Scale)>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT name, system_type_id, scale FROM sys.columns WHERE object_id = OBJECT_ID(@Tabelle)";
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@Tabelle";
                parameter.DbType = DbType.String;
                parameter.Value = tabelle;
                command.Parameters.Add(parameter);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        typeInformation.Add(reader.GetString(0), (reader.GetByte(1), reader.GetByte(2)));
                }
            }
            foreach (var pair in mapping)
            {
                var columnName = umgekehrt ? pair.Value : pair.Key;
                // Throws KeyNotFoundException if a mapped name is not a column of the table.
                var databaseInformation = typeInformation[umgekehrt ? pair.Key : pair.Value];
                // 106: decimal / 108: numeric
                if (databaseInformation.Type != 106 && databaseInformation.Type != 108)
                    continue;
                var column = daten.Columns[columnName];
                foreach (DataRow row in daten.Rows)
                {
                    if (row.IsNull(column))
                        continue;
                    var value = new System.Data.SqlTypes.SqlDecimal((decimal)row[column]);
                    // AdjustScale with fRound true rounds: 5.7057 into scale 2 becomes 5.71.
                    if (value.Scale > databaseInformation.Scale)
                        row[column] = System.Data.SqlTypes.SqlDecimal.AdjustScale(value, databaseInformation.Scale - value.Scale, true).Value;
                }
            }
        }

        public ProvisionsManager(DataManager dm) : base(dm) { }
    }
}
