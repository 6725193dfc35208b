/*
 * Two DbProviderFactory helpers: one builds a command with its SQL text set, the other an adapter
 * whose SelectCommand is the given command, as the DataTable fills use.
 */
using System.Data.Common;

namespace NORDEREN.DB
{
    

    public static class DbProviderFactoryExtension
    {
        public static DbCommand CreateCommand(this DbProviderFactory f, string strSQL)
        {
            DbCommand cmd = f.CreateCommand();
            cmd.CommandText = strSQL;
            return cmd;
        }

        public static DbDataAdapter CreateDataAdapter(this DbProviderFactory f, DbCommand SelectCommand)
        {
            DbDataAdapter d = f.CreateDataAdapter();
            d.SelectCommand = SelectCommand;
            return d;
        }
    }
}
