/*
 * Exercises the SOAP client extensions against a local HTTP listener that plays a small adding
 * service. SoapLogger is attached by attribute and writes the request and the response to files
 * named after its argument. A subclass of InterceptingSoapExtension rewrites the outgoing and
 * incoming XML text. RechnerProxy binds one method to each extension. The server handler adds the
 * two numbers it finds and echoes the method name back, so one handler answers both methods.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Web.Services.Protocols;
using NORDEREN.Net;
using Xunit;

namespace Tests.Net
{
    /// <summary>Schreibt die ausgehende Zahl b mal 10 um und die eingehende Summe mal 100.</summary>
    public class Umschreiber : InterceptingSoapExtension
    {
        /// <summary>
        /// Multiplies the number in the outgoing b element by 10, so b=3 goes out as 30.
        /// </summary>
        protected override string InterceptEmission(string TextToSend) => Regex.Replace(TextToSend, "<b>(\\d+)</b>", m => $"<b>{int.Parse(m.Groups[1].Value) * 10}</b>");
        /// <summary>
        /// Multiplies the result in the incoming response by 100 before the proxy deserializes it.
        /// </summary>
        protected override string InterceptImmission(string TextReceived) => Regex.Replace(TextReceived, "Result>(\\d+)<", m => $"Result>{int.Parse(m.Groups[1].Value) * 100}<");
    }

    /// <summary>Ruft die Protokollierung einer ausgehenden Nachricht direkt auf.</summary>
    public class Protokollierer : SoapLogger
    {
        /// <summary>
        /// Makes the protected emission hook callable, so the logger can be tested without a SOAP
        /// call.
        /// </summary>
        public string Sende(string Text) => InterceptEmission(Text);
    }

    public class UmschreiberAttribute : InterceptingSoapExtensionAttribute
    {
        public override Type ExtensionType => typeof(Umschreiber);
    }

    [WebServiceBinding(Name = "Rechner", Namespace = "urn:rechner")]
    public class RechnerProxy : SoapHttpClientProtocol
    {
        public RechnerProxy(string url) { Url = url; }

        [SoapDocumentMethod("urn:rechner/Addiere", RequestNamespace = "urn:rechner", ResponseNamespace = "urn:rechner")]
        [SoapLogger("SoapTests_Addiere")]
        public int Addiere(int a, int b) => (int)Invoke("Addiere", new object[] { a, b })[0];

        [SoapDocumentMethod("urn:rechner/AddiereUmgeschrieben", RequestNamespace = "urn:rechner", ResponseNamespace = "urn:rechner")]
        [Umschreiber]
        public int AddiereUmgeschrieben(int a, int b) => (int)Invoke("AddiereUmgeschrieben", new object[] { a, b })[0];
    }

    public class SoapTests
    {
        /// <summary>Der SOAP-Endpunkt: addiert a und b aus dem Umschlag und antwortet mit &lt;{Methode}Response&gt;.</summary>
        static string Addiere(System.Net.HttpListenerContext ctx)
        {
            string anfrage = LokalerHttpServer.Body(ctx.Request);
            // The method name is read from the element in namespace urn:rechner. The reply then
            // uses {methode}Response and {methode}Result, the names each proxy method expects.
            string methode = Regex.Match(anfrage, "<(\\w+) xmlns=\"urn:rechner\"").Groups[1].Value;
            int summe = int.Parse(Regex.Match(anfrage, "<a>(\\d+)</a>").Groups[1].Value) + int.Parse(Regex.Match(anfrage, "<b>(\\d+)</b>").Groups[1].Value);
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                $"<{methode}Response xmlns=\"urn:rechner\"><{methode}Result>{summe}</{methode}Result></{methode}Response></soap:Body></soap:Envelope>";
        }

        [Fact]
        public void SoapLogger_schreibt_Anfrage_und_Antwort_in_Dateien()
        {
            // Deleting first keeps files from an earlier run from satisfying the assertions.
            // File.Delete does not throw when the file is absent.
            File.Delete("SoapTests_Addiere.req.xml");
            File.Delete("SoapTests_Addiere.res.xml");
            using (var server = new LokalerHttpServer(Addiere))
                Assert.Equal(5, new RechnerProxy(server.Url).Addiere(2, 3));

            string req = File.ReadAllText("SoapTests_Addiere.req.xml"), res = File.ReadAllText("SoapTests_Addiere.res.xml");
            // \s* allows line breaks or indentation between the serialized elements.
            Assert.Matches("<Addiere xmlns=\"urn:rechner\">\\s*<a>2</a>\\s*<b>3</b>", req);
            Assert.Contains("<AddiereResult>5</AddiereResult>", res);

            // Lässt sich die Datei nicht schreiben, bleibt die Nachricht unverändert und beide Fehler werden gesammelt
            var p = new Protokollierer();
            // Calls GetInitializer and then Initialize, the same order a SOAP client uses, with a
            // path inside a folder named "fehlt".
            p.Initialize(p.GetInitializer(null, new SoapLoggerAttribute(Path.Combine("fehlt", "Addiere"))));
            Assert.Equal("<a>1</a>", p.Sende("<a>1</a>"));
            Assert.Equal(2, p.Fehler.Count);
            Assert.NotSame(p.Fehler[0], p.Fehler[1]);
        }

        [Fact]
        public void InterceptingSoapExtension_schreibt_Nachrichten_um()
        {
            using (var server = new LokalerHttpServer(Addiere))
                Assert.Equal(3200, new RechnerProxy(server.Url).AddiereUmgeschrieben(2, 3));
        }
    }
}
