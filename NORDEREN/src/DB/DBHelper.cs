using System;
using System.Data;
using System.Data.Common;

namespace NORDEREN.DB
{
    /// <summary>
    /// Provider lookup and the command helpers under DbConnectionExtension. The "Ex" calls turn
    /// null parameter values into DBNull.Value before they run.
    /// </summary>
    public static class DBHelper
    {
        /// <summary>
        /// The factory of the connection's own provider, or null when it names none.
        /// </summary>
        public static DbProviderFactory GetFactory(DbConnection c) => DbProviderFactories.GetFactory(c);

        /// <summary>
        /// Adds parameters from name/value pairs ("@ID", 5, "@Name", "x"); a null value becomes DBNull.Value.
        /// </summary>
        public static void AddParameters(this IDbCommand cmd, params object[] parameters)
        {
            if (parameters != null)
            {
                // An odd count would leave a name without a value.
                if (parameters.Length % 2 != 0)
                    throw new ArgumentException("Parameterliste muss aus Name/Wert-Paaren bestehen.");

                for (int i = 0; i < parameters.Length; i += 2)
                {
                    IDbDataParameter pX = cmd.CreateParameter();
                    pX.ParameterName = (string)parameters[i];
                    pX.Value = parameters[i + 1] ?? DBNull.Value;
                    cmd.Parameters.Add(pX);
                }
            }
        }

        /// <summary>
        /// Sets every parameter whose value is null to DBNull.Value.
        /// </summary>
        public static void ModNullParams(this DbParameterCollection Parameters)
        {
            foreach (DbParameter p in Parameters)
                if (p.Value == null)
                    p.Value = DBNull.Value;
        }

        public static object ExecuteScalarEx(this DbCommand cmd)
        {
            cmd.Parameters.ModNullParams();
            return cmd.ExecuteScalar();
        }

        public static int ExecuteNonQueryEx(this DbCommand cmd)
        {
            cmd.Parameters.ModNullParams();
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it.
        /// </summary>
        public static DbDataReader ExecuteReaderEx(this DbCommand cmd)
        {
            cmd.Parameters.ModNullParams();
            return cmd.ExecuteReader();
        }
    }
}
