using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace NORDEREN.DB
{
    /// <summary>
    /// Creates a SQL Server table, a #temp table too, from the column schema of a DataTable, so
    /// that the DataTable can then be bulk copied into it.
    /// </summary>
    public class SqlTableCreator
    {
        private readonly SqlConnection Connection;
        private readonly SqlTransaction Transaction;

        /// <summary>
        /// Name of the table to create, as it goes into the SQL ("#tmpIDs", "dbo.Liste").
        /// </summary>
        public string DestinationTableName { get; set; }

        public SqlTableCreator(SqlConnection Connection) : this(Connection, null) { }
        public SqlTableCreator(SqlConnection Connection, SqlTransaction Transaction)
        {
            this.Connection = Connection;
            this.Transaction = Transaction;
        }

        /// <summary>
        /// Runs CREATE TABLE with one column per DataColumn: same name, a matching SQL type, and
        /// NOT NULL where the column doesn't allow DBNull.
        /// </summary>
        public void CreateFromDataTable(DataTable dt)
        {
            var spalten = dt.Columns.Cast<DataColumn>().Select(c =>
                "[" + c.ColumnName.Replace("]", "]]") + "] " + SqlTyp(c) + (c.AllowDBNull ? " NULL" : " NOT NULL"));
            using (SqlCommand cmd = new SqlCommand($"CREATE TABLE {DestinationTableName} ({string.Join(", ", spalten)})", Connection, Transaction))
                cmd.ExecuteNonQuery();
        }

        private static readonly Dictionary<Type, string> Typen = new Dictionary<Type, string>
        {
            { typeof(bool), "bit" }, { typeof(byte), "tinyint" }, { typeof(short), "smallint" },
            { typeof(int), "int" }, { typeof(long), "bigint" }, { typeof(float), "real" },
            { typeof(double), "float" }, { typeof(DateTime), "datetime" }, { typeof(DateTimeOffset), "datetimeoffset" },
            { typeof(TimeSpan), "time" }, { typeof(Guid), "uniqueidentifier" }, { typeof(char), "nchar(1)" },
            { typeof(byte[]), "varbinary(max)" },
        };

        private static string SqlTyp(DataColumn c)
        {
            if (c.DataType == typeof(decimal))
            {
                // The scale is the largest one among the values, so none of them is rounded.
                int scale = c.Table.Rows.Cast<DataRow>().Where(r => r[c] is decimal)
                    .Select(r => (decimal.GetBits((decimal)r[c])[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                return $"decimal(38, {scale})";
            }
            if (Typen.TryGetValue(c.DataType, out string typ))
                return typ;
            // Strings and anything else go in as text.
            return c.MaxLength > 0 && c.MaxLength <= 4000 ? $"nvarchar({c.MaxLength})" : "nvarchar(max)";
        }
    }
}
