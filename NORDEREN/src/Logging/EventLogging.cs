/*
 * Provides logging targets and an in-memory journal. The Logger subclasses record one entry per
 * log call, either appended to a text file or inserted as a row into a database table. Both
 * subclasses write the static task number, which the DBLogger constructor sets from the database.
 * Errors inside log are written to debug output and not passed on. Journal stores JournalItem
 * entries, raises NewEntry before storing each one, and exports the table that a subclass builds
 * in AsTable as XML or as ';'-separated CSV.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Data;
using NORDEREN.DB;
using System.Data.Common;
using System.Diagnostics;
using NORDEREN.Collections;
using System.Text;
using System.IO;

namespace NORDEREN.Logging
{
    [DebuggerNonUserCode]
    public abstract class Logger
    {
        /// <summary>
        /// Static, so all loggers in the process share it; the most recently constructed DBLogger
        /// sets it, and it is 0 before that.
        /// </summary>
        protected static int currentTask;
        protected IPrincipal AuthUser;
        public abstract void log(string text);
    }

    // Logging-Ziel Datei
    [DebuggerNonUserCode]
    public class FileLogger : Logger
    {
        private string Dateiname;

        public FileLogger(string Dateiname)
        {
            this.Dateiname = Dateiname;
        }
        public override void log(string text)
        {
            try
            {
                StreamWriter w = new StreamWriter(Dateiname, true);
                // Task right-aligned in 12 chars, the time in the current culture's short date and
                // time in 19, then the text. The file is opened and closed on every call.
                w.WriteLine(string.Format("{0,12:d}{1,19:g}: {2}", currentTask, DateTime.Now, text));
                w.Flush();
                w.Close();
            }
            catch (Exception e) { System.Diagnostics.Debug.WriteLine("Zugriff auf Datei " + Dateiname + "fehlgeschlagen. Meldung: " + e.Message); }
        }
    }

    // Logging-Ziel Datenbank
    [DebuggerNonUserCode]
    public class DBLogger : Logger
    {
        private DbConnection Connection;
        private string Tabelle;
        public string UserName;
        public decimal VID;
        public decimal Produkt;
        public DBLogger(DbConnection Connection, string Tabelle, IPrincipal sec)
        {
            this.Connection = Connection;
            this.Tabelle = Tabelle;
            AuthUser = sec;
            var Cmd = Connection.CreateCommand();
            // The next task is one above the highest Task in TRLog. An empty table yields DBNull
            // and thus 0, and the result must be an Int32 for the cast. Unlike log, errors here
            // are not caught.
            Cmd.CommandText = "SELECT MAX(Task)+1 FROM TRLog";
            object objResult = Cmd.ExecuteScalar();
            currentTask = objResult == System.DBNull.Value ? 0 : (int)objResult;
            log("Logging für diesen Task gestartet");
        }
        private DBLogger() { }
        public override void log(string text)
        {
            try
            {
                // The table name is inserted as text; all values go in as parameters, with @VID
                // filling the VertragsID column.
                string sql = string.Format("INSERT INTO {0} (Task, Zeit, Text, AuthUser, UserName, VertragsID, Produkt) VALUES(@Task, @Zeit, @Text, @AuthUser, @Username, @VID, @Produkt)", Tabelle);

                using (var Cmd = Connection.CreateCommand())
                {
                    Cmd.CommandText = sql;
                    string sAuthUser = null;
                    // The principal's name is used when it is not empty; otherwise the Windows
                    // account of the process; otherwise a fixed placeholder text.
                    if (AuthUser != null &&
                        AuthUser.Identity != null &&
                        !"".Equals(AuthUser.Identity.Name))
                         sAuthUser = AuthUser.Identity.Name;
                    else
                    {
                        var t = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                        if (t != null && !"".Equals(t)) sAuthUser = t;
                        else sAuthUser = "(nicht authentifiziert)";
                    }
                    Cmd.AddParameters(
                        "@Task", currentTask,
                        "@Zeit", DateTime.Now,
                        "@Text", text,
                        "@Username", UserName,
                        "@VID", VID,
                        "@AuthUser", sAuthUser,
                        "@Produkt", Produkt);
                    int numRows = Cmd.ExecuteNonQueryEx();
                    Debug.WriteLine(numRows);
                }

            }
            catch (Exception ex) { Debug.WriteLine(ex.GetType().Name + ": " + ex.Message); }
        }

    }

    public class JournalItem { }

    public class NewEntryEventArgs : EventArgs
    {
        public JournalItem j;
        public NewEntryEventArgs(JournalItem j) { this.j = j; }
    }

    public abstract class Journal
    {
        protected abstract DataTable AsTable();
        /// <summary>
        /// Public, so callers can change it before SaveAsCsv, which uses it for the file.
        /// </summary>
        public Encoding encoding = Encoding.GetEncoding("ISO-8859-15");
        protected List<JournalItem> data = new List<JournalItem>(2000);

        protected Journal() { }
        /// <summary>
        /// Static, so XML saves from all Journal instances run one at a time; SaveAsCsv does not
        /// take this lock.
        /// </summary>
        private static object lockobj = new object();

        /// <summary>
        /// Handlers run before the item is added, so during NewEntry it is not yet in data.
        /// </summary>
        public void log(JournalItem j)
        {
            OnNewEntry(new NewEntryEventArgs(j));
            data.Add(j);
        }

        public event System.EventHandler<NewEntryEventArgs> NewEntry;
        protected virtual void OnNewEntry(NewEntryEventArgs e)
        {
            if (NewEntry != null)
                NewEntry(this, e);
        }

        public virtual void SaveAsXml(string FileName)
        {
            lock (lockobj)
            {
                AsTable().WriteXml(FileName);
            }
        }
        public virtual void SaveAsCsv(string FileName)
        {
            // Fields are joined with ';'; a value holding ';', '"' or a line break is put in quotes,
            // its quotes doubled, so that it stays one field.
            DataTable dt = AsTable();
            using (StreamWriter w = new StreamWriter(FileName, false, this.encoding))
            {
                string line = "";
                foreach (DataColumn c in dt.Columns) line += c.ColumnName + ";";
                // Column names are written unquoted; this drops the trailing ';'.
                if (line != "") line = line.Remove(line.LastIndexOf(';'));
                w.WriteLine(line);
                foreach (DataRow r in dt.Rows)
                {
                    line = "";
                    foreach (DataColumn c in dt.Columns)
                    {
                        // DBNull values print as empty fields. A row holding a and b;c gives
                        // a;"b;c".
                        string s = r[c].ToString();
                        line += (s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"") + ";";
                    }
                    if (line != "") line = line.Remove(line.LastIndexOf(';'));
                    w.WriteLine(line);
                }
                w.Flush();
                w.Close();
            }
        }
    }
}
