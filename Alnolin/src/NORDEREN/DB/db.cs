/*
 * Lets code that holds IDbConnection and IDbTransaction use DbConnectionExtension.Inject to load a
 * DataTable into a named table, by casting to the Db* types and mapping the option enum. It also
 * builds commands with their text and parameters set, and wraps a CSV reader that returns a
 * DataTable.
 */
using System;
using System.Data;
using System.Data.Common;

namespace NORDEREN.DB
{
    public static class IDbConnectionExtension
    {

        public enum InjectOption
        {
            /// <summary>
            /// Value 0 and the default in both overloads.
            /// </summary>
            FailIfExists,
            Overwrite,
            Append
        }
        /// <summary>
        /// Casts throw InvalidCastException for connections or transactions that are not Db* types.
        /// The option is cast by numeric value, so member order must match
        /// DbConnectionExtension.InjectOption.
        /// </summary>
        public static void Inject(IDbConnection connection, IDbTransaction transaction, DataTable dt, string tableName, InjectOption useExisting = InjectOption.FailIfExists)
        {
            DbConnection ConnectionC = (DbConnection)connection;
            // A null transaction casts to null without throwing, so the overload below can pass no
            // transaction.
            DbTransaction transactionC = (DbTransaction)transaction;

            DbConnectionExtension.Inject(ConnectionC, transactionC, dt, tableName, (DbConnectionExtension.InjectOption)useExisting);
        }
        public static void Inject(this IDbConnection connection, DataTable dataTable, string tableName, InjectOption Option = InjectOption.FailIfExists) =>
            Inject(connection, null, dataTable, tableName, Option);
    }

    public static class IDbConnectionBridgeExtensions
    {
        public static IDbCommand CreateCommand(this IDbConnection connection, string commandText, params object[] parameters)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = commandText;

            // Parameters are added after the text is set; an empty params array still reaches
            // AddParameters.
            cmd.AddParameters(parameters);

            // The command is returned unexecuted, so the caller must dispose it.
            return cmd;
        }
    }
}

namespace ixvaro.BJ.Text
{
    public static class CSVTool
    {
        public static DataTable ToDataTable(string fileName, string delimiter = ",",
            System.Text.Encoding encoding = null)
        {
            // A null encoding is passed on unchanged.
            return csv_tfp.TFP.Csv.ToDataTable(fileName, delimiter, encoding);
        }
    }
}
