/*
 * MailSenke starts the SMTP sink once, on the port from system.net/mailSettings/smtp, storing
 * mails in a fresh temp folder, and finds a received mail by its subject. MailTests sends through
 * Mail.sendMail, sendMailHtml and HostMail and checks headers, bodies, attachment names, and that
 * attachment files are released afterwards. It also checks address validation and msg2eml
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using NORDEREN.Net;
using Xunit;
using Eml = MsgReader.Mime.Message;

namespace Tests.Net
{
    /// <summary>Die SMTP-Senke aus stubs/SmtpSink auf dem Port aus system.net/mailSettings der Testkonfiguration.</summary>
    public static class MailSenke
    {
        /// <summary>
        /// Lazy gives every test class one shared sink, created by whichever test starts first.
        /// </summary>
        static readonly Lazy<Stubs.SmtpSink> senke = new Lazy<Stubs.SmtpSink>(() => {
            var smtp = (SmtpSection)System.Configuration.ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            // A new GUID folder per run, so mails from earlier runs cannot match a subject.
            return new Stubs.SmtpSink(smtp.Network.Port, Path.Combine(Path.GetTempPath(), "smtpsink_" + Guid.NewGuid().ToString("N")));
        });

        /// <summary>
        /// Reading Value forces the sink to be created.
        /// </summary>
        public static void Start() { _ = senke.Value; }

        /// <summary>Die empfangene Mail mit diesem Betreff</summary>
        public static Eml Mail(string betreff) =>
            Directory.GetFiles(senke.Value.Ordner).Select(f => Eml.Load(new FileInfo(f))).Single(m => m.Headers.Subject == betreff);
    }

    public class MailTests
    {
        /// <summary>
        /// Each call gets its own GUID folder, and the subfolder lets equal file names coexist.
        /// </summary>
        static string Datei(string ordner, string name, string inhalt)
        {
            string pfad = Path.Combine(Path.GetTempPath(), "mail_" + Guid.NewGuid().ToString("N"), ordner, name);
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            File.WriteAllText(pfad, inhalt);
            return pfad;
        }

        /// <summary>
        /// xUnit builds a new instance per test, so the sink runs before every test.
        /// </summary>
        public MailTests() { MailSenke.Start(); }

        [Fact]
        public void sendMail_schickt_Text_und_Anhaenge_mit_eindeutigen_Namen()
        {
            string a = Datei("x", "Bericht2.pdf", "eins"), b = Datei("y", "Bericht.pdf", "zwei"), c = Datei("z", "Bericht.pdf", "drei");
            // eine Anlage, die ein anderer gerade liest
            using (new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.Read))
                Mail.sendMail("kunde@kunde.example, zweiter@kunde.example", "makler@firma.example", "Ihre Berichte", "Anbei", a, b, c);

            var m = MailSenke.Mail("Ihre Berichte");
            Assert.Equal("makler@firma.example", m.Headers.From.Address);
            Assert.Equal(new[] { "kunde@kunde.example", "zweiter@kunde.example" }, m.Headers.To.Select(t => t.Address));
            Assert.Equal("Anbei", m.TextBody.GetBodyAsText().TrimEnd());
            // The second "Bericht.pdf" keeps its name; the third cannot take "Bericht2.pdf", which
            // a already uses, so it becomes "Bericht3.pdf".
            Assert.Equal(new[] { "Bericht2.pdf:eins", "Bericht.pdf:zwei", "Bericht3.pdf:drei" },
                m.Attachments.Select(t => t.FileName + ":" + System.Text.Encoding.UTF8.GetString(t.Body)));
            // Writing succeeds only if sendMail has released the file.
            File.WriteAllText(a, "wieder frei");
        }

        [Fact]
        public void sendMailHtml_und_HostMail_senden_mit_CC_und_BCC()
        {
            string anlage = Datei("h", "Übersicht.html", "<p>x</p>");
            // BCC is static, so the finally resets it for the other tests.
            Mail.BCC = "archiv@firma.example";
            try {
                Mail.sendMailHtml("kunde@kunde.example", "makler@firma.example", "chef@firma.example", "HTML-Mail", "<b>Hallo</b>", anlage);
            } finally { Mail.BCC = null; }
            var m = MailSenke.Mail("HTML-Mail");
            Assert.Equal("chef@firma.example", m.Headers.Cc.Single().Address);
            // The envelope recipients list To, CC and the static BCC, in that order.
            Assert.Equal("kunde@kunde.example, chef@firma.example, archiv@firma.example", m.Headers.UnknownHeaders["X-Envelope-To"]);
            Assert.Contains("<b>Hallo</b>", m.HtmlBody.GetBodyAsText());
            Assert.Equal("Übersicht.html", m.Attachments.Single().FileName);
            // die Anlage ist nach dem Versand wieder geschlossen
            File.WriteAllText(anlage, "geändert");

            // HostMail sends a prepared MailMessage through the given host.
            new HostMail("127.0.0.1").sendMail(new MailMessage("makler@firma.example", "kunde@kunde.example", "Über HostMail", "Text"));
            Assert.Equal("kunde@kunde.example", MailSenke.Mail("Über HostMail").Headers.To.Single().Address);
        }

        [Fact]
        public void sendMail_schliesst_geoeffnete_Anlagen_wenn_eine_fehlt()
        {
            string a = Datei("f", "da.txt", "da");
            // The second attachment is missing, so sending throws; rewriting a afterwards shows
            // the first attachment was closed.
            Assert.Throws<FileNotFoundException>(() => Mail.sendMail("kunde@kunde.example", "makler@firma.example", "Fehlt", "x", a, a + ".fehlt"));
            File.WriteAllText(a, "wieder frei");
        }

        [Fact]
        public void isValidEmail_prueft_Adressen()
        {
            // Surrounding spaces, a bracketed IP literal and non-ASCII characters pass; doubled
            // dots and a domain without a dot fail.
            Assert.True(Mail.isValidEmail(" max.mustermann@firma.example "));
            Assert.True(Mail.isValidEmail("a@[192.168.0.1]"));
            Assert.True(Mail.isValidEmail("jörg@müller.de"));
            Assert.False(Mail.isValidEmail("max..mustermann@firma.example"));
            Assert.False(Mail.isValidEmail("max@firma"));
            Assert.True(Mail.isValidEmails("a@firma.example, b@firma.example"));
            Assert.False(Mail.isValidEmails("a@firma.example, b@"));
            // An empty list counts as invalid.
            Assert.False(Mail.isValidEmails(""));
        }

        [Fact]
        public void msg2eml_wandelt_Outlook_Nachricht_in_eml()
        {
            var msg = new MemoryStream();
            // Builds an Outlook message in memory with MsgKit, with To, CC, body and one
            // attachment.
            using (var email = new MsgKit.Email(new MsgKit.Sender("kunde@kunde.example", "Kunde"), "Schaden Nr. 7")) {
                email.Recipients.AddTo("makler@firma.example", "Makler");
                email.Recipients.AddCc("buero@firma.example", "Büro");
                email.BodyText = "Bitte melden";
                email.Attachments.Add(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Foto")), "schaden.jpg");
                email.Save(msg);
            }
            // Rewinds the stream, since Save leaves it positioned at the end.
            msg.Position = 0;

            var eml = new Eml(Mail.msg2eml(msg));
            Assert.Equal("kunde@kunde.example", eml.Headers.From.Address);
            Assert.Equal("makler@firma.example", eml.Headers.To.Single().Address);
            Assert.Equal("buero@firma.example", eml.Headers.Cc.Single().Address);
            Assert.Equal("Schaden Nr. 7", eml.Headers.Subject);
            Assert.Equal("Bitte melden", eml.TextBody.GetBodyAsText().TrimEnd());
            Assert.Equal("schaden.jpg:Foto", eml.Attachments.Select(t => t.FileName + ":" + System.Text.Encoding.UTF8.GetString(t.Body)).Single());
            // The conversion must leave no .eml file in the base directory.
            Assert.Empty(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.eml"));
        }
    }
}
