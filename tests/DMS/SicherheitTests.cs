/*
 * Stores a tagged document, sends it with Security.SecSend under a fixed test password, and then
 * checks three things: the notification mail, the SMS carrying the access code, and that
 * Security.SecRecv returns the document only for the right ID and code. Mail and SMS are captured
 * locally by MailSenke and the SmsGateway instance. Sharing the xUnit collection keeps this test
 * from running in parallel with other tests that use the same ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DMS;
using Xunit;

namespace Tests.DMS
{
    /// <summary>Secure delivery through the SMTP sink and the SMS gateway stand-in on the ports of tests/App.config.</summary>
    [Collection("Mail und SMS")]
    public class SicherheitTests
    {
        [Fact]
        public void SecSend_schickt_Link_und_Code_SecRecv_liefert_nur_mit_richtigem_Code()
        {
            var doc = new Document(new SchlagworteLoader()) { Username = "dms-sicher", Documentname = "Police.pdf", Content = Encoding.UTF8.GetBytes("Police " + Guid.NewGuid()) };
            var wort = (Schlagwort)new SchlagworteLoader().CreateDetail();
            wort.Text = "Sicher";
            doc.AddDetailRef(wort);
            // Save runs before SecSend because SecSend is given only doc.DocumentID.
            doc.Save();
            // Starts the SMTP sink before any mail goes out, so the link mail is received.
            Tests.Net.MailSenke.Start();
            var sms = Tests.Net.SmsGateway.Instanz;
            // Konten is locked while written, since the gateway reads the same dictionary.
            lock (sms.Konten) sms.Konten["sms-account@mail.example"] = "<SMS77_API_KEY>";
            {
                // TestPW fixes the code so the SMS text can be asserted exactly. The finally
                // clears it even when SecSend throws, so later sends are unaffected.
                Security.TestPW = "Geheim-4711";
                decimal id;
                try { id = Security.SecSend("kunde@example.org", "berater@example.org", "Anna Berater", "0170 1234567", null, doc.DocumentID); }
                finally { Security.TestPW = null; }

                var mail = Tests.Net.MailSenke.Mail("Sichere Dokumente für Sie");
                // The trailing space anchors the ID, so an ID of 12 cannot pass by matching
                // "k=123".
                Assert.Contains("SecCom.aspx?k=" + id + " ", Encoding.UTF8.GetString(mail.TextBody.Body));
                var code = Assert.Single(sms.Gesendet, s => s.Text.StartsWith("Dokumentenzugriff"));
                Assert.Equal("0170 1234567", code.An);
                Assert.Equal("Dokumentenzugriff mit Geheim-4711", code.Text);

                Assert.Equal(doc.DocumentID, Security.SecRecv(id, "Geheim-4711").Single().DocumentID);
                // A code that is off by one digit and a neighbouring ID both return no documents.
                Assert.Empty(Security.SecRecv(id, "Geheim-4712"));
                Assert.Empty(Security.SecRecv(id + 1, "Geheim-4711"));
            }
        }
    }
}
