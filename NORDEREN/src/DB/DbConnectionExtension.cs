/*
 * Extension methods on DbConnection that turn an SQL string and a flat parameter list into a
 * command, run it, and shape the result. Results come back as a scalar, a row count, a DataTable,
 * a DataSet, a list, a dictionary, a tuple or a reader. Most helpers go through CreateCommand,
 * which sets the text, transaction and parameters. They then call the command directly or hand it
 * to a DbDataAdapter built from the connection's provider factory. Variants ending in Ex send the
 * parameters through ModNullParams somewhere before execution. Shorter overloads fill in a null
 * transaction and a 60-second timeout before delegating to the full form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NORDEREN.Collections;

namespace NORDEREN.DB
{
    public static class DbConnectionExtension
    {
        /// <summary>
        /// Counts the rows whose key column equals id; a count of 0 is false either way. With
        /// mustBeUnique a count of 2 also gives false, while the default accepts any count above
        /// zero. Table and key names go into the SQL text; only the id travels as a parameter.
        /// </summary>
        public static bool existsByID(this DbConnection c, string tableName, decimal id, string keyName = "ID", bool mustBeUnique = false)
        {
            string sql = $"SELECT COUNT(*) FROM {tableName} WHERE {keyName}=@ID";
            // ExecuteScalar's result is unboxed straight to int, so this relies on COUNT(*) coming
            // back as an Int32.
            int exists = (int)Execute(c, sql, "@ID", id);
            if (mustBeUnique)
                return exists == 1;
            return exists > 0;
        }
        public static T SingleID<T>(this DbConnection Connection, string tableName, List<T> PossibleIDs, T Standard = default(T), string keyName = "ID") where T : struct
        {
            // The IDs are joined into the IN list as literal text. No candidate is no match.
            if (PossibleIDs.Count == 0)
                return Standard;
            // Example: candidates 3, 7 and 9 give "IN (3,7,9)". If only 7 exists, the result is 7.
            // If both 7 and 9 exist, or none does, Standard comes back.
            string sql = $"SELECT {keyName} FROM {tableName} WHERE {keyName} IN ({PossibleIDs.Concatenate(",")})";
            DataTable t = Fill(Connection, sql);
            if (t.Rows.Count == 1)
                return (T)Convert.ChangeType(t.Rows[0][keyName], typeof(T));
            return Standard;
        }

        public static DbCommand CreateCommand(this DbConnection c, string strSQL, DbTransaction trans, params object[] Parameters)
        {
            DbCommand cmd = c.CreateCommand();
            cmd.CommandText = strSQL;
            cmd.Transaction = trans;
            if (Parameters != null)
                cmd.AddParameters(Parameters);
            return cmd;
        }
        public static DbCommand CreateCommand(this DbConnection c, string strSQL, params object[] Parameters) => CreateCommand(c, strSQL, null, Parameters);
        public static DbCommand CreateCommand(this DbConnection c, string strSQL) => CreateCommand(c, strSQL, null, null);
        /// <summary>
        /// Same as CreateCommand, except that ModNullParams runs over the whole collection after
        /// the parameters are added. ProcEx builds its commands this way.
        /// </summary>
        public static DbCommand CreateCommandEx(this DbConnection c, string strSQL, DbTransaction trans, params object[] Parameters)
        {
            DbCommand cmd = c.CreateCommand();
            cmd.CommandText = strSQL;
            cmd.Transaction = trans;
            if (Parameters != null)
                cmd.AddParameters(Parameters);
            cmd.Parameters.ModNullParams();
            return cmd;
        }
        public static DbCommand CreateCommandEx(this DbConnection c, string strSQL, params object[] Parameters) => CreateCommandEx(c, strSQL, null, Parameters);
        public static DbCommand CreateCommandEx(this DbConnection c, string strSQL) => CreateCommandEx(c, strSQL, null, null);

        /// <summary>
        /// Takes the provider factory for this connection from DBHelper.GetFactory. The factory
        /// extension in DbProviderFactoryExtension then builds the adapter with cmd as its
        /// SelectCommand.
        /// </summary>
        public static DbDataAdapter CreateDataAdapter(this DbConnection c, DbCommand cmd)
        {
            DbDataAdapter a;
            DbProviderFactory fact = DBHelper.GetFactory(c);
            a = fact.CreateDataAdapter(cmd);
            return a;
        }
        public static DbDataAdapter CreateDataAdapter(this DbConnection c, string strSQL) => c.CreateDataAdapter(c.CreateCommand(strSQL));
        /// <summary>
        /// Returns null when no factory is found for the connection. Attaching da lets the builder
        /// derive insert, update and delete commands from the adapter's SelectCommand.
        /// </summary>
        public static DbCommandBuilder CreateCommandBuilder(this DbConnection c, DbDataAdapter da)
        {
            DbProviderFactory fact = DBHelper.GetFactory(c);
            if (fact == null)
                return null;
            DbCommandBuilder b = fact.CreateCommandBuilder();
            if (da != null)
                b.DataAdapter = da;
            return b;
        }
        public static DbCommandBuilder CreateCommandBuilder(this DbConnection c) => c.CreateCommandBuilder(null);
        /// <summary>
        /// ExecuteScalar yields the first column of the first row: null when there is no row,
        /// DBNull.Value when that cell is NULL. Retrieve maps both back to its fallback value.
        /// </summary>
        public static object Execute(this DbConnection Connection, string strSQL, params object[] Parameter)
        {
            using (DbCommand cmd = CreateCommand(Connection, strSQL, Parameter))
            {
                return cmd.ExecuteScalar();
            }
        }
        /// <summary>
        /// On providers such as SqlClient, a command on a connection with an open transaction must
        /// carry that transaction. Code running inside one passes it through this overload.
        /// </summary>
        public static object Execute(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter)
        {
            using (DbCommand cmd = Connection.CreateCommand(strSQL, trans, Parameter))
            {
                return cmd.ExecuteScalar();
            }
        }
        /// <summary>
        /// Only the scalar call differs from Execute: ExecuteScalarEx passes the parameters
        /// through ModNullParams.
        /// </summary>
        public static object ExecuteEx(this DbConnection Connection, string strSQL, params object[] Parameter)
        {
            using (DbCommand cmd = CreateCommand(Connection, strSQL, Parameter))
            {
                return cmd.ExecuteScalarEx();
            }
        }
        public static object ExecuteEx(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter)
        {
            using (DbCommand cmd = Connection.CreateCommand(strSQL, trans, Parameter))
            {
                return cmd.ExecuteScalarEx();
            }
        }
        /// <summary>
        /// Returns the provider's affected-row count; providers commonly report -1 for statements
        /// other than INSERT, UPDATE or DELETE.
        /// </summary>
        public static int ExecuteNonQuery(this DbConnection Connection, string strSQL, params object[] Parameter)
        {
            using (DbCommand cmd = Connection.CreateCommand(strSQL, Parameter))
            {
                return cmd.ExecuteNonQuery();
            }
        }
        public static int ExecuteNonQuery(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter)
        {
            using (DbCommand cmd = Connection.CreateCommand(strSQL, trans, Parameter))
            {
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// wie ExecuteNonQuery, unterscheidet sich jedoch im Verhalten gegen NULL-Werten:
        /// ExecuteNonQuery benötigt für NULLs nämlich statt NULL ein DbNull.Value, ExecuteNonQueryEx kann beide NULL-Werte verarbeiten
        /// </summary>
        public static int ExecuteNonQueryEx(this DbConnection Connection, string strSQL, params object[] Parameter) => Connection.ExecuteNonQueryEx(strSQL, null, 60, Parameter);
        /// <summary>
        /// wie ExecuteNonQuery, unterscheidet sich jedoch im Verhalten gegen NULL-Werten:
        /// ExecuteNonQuery benötigt für NULLs nämlich statt NULL ein DbNull.Value, ExecuteNonQueryEx kann beide NULL-Werte verarbeiten
        /// </summary>
        public static int ExecuteNonQueryEx(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter) => Connection.ExecuteNonQueryEx(strSQL, trans, 60, Parameter);
        /// <summary>
        /// wie ExecuteNonQuery, unterscheidet sich jedoch im Verhalten gegen NULL-Werten:
        /// ExecuteNonQuery benötigt für NULLs nämlich statt NULL ein DbNull.Value, ExecuteNonQueryEx kann beide NULL-Werte verarbeiten
        /// </summary>
        public static int ExecuteNonQueryEx(this DbConnection Connection, string strSQL, int Timeout, params object[] Parameter) => Connection.ExecuteNonQueryEx(strSQL, null, Timeout, Parameter);
        /// <summary>
        /// wie ExecuteNonQuery, unterscheidet sich jedoch im Verhalten gegen NULL-Werten:
        /// ExecuteNonQuery benötigt für NULLs nämlich statt NULL ein DbNull.Value, ExecuteNonQueryEx kann beide NULL-Werte verarbeiten
        /// </summary>
        public static int ExecuteNonQueryEx(this DbConnection Connection, string strSQL, DbTransaction trans, int Timeout, params object[] Parameter)
        {
            // All four ExecuteNonQueryEx overloads end here. The command is built with plain
            // CreateCommand, so the NULL handling rests on DbCommand.ExecuteNonQueryEx.
            using (DbCommand cmd = Connection.CreateCommand(strSQL, trans, Parameter))
            {
                // CommandTimeout is in seconds; 0 waits without limit.
                cmd.CommandTimeout = Timeout;
                return cmd.ExecuteNonQueryEx();
            }
        }
        /// <summary>
        /// führt ein SQL-Statement für das aktuelle DbConnection-Objekt aus. Gibt eine DataTable zurück
        /// </summary>
        /// <param name="Parameter">Werte, die an das SQL-Statement übergeben werden</param>
        public static DataTable Fill(this DbConnection Connection, string strSQL, params object[] Parameter) => Connection.Fill(strSQL, null, 60, Parameter);
        /// <summary>
        /// Delegates to the overload taking a transaction and a timeout, with no transaction and 60
        /// seconds.
        /// </summary>
        public static async Task<DataTable> FillAsync(this DbConnection Connection, string strSql, params object[] Parameter) => await Connection.FillAsync(strSql, null, 60, Parameter);
        /// <summary>
        /// führt ein SQL-Statement für das aktuelle DbConnection-Objekt aus. Gibt eine DataTable zurück
        /// </summary>
        /// <param name="Parameter">Werte, die an das SQL-Statement übergeben werden</param>
        public static DataTable FillEx(this DbConnection Connection, string strSQL, params object[] Parameter) => Connection.FillEx(strSQL, null, 60, Parameter);
        public static DataTable Fill(this DbConnection Connection, string strSQL, int TimeOut, params object[] Parameter) => Connection.Fill(strSQL, null, TimeOut, Parameter);
        public static DataTable FillEx(this DbConnection Connection, string strSQL, int TimeOut, params object[] Parameter) => Connection.FillEx(strSQL, null, TimeOut, Parameter);
        /// <summary>
        /// führt ein SQL-Statement für das aktuelle DbConnection-Objekt aus. Gibt eine DataTable zurück
        /// </summary>
        /// <param name="Parameter">Werte, die an das SQL-Statement übergeben werden</param>
        public static DataTable Fill(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter) => Connection.Fill(strSQL, trans, 60, Parameter);
        /// <summary>
        /// Same as the overload above with transaction and SQL swapped, so either argument order
        /// compiles.
        /// </summary>
        public static DataTable Fill(this DbConnection Connection, DbTransaction trans, string strSQL, params object[] Parameter) => Connection.Fill(strSQL, trans, 60, Parameter);
        /// <summary>
        /// Every public FillAsync passes false for the flag, so async fills never run
        /// ModNullParams.
        /// </summary>
        public static async Task<DataTable> FillAsync(this DbConnection Connection,string strSQL, DbTransaction trans, int TimeOut, params object[] Parameter) => await Connection.FillAsync(false, strSQL, trans, TimeOut, Parameter);
        /// <summary>
        /// führt ein SQL-Statement für das aktuelle DbConnection-Objekt aus. Gibt eine DataTable zurück
        /// </summary>
        /// <param name="Parameter">Werte, die an das SQL-Statement übergeben werden</param>
        public static DataTable FillEx(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter) => Connection.FillEx(strSQL, trans, 60, Parameter);
        /// <summary>
        /// The public Fill and FillEx overloads meet in the private Fill below, differing only in
        /// the flag: Fill passes false, FillEx passes true.
        /// </summary>
        public static DataTable Fill(this DbConnection Connection, string strSQL, DbTransaction trans, int TimeOut, params object[] Parameter) => Fill(Connection, false, strSQL, trans, TimeOut, Parameter);
        
        
        public static DataTable FillEx(this DbConnection Connection, string strSQL, DbTransaction trans, int TimeOut, params object[] Parameter) => Fill(Connection, true, strSQL, trans, TimeOut, Parameter);
        /// <summary>
        /// Builds the command, runs ModNullParams over it when asked, sets the timeout and lets the
        /// adapter fill a new DataTable. DbDataAdapter.Fill opens a closed connection and closes it
        /// again afterwards, so this path also works on a closed connection. An empty result still
        /// yields a table with its columns but no rows.
        /// </summary>
        private static DataTable Fill(this DbConnection Connection, bool ModNullParams, string strSQL, DbTransaction trans, int TimeOut, params object[] Parameter)
        {
            DataTable dt = new DataTable();
            using (DbCommand cmd = Connection.CreateCommand(strSQL, trans, Parameter))
            {
                if (ModNullParams)
                    cmd.Parameters.ModNullParams();
                cmd.CommandTimeout = TimeOut;
                using (DbDataAdapter da = Connection.CreateDataAdapter(cmd))
                    da.Fill(dt);
            }
            return dt;
        }
        /// <summary>
        /// Follows the same steps as Fill, but the adapter's blocking Fill runs on a thread-pool
        /// thread through Task.Run. The await sits inside the using block, so the command is
        /// disposed only after the fill has finished.
        /// </summary>
        private static async Task<DataTable> FillAsync(this DbConnection Connection, bool ModNullParams, string strSQL, DbTransaction trans, int TimeOut, params object[] Parameter)
        {
            DataTable dt = new DataTable();
            using (DbCommand cmd = Connection.CreateCommand(strSQL, trans, Parameter))
            {
                if (ModNullParams)
                    cmd.Parameters.ModNullParams();
                cmd.CommandTimeout = TimeOut;
                await Task.Run(() => { using (DbDataAdapter da = Connection.CreateDataAdapter(cmd)) da.Fill(dt); });
            }
            return dt;
        }



        public static DataSet Fills(this DbConnection Connection, string strSQL, bool ModNullParams = false, DbTransaction trans = null, int TimeOut = 60, params object[] Parameter)
        {
            DataSet ds = new DataSet();
            using (DbCommand cmd = Connection.CreateCommand(strSQL, trans, Parameter))
            {
                if (ModNullParams)
                    cmd.Parameters.ModNullParams();
                cmd.CommandTimeout = TimeOut;
                using (DbDataAdapter da = Connection.CreateDataAdapter(cmd))
                    da.Fill(ds);
            }
            return ds;
        }

        
        /// <summary>
        /// Runs a stored procedure by name into a DataTable. Its parameters always go through
        /// ModNullParams. CommandTimeout is not set, so the provider default applies.
        /// </summary>
        public static DataTable FillProc(this DbConnection Connection, string strProcName, DbTransaction trans, params object[] Parameter)
        {
            DataTable dt = new DataTable();
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = strProcName;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Transaction = trans;
                cmd.AddParameters(Parameter);
                cmd.Parameters.ModNullParams();
                using (DbDataAdapter da = Connection.CreateDataAdapter(cmd))
                {
                    da.Fill(dt);
                }
            }
            return dt;
        }
        /// <summary>
        /// Async twin of FillProc: command setup runs on the caller's thread, and only the adapter
        /// fill moves to the thread pool.
        /// </summary>
        public static async Task<DataTable> FillProcAsync(this DbConnection Connection, string strProcName, DbTransaction trans, params object[] Parameter)
        {
            DataTable dt = new DataTable();
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = strProcName;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Transaction = trans;
                cmd.AddParameters(Parameter);
                cmd.Parameters.ModNullParams();
                await Task.Run(() =>
                {
                    using (DbDataAdapter da = Connection.CreateDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                });
            }
            return dt;
        }
        /// <summary>
        /// The command is not disposed here, and the returned reader keeps the connection busy, so
        /// the caller must dispose the reader. With SqlClient, no other command can run on the
        /// connection until the reader is closed, unless multiple active result sets are enabled.
        /// </summary>
        public static DbDataReader ExecuteReader(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter) => CreateCommand(Connection, strSQL, trans, Parameter).ExecuteReader();
        public static DbDataReader ExecuteReader(this DbConnection Connection, string strSQL, params object[] Parameter) => ExecuteReader(Connection, strSQL, null, Parameter);
        public static DbDataReader ExecuteReaderEx(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter) => Connection.CreateCommand(strSQL, trans, Parameter).ExecuteReaderEx();
        public static DbDataReader ExecuteReaderEx(this DbConnection Connection, string strSQL, params object[] Parameter) => ExecuteReaderEx(Connection, strSQL, null, Parameter);
        /// <summary>
        /// Converts the first column of each row with Convert.ChangeType and ignores the other
        /// columns. Example: decimal IDs 1 and 2 with T int give {1, 2}. Parameter is a plain array
        /// here, so arguments must be wrapped in object[]; the params overload below does that.
        /// </summary>
        public static List<T> ExecuteList<T>(this DbConnection Connection, string strSQL, DbTransaction trans = null, int TimeOut = 60, object[] Parameter = null)
        {
            List<T> ls = new List<T>();
            DataTable t = Connection.Fill(strSQL, trans, TimeOut, Parameter);
            foreach (DataRow rw in t.Rows)
                ls.Add((T)Convert.ChangeType(rw[0], typeof(T)));
            return ls;
        }
        public static List<T> ExecuteList<T>(this DbConnection Connection, string strSQL, params object[] Parameter) => Connection.ExecuteList<T>(strSQL, null, 60, Parameter);
        public static Dictionary<T, U> ExecuteDictionary<T, U>(this DbConnection Connection, string strSql, params object[] Parameter) => Connection.Fill(strSql, Parameter).AsDictionary<T, U>();
        /// <summary>
        /// Uses LINQ to SQL's DataContext.ExecuteQuery. It maps result columns to members of T by
        /// name and expects values as {0}, {1} placeholders in the SQL, not the name-value pairs
        /// the other helpers take. With object tracking off, the results are plain objects, and the
        /// returned sequence can be enumerated only once.
        /// </summary>
        public static IEnumerable<T> ExecuteObjList<T>(this DbConnection Connection, string strSql, params object[] Parameter)
        {
            DataContext dc = new DataContext(Connection);
            dc.ObjectTrackingEnabled = false;
            return dc.ExecuteQuery<T>(strSql, Parameter);
        }
        /// <summary>
        /// The value is converted with Convert.ChangeType: a string "12" with T int becomes 12, and
        /// a value that cannot be converted throws.
        /// </summary>
        public static T Retrieve<T>(this DbConnection Connection, string strSQL, DbTransaction trans, T Standard, params object[] Parameter)
        {
            object a = Execute(Connection, strSQL, trans, Parameter);
            // No row and a NULL value both return Standard. Nullable<T> converts through its
            // underlying type.
            if (a == null || a.Equals(DBNull.Value))
                return Standard;
            return (T)Convert.ChangeType(a, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
        public static T Retrieve<T>(this DbConnection Connection, string strSQL, T Standard, params object[] Parameter) => Connection.Retrieve(strSQL, null, Standard, Parameter);
        /// <summary>
        /// Like the overload above, but falls back to default(T): 0 for int, null for int? or
        /// string.
        /// </summary>
        public static T Retrieve<T>(this DbConnection Connection, string strSQL, DbTransaction trans, params object[] Parameter)
        {
            object a = Execute(Connection, strSQL, trans, Parameter);
            if (a == null || a.Equals(DBNull.Value))
                return default(T);
            return (T)Convert.ChangeType(a, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
        public static T Retrieve<T>(this DbConnection Connection, string strSQL, params object[] Parameter) => Connection.Retrieve<T>(strSQL, null, Parameter);
        /// <summary>
        /// Returns the first row's cells as T[], or null when there are no rows. Cast&lt;T&gt; only
        /// unboxes or casts and converts nothing, so every column must already hold a T. An int and
        /// a decimal column together work only with T object, and a NULL cell arrives as DBNull.
        /// </summary>
        public static T[] RetrieveTuple<T>(this DbConnection Connection, string strSQL, params object[] Parameter)
        {
            DataTable t = Connection.Fill(strSQL, Parameter);
            if (t.Rows.Count > 0)
                return t.Rows[0].ItemArray.Cast<T>().ToArray();
            return null;
        }
        /// <summary>
        /// Decides what Inject does with an existing table. FailIfExists throws if the name
        /// resolves, Overwrite drops the table first, and Append keeps it and inserts into it
        /// without creating it.
        /// </summary>
        public enum InjectOption
        {
            FailIfExists,
            Overwrite,
            Append
        }
        /// <summary>
        /// The name is passed as a parameter to OBJECT_ID but spliced into the text for DROP. A
        /// failed existence check throws before anything is created. A non-SQL connection is
        /// refused before Overwrite drops anything.
        /// </summary>
        public static void Inject(this DbConnection Connection, DbTransaction Transaction, DataTable dt, string TableName, InjectOption UseExisting = InjectOption.FailIfExists)
        {
            SqlTableCreator c;
            if (!(Connection is SqlConnection))
                throw new InvalidOperationException("zur Zeit werden nur SqlConnections unterstützt!");
            switch (UseExisting)
            {
                case InjectOption.FailIfExists:
                    // OBJECT_ID returns NULL for an unknown name, so any other value means some
                    // schema object of that name exists, not necessarily a table.
                    object obj = Connection.Execute("SELECT OBJECT_ID(@TableName)", Transaction, "@TableName", TableName);
                    if (obj != null && !DBNull.Value.Equals(obj))
                        throw new InvalidOperationException("Eine Tabelle mit dem angegebenen Namen existiert bereits!");
                    break;
                case InjectOption.Overwrite:
                    // Dropping first lets CreateFromDataTable build the table afresh from the
                    // columns of dt.
                    Connection.Execute("DROP TABLE IF EXISTS " + TableName, Transaction);
                    break;
                case InjectOption.Append:
                default:
                    break;
            }

            // SqlTableCreator receives the same connection and transaction that the existence
            // check and the drop above used.
            c = new SqlTableCreator(Connection as SqlConnection, Transaction as SqlTransaction);
            c.DestinationTableName = TableName;
            // For Append the table must already exist with matching columns. An enum value outside
            // the three names also reaches this test, so it still creates the table.
            if (UseExisting != InjectOption.Append)
                c.CreateFromDataTable(dt);
            // Rows go in through the BulkInsert extension, with the same transaction.
            dt.BulkInsert(Connection, TableName, Transaction);
        }
        /// <summary>
        /// Importiert eine DataTable in eine neu anzulegende Tabelle. Die Inhalte werden über BulkInsert eingefügt
        /// </summary>
        public static void Inject(this DbConnection Connection, DataTable dt, string TableName) => Connection.Inject(null, dt, TableName);
        /// <summary>
        /// Wraps the sequence in a one-column DataTable typed T and injects it with FailIfExists;
        /// e.g. ints 4 and 5 with ColumnName "ID" become two rows of a single ID column. Passing
        /// true to LoadDataRow marks each row Unchanged.
        /// </summary>
        public static void Inject<T>(this DbConnection Connection, DbTransaction Transaction, IEnumerable<T> Daten, string TableName,string ColumnName)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(ColumnName, typeof(T));
            foreach (T t in Daten)
                dt.LoadDataRow(new object[] { t }, true);
            Connection.Inject(Transaction, dt, TableName);
        }

        public static void Inject<T>(this DbConnection Connection, IEnumerable<T> Daten, string TableName, string ColumnName = "ID") => Connection.Inject(null, Daten, TableName, ColumnName);
        /// <summary>
        /// ruft per DbConnection.GetSchema die Namen aller Tabellen ab
        /// </summary>
        public static List<string> GetTableNames(this DbConnection Connection) => Connection.GetSchema("tables").AsList<string>("TABLE_NAME");

        /// <summary>
        /// führt standardmäßig DbCommand.ExecuteNonQuery aus. Setzt CommandType auf StoredProcedure.
        /// </summary>
        public static void ProcEx(this DbConnection Connection, string ProcName, params object[] Parameter)
        {
            // No timeout is set, so the provider default applies, and the affected-row count is
            // discarded.
            using (DbCommand cmd = Connection.CreateCommandEx(ProcName, Parameter))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// führt standardmäßig DbCommand.ExecuteNonQuery aus. Setzt CommandType auf StoredProcedure.
        /// </summary>
        public static void ProcEx(this DbConnection Connection, DbTransaction t, string ProcName, params object[] Parameter)
        {
            using (DbCommand cmd = Connection.CreateCommandEx(ProcName, t, Parameter))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// kapselt eine SQL-Transaktion, fängt bei Fehlern Exceptions ab und gibt diese zurück.
        /// </summary>
        public static Exception Guard(this DbConnection Connection, Action<DbTransaction> CriticalAction, IsolationLevel iso = IsolationLevel.Serializable)
        {
            // BeginTransaction needs an open connection. Every command issued inside
            // CriticalAction must be given t.
            DbTransaction t = Connection.BeginTransaction(iso);
            try
            {
                CriticalAction(t);
                t.Commit();
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from the action or from Commit lands here. After Rollback it is
                // returned instead of thrown, so the caller has to check for a non-null result;
                // success returns null.
                t.Rollback();
                return ex;
            }
        }

        /// <summary>
        /// Returns the column names of a table or view by ordinal position; an unknown name gives
        /// an empty list.
        /// </summary>
        public static List<string> GetColumnNames(this DbConnection connection, string tableOrViewName, string schema = "dbo")
        {
            List<string> result = new List<string>();
            string statement = @"
        SELECT COLUMN_NAME 
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME = @objectName AND TABLE_SCHEMA = @schemaName
        ORDER BY ORDINAL_POSITION";


            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = statement;
                var nameParameter = command.CreateParameter();
                nameParameter.ParameterName = "@objectName";
                // Only brackets at the two ends are trimmed: "[Orders]" becomes "Orders", but
                // "[dbo].[Orders]" becomes "dbo].[Orders" and matches nothing. The schema must
                // therefore be passed separately.
                nameParameter.Value = tableOrViewName.Trim(new char[] { '[', ']' });
                command.Parameters.Add(nameParameter);
                var schemaParameter = command.CreateParameter();
                schemaParameter.ParameterName = "@schemaName";
                schemaParameter.Value = schema;
                command.Parameters.Add(schemaParameter);
                

                // ExecuteReader does not open the connection, so it must already be open.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(reader.GetString(0));
                    return result;
                }
            }
        }
        /// <summary>
        /// Führt einen SQL-Befehl aus, der ein erfülltes Tuple zurückgibt. Dessen Werte können bspw. auf deconstruct entnommen werden. Sind keine Daten vorhanden (Eof), wird eine Exception geworfen
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public static T ExecuteTuple<T>(this DbConnection connection, string sql, params object[] Parameters) where T : ITuple
        {
            // Only the first row is read. Example: with T (int, string) and a row 5, 'x', both
            // values go to the ValueTuple<int,string> constructor. Activator picks the constructor
            // by the runtime types of the values. The field count must therefore equal the tuple's
            // arity and each type must match exactly; a bigint for an int slot, or a DBNull,
            // throws MissingMethodException.
            using (DbCommand cmd = connection.CreateCommand(sql, Parameters))
            {
                using (DbDataReader rd = cmd.ExecuteReader())
                {
                    if (rd.Read())
                    {
                        object[] ary = new object[rd.FieldCount];
                        rd.GetValues(ary);
                        return (T)Activator.CreateInstance(typeof(T), ary);
                    }
                    else
                        throw new InvalidOperationException("Keine Daten");
                }
            }
        }
    }
}
