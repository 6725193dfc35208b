using System;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;
using System.Diagnostics;
using System.Threading;

namespace Allgemein.Verbindung
{
    public class ConnectionManager
    {
        /// <summary>
        /// Kann als nativer Ersatz für die statische Methode verwendet werden - 14/07/07
        /// </summary>
        /// <param name="ConnectionName"></param>
        /// <returns></returns>
        public DbConnection getConnection(String ConnectionName)
        {
            // This is an instance wrapper so that callers holding an object can reach the static
            // lookup. A null name selects the last configured setting.
            return GetConnection(ConnectionName);
        }
        /// <summary>
        /// Kann als nativer Ersatz für die statische Methode verwendet werden - 14/07/07
        /// </summary>
        /// <returns></returns>
        public DbConnection getConnection()
        {
            return getConnection(null);
        }

        /// <summary>
        /// Output appears only if the configuration declares a trace source named
        /// "ConnectionManager" with a listener and a switch level that lets the event through.
        /// </summary>
        private static TraceSource tsConnectionManager = new TraceSource("ConnectionManager");
        /// <summary>
        /// Stellt den Zugriff auf den konfigurierten Datenspeicher anhand des Anwendungskontextes her
        /// </summary>
        /// <param name="ConnectionName">Name der Verbindungseinstellung (wird benötigt, wenn die letzte Einstellung in der Konfigurationsdatei nicht das richtige Ziel ist)</param>
        /// <returns></returns>
        public static DbConnection GetConnection(String ConnectionName)
        {
            try
            {
                // Name des Threads bzw. Id
                Thread currentThread = Thread.CurrentThread;
                // Thread name and managed id are traced so that concurrent requests can be told
                // apart in the log. This is Verbose, so it is written only at the most detailed
                // switch level.
                tsConnectionManager.TraceEvent(TraceEventType.Verbose, 0, String.Format("Verbindung angefordert vom Thread {0}, Id: {1}", (currentThread.Name ?? "(kein Name)"), (currentThread.ManagedThreadId)));
                
                ConnectionStringSettingsCollection configbase = ConfigurationManager.ConnectionStrings;
                if (configbase != null)
                {
                    if (configbase.Count > 0)
                    {
                        if (configbase.Count == 1) tsConnectionManager.TraceEvent(TraceEventType.Verbose, 0, "Es wurde nur eine konfigurierte Verbindung gefunden. Dies könnte darauf hinweisen, dass die vordefinierte System-Verbindung verwendet wird.");
                        ConnectionStringSettings ConStrSetting = null;
                        // A null or empty name takes the last entry in the collection. That
                        // collection also holds entries inherited from machine-level
                        // configuration, which is why a single entry is traced as a hint above.
                        if (string.IsNullOrEmpty(ConnectionName))
                            // wenn die Connection nicht bekannt ist, muss die letzte bekannte genommen werden
                            ConStrSetting = configbase[configbase.Count - 1];
                        else ConStrSetting = configbase[ConnectionName];
                        // The indexer returns null for an unknown name. That case falls through to
                        // the named-setting exception below instead of throwing here.
                        if (ConStrSetting != null)
                        {
                            String message = "Die Verbindung " + ConStrSetting.Name + " des Providers " + ConStrSetting.ProviderName + " wurde gewählt.";
                            if (ConStrSetting.ElementInformation.Source != null)
                                message = "Die Verbindung " + ConStrSetting.Name + " des Providers " + ConStrSetting.ProviderName + " aus der Datei " + ConStrSetting.ElementInformation.Source + " wurde gewählt.";
                            tsConnectionManager.TraceEvent(TraceEventType.Verbose, 0, message);
                            // Only SqlException is translated below. An unregistered provider name
                            // or a non-SQL provider's open failure reaches the caller unchanged.
                            // A setting without providerName is SqlClient's (the framework's
                            // default, which Mono leaves empty).
                            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(String.IsNullOrEmpty(ConStrSetting.ProviderName) ? "System.Data.SqlClient" : ConStrSetting.ProviderName);
                            DbConnection dbConn = dbFactory.CreateConnection();
                            dbConn.ConnectionString = ConStrSetting.ConnectionString;
                            // The connection is returned already open, so the caller owns it and
                            // must close or dispose it.
                            dbConn.Open();
                            return dbConn;
                        }
                    }
                }
                // This is reached when there are no settings at all or the requested name is
                // missing. The message depends on whether a name was given.
                if (String.IsNullOrEmpty(ConnectionName))
                {
                    tsConnectionManager.TraceEvent(TraceEventType.Error, 0, "Es wurden keine konfigurierten Verbindungen gefunden!");
                    throw new ApplicationException("Die Anwendungseinstellungen müssen ConnectionStrings definieren!");
                }
                else
                {
                    tsConnectionManager.TraceEvent(TraceEventType.Error, 0, "Es wurden keine konfigurierten Verbindungen mit dem Namen {0} gefunden!", ConnectionName);
                    throw new ApplicationException(String.Format("Die Anwendungseinstellungen müssen den angegebenen ConnectionString {0} definieren!", ConnectionName));
                }
            }
            catch (SqlException x)
            {
                // Event id 911 marks database connection failures, separate from the configuration
                // errors traced with id 0.
                tsConnectionManager.TraceEvent(TraceEventType.Error, 911, "Beim Herstellen der Verbindung zur Datenbank ist ein schwerwiegender Fehler aufgetreten. " + x.GetType().Name + ": " + x.Message);
                // The message falls back to "(letzte definierte)" so a null name still gives
                // readable text.
                throw new ApplicationException("Es konnte keine Verbindung zur Datenbank hergestellt werden! ConnectionName " + (ConnectionName ?? "(letzte definierte)"));
            }
        }

        /// <summary>
        /// Stellt den Zugriff auf einen ausgewählten Standard-Datenspeicher anhand des Anwendungskontextes her
        /// </summary>
        /// <returns></returns>
        public static DbConnection GetConnection()
        {
            // The null name selects the last configured connection string.
            return GetConnection(null);
        }

        /// <summary>
        /// 2.0-Version prüft die HttpSession auf eine gespeicherte Verbindung und holt die Verbindung anschließend über GetConnection()
        /// </summary>
        /// <returns>DbConnection mit geöffneter Verbindung</returns>
        public static DbConnection GetConnection2(bool FallbackToLegacy = true)
        {
            DbConnection dbConn = null;
            // A session exists only inside an ASP.NET request with session state enabled.
            // Elsewhere this block is skipped.
            if (HttpContext.Current != null && HttpContext.Current.Session != null)
            {
                // die Verbindung darf für die gesamte Dauer der Session nur genau ein Mal angefordert werden!! 1309
                System.Web.SessionState.HttpSessionState session = HttpContext.Current.Session;
                object sessioncon = session["Connection"];
                // Only a stored DbConnection is taken. Any other object under "Connection" is
                // ignored.
                if (sessioncon != null && sessioncon is DbConnection)
                    dbConn = sessioncon as DbConnection;
            }
            if (dbConn == null)
            {
                if (! FallbackToLegacy) throw new ApplicationException("Es wurde keine Verbindung gefunden, eine gefundene Verbindung ist vom falschen Typ (keine DbConnection) oder es existiert keine Session (keine Web-Anwendung?). Aufruf von GetConnection2() mit FallbackToLegacy = true verwendet in den genannten Fällen die Methode von GetConnection().");
                // Verbindung aus allen anderen Gründen mit herkömmlicher Methode holen
                dbConn = GetConnection();
            }
            else if (dbConn.State == System.Data.ConnectionState.Closed)
                tsConnectionManager.TraceEvent(TraceEventType.Critical, 0, "Gefundene Connection ist geschlossen (und wird jetzt trotzdem zurückgegeben)!!");
            return dbConn;
                
        }
    }
}
