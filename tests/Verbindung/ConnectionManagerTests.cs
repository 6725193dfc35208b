using System;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Allgemein.Verbindung;
using Xunit;

namespace Tests.Verbindung
{
    public class ConnectionManagerTests
    {
        // Runs the call in an AppDomain whose config holds only the given connection strings,
        // so that the test project's own config plays no part.
        static ApplicationException Fehler(string verbindungen, CrossAppDomainDelegate aufruf)
        {
            var config = Path.GetTempFileName();
            File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><connectionStrings><clear/>"
                                      + verbindungen + "</connectionStrings></configuration>");
            var domain = AppDomain.CreateDomain("Verbindung", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config
            });
            try { return Assert.Throws<ApplicationException>(() => domain.DoCallBack(aufruf)); }
            finally { AppDomain.Unload(domain); }
        }

        static void OhneName() => ConnectionManager.GetConnection();
        static void UnbekannterName() => ConnectionManager.GetConnection("Unbekannt");

        [Fact]
        public void Ohne_ConnectionString_oder_mit_unbekanntem_Namen_kommt_ApplicationException()
        {
            Assert.Contains("ConnectionStrings definieren", Fehler("", OhneName).Message);
            var x = Fehler("<add name=\"Andere\" connectionString=\"Server=localhost\" providerName=\"System.Data.SqlClient\"/>",
                           UnbekannterName);
            Assert.Contains("ConnectionString Unbekannt definieren", x.Message);
            // a setting without providerName is opened with SqlClient: a server not reached is reported as such
            x = Fehler("<add name=\"Ohne\" connectionString=\"Data Source=127.0.0.1,1;Connect Timeout=2\"/>", OhneName);
            Assert.Contains("keine Verbindung zur Datenbank", x.Message);
        }

        [Fact]
        public void GetConnection2_gibt_die_Verbindung_der_Session_zurueck()
        {
            // A request makes Mono switch this AppDomain to its web config for good, so the request
            // runs in a domain of its own.
            var domain = AppDomain.CreateDomain("Sitzung", null, AppDomain.CurrentDomain.SetupInformation);
            try { domain.DoCallBack(SessionVerbindung); }
            finally { AppDomain.Unload(domain); }
        }

        static void SessionVerbindung()
        {
            // Reads the trace settings before the request exists: Mono's web config cannot map
            // the paths of a request made outside a hosted application.
            _ = System.Diagnostics.Trace.Listeners;
            var context = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "default.aspx", "", new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s1",
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true,
                HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            var verbindung = new SqlConnection();
            context.Session["Connection"] = verbindung;
            HttpContext.Current = context;
            try
            {
                Assert.Same(verbindung, ConnectionManager.GetConnection2(false));
                Assert.Same(verbindung, ConnectionManager.GetConnection2());
            }
            finally { HttpContext.Current = null; }
        }
    }
}
