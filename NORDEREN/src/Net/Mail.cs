using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using NORDEREN.Collections;
using System.IO;

namespace NORDEREN.Net 
{
    /// <summary>
    /// Instance counterpart of the static Mail class; each object keeps its own server and
    /// credentials.
    /// </summary>
    public class HostMail {
        /// <summary>
        /// Domainname/IP des Mailservers; null: Host aus system.net/mailSettings/smtp/network der Konfiguration
        /// </summary>
        private string MailServer { get; set; } = null;
        /// <summary>
        /// Credentials, um sich am Mailserver anzumelden
        /// </summary>
        private System.Net.ICredentialsByHost Credentials { get; set; } = null;
        /// <summary>
        /// Privater C'tor, um den Aufruf mit überlagerten C'tors zu verketten
        /// </summary>
        private HostMail() {
        }
        /// <summary>
        /// Erzeugt ein HostMail-Objekt
        /// </summary>
        /// <param name="MailServer">Domainname/IP des Mailservers</param>
        public HostMail(string MailServer) : this() {
            this.MailServer = MailServer;
        }
        /// <summary>
        /// Erzeugt ein HostMail-Objekt, I.d.R wirst du wohl nur diesen C'tor benutzen
        /// </summary>
        /// <param name="MailServer">Domainname/IP des Mailservers</param>
        /// <param name="UserName">UserName für die Anmeldung am Mailserver</param>
        /// <param name="Password">Password für die Anmeldung am Mailserver</param>
        public HostMail(string MailServer, string UserName, string Password) : this(MailServer) {
            // Only this constructor sets credentials; otherwise the SmtpClient is given none
            // explicitly.
            Credentials = new System.Net.NetworkCredential(UserName, Password);
        }
        /// <summary>
        /// Versendet eine Email
        /// </summary>
        /// <param name="mail">Die zu versendende Mail</param>
        public void sendMail(MailMessage mail) {
            // A null message is ignored silently.
            if (mail is null) return;
            System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(MailServer);
            if(Credentials != null) smtp.Credentials = Credentials;
            smtp.Send(mail);
        }
    }
    /// <summary>
    /// Helper-Klasse um Mails zu versenden
    /// </summary>
    public static class Mail {
        /// <summary>
        /// Der zu benutzende Mailserver; null: Host aus system.net/mailSettings/smtp/network der Konfiguration,
        /// aus der SmtpClient auch den Port liest
        /// </summary>
        public static string MailServer = null;
        /// <summary>
        /// Credentials, um sich am Mailserver anzumelden
        /// </summary>
        public static System.Net.ICredentialsByHost Credentials = null;
        /// <summary>
        /// Versendet eine Mail
        /// </summary>
        /// <param name="to">Empfänger</param>
        /// <param name="from">Absender</param>
        /// <param name="subject">Betreff</param>
        /// <param name="body">Inhalt</param>
        /// <param name="Attachments">Attachments, deren Key der Dateiname und deren Value der Inhalt</param>
        public static void sendMail(string to, string from, string subject, string body, Dictionary<string, System.IO.Stream> Attachments)
        {
            System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();

            // MailAddress throws FormatException for a malformed sender. To.Add also accepts
            // several comma-separated recipients.
            mail.From = new System.Net.Mail.MailAddress(from);
            mail.To.Add(to);

            mail.Subject = subject;
            mail.Body = body;

            // Entries with a null name or null stream are skipped. This method does not close the
            // streams; the caller owns them.
            if(Attachments != null) {
                foreach(string k in Attachments.Keys)
                    if(k != null && Attachments[k] != null)
                        mail.Attachments.Add(new Attachment(Attachments[k], k));
            }

            sendMail(mail);
        }
        /// <summary>
        /// Parameter aktualisiert (Ergänzung der Datei-Endungen) - sonst haben wir Fehler -> Spam-Bude hält uns für Spam
        /// </summary>
        public static void sendMail(string to, string from, string subject, string body, params string[] Attachments)
        {
            Dictionary<string, Stream> attach = null;
            // The finally closes the opened file streams whether opening, sending or anything else
            // throws. Close errors are swallowed so they cannot replace the send exception.
            try {
                if (Attachments != null) {
                    attach = new Dictionary<string, Stream>(Attachments.Length);
                    foreach(string Attachment in Attachments)
                        if (!string.IsNullOrEmpty(Attachment)) {
                            // Repeated base names get a counter before the extension: three paths
                            // ending in "Report.pdf" become "Report.pdf", "Report2.pdf",
                            // "Report3.pdf". The extension is kept because of the spam filter problem
                            // named above.
                            string fn = System.IO.Path.GetFileNameWithoutExtension(Attachment);
                            string ext = System.IO.Path.GetExtension(Attachment);
                            int count = 1;
                            string newKeyName = fn + ext;
                            while (attach.ContainsKey(newKeyName)) newKeyName = string.Format("{0}{1}{2}", fn, ++count, ext);
                            attach.Add(newKeyName, new System.IO.FileStream(Attachment, System.IO.FileMode.Open, System.IO.FileAccess.Read));
                        }
                }
                sendMail(to, from, subject, body, attach);
            } finally {
                if (attach != null) {
                    foreach (string a in attach.Keys)
                        if (a != null && attach[a] != null) {
                            try {
                                attach[a].Close();
                            } catch (Exception) { }
                        }
                }
            }
        }

        public static void sendMailHtml(string to, string from, string CC, string subject, string body, params string[] Attachments)
        {
            System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();

            mail.From = new System.Net.Mail.MailAddress(from);
            mail.To.Add(to);
            if (!string.IsNullOrEmpty(CC)) mail.CC.Add(CC);

            mail.Subject = subject;
            mail.Body = body;
            mail.IsBodyHtml = true;

            // The static BCC is added to every HTML mail while it is set.
            if (!string.IsNullOrEmpty(BCC)) mail.Bcc.Add(BCC);

            if (Attachments != null) {
                foreach (string attach in Attachments) {
                    // Attachments here are opened by path inside Attachment and closed after sending.
                    System.Net.Mail.Attachment a = new System.Net.Mail.Attachment(attach);
                    mail.Attachments.Add(a);
                }
            }

            try {
                sendMail(mail);
            } finally {
                foreach (System.Net.Mail.Attachment a in mail.Attachments) a.Dispose();
            }
        }
        /// <summary>
        /// Default-Mailadresse für BCC
        /// </summary>
        public static string BCC = null;
        /// <summary>
        /// Sendet eine einfache Mail
        /// </summary>
        /// <param name="to">Empfänger-Mailadresse</param>
        /// <param name="from">Absender-Mailadresse</param>
        /// <param name="subject">Betreff</param>
        /// <param name="body">Meldungstext</param>
        public static void sendMail(string to, string from, string subject, string body) {
            // The cast selects the string[] overload; a bare null would be ambiguous with the
            // dictionary overload.
            sendMail(to, from, subject, body, (string[])null);
        }
        /// <summary>
        /// Versendet eine Email
        /// </summary>
        /// <param name="mail">Die zu versendende Mail</param>
        public static void sendMail(MailMessage mail) {
            if (mail is null) return;
            // The static MailServer and Credentials are read at send time, so changing them
            // affects every later send.
            System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(MailServer);
            if(Credentials != null) smtp.Credentials = Credentials;
            smtp.Send(mail);
        }

        /// <summary>
        /// Überprüft, ob mehrere Mail-Adressen gültig sind. ("eine.mail@adresse.de, eine.andere@adresse.de")
        /// </summary>
        /// <param name="EMailAddresses">Die zu prüfenden Mailadressen, voneinander getrennt durch Kommata</param>
        /// <returns>true => Alles Mailadressen gültig; false => Eine oder mehrere Mailadressen ungültig</returns>
        public static bool isValidEmails(string EMailAddresses)
        {
            if(string.IsNullOrEmpty(EMailAddresses)) return false;
            // Splits on commas only. Blanks around each piece are trimmed by isValidEmail.
            string[] addr = EMailAddresses.Split(',');
            return addr.All(a => isValidEmail(a));
        }

        #region http://web.archive.org/web/20150227001106/www.pcreview.co.uk/forums/validating-email-addresses-regular-expression-t3550159.html
        /// <summary>
        /// Überprüft, ob eine Mailadresse gültig ist
        /// </summary>
        /// <param name="EmailAddress">Die zu prüfende Mailadresse</param>
        /// <returns>true => Mailaddresse entspicht Konventionen; false => Mailadresse entspricht nicht den Konventionen</returns>
        public static bool isValidEmail(string EmailAddress)
        {
            EmailAddress = EmailAddress.Trim();
            // A new validator per call, because the validator keeps state in its invalid flag.
            EMailValidator mv = new EMailValidator();
            return mv.IsValidEmail(EmailAddress);
        }
                class EMailValidator
                {
                    private bool invalid = false;

                    public bool IsValidEmail(string strIn)
                    {
                        invalid = false;
                        if(string.IsNullOrEmpty(strIn)) return false;

                        // Use IdnMapping class to convert Unicode domain names.
                        strIn = System.Text.RegularExpressions.Regex.Replace(strIn, @"(@)(.+)$", this.DomainMapper);
                        // DomainMapper sets the flag when IdnMapping rejects the domain, so the
                        // check must come after the replace.
                        if (invalid)
                            return false;

                        //  General email address regular expression.
                        return System.Text.RegularExpressions.Regex.IsMatch(strIn,
                              @"^(?(\"")(\""[^\""]+?\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                              @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$",
                              System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }

                    private string DomainMapper(System.Text.RegularExpressions.Match match)
                    {
                        // IdnMapping class with default property values.
                        System.Globalization.IdnMapping idn = new System.Globalization.IdnMapping();
                        // Group 1 is the "@", which is put back unchanged; group 2 is the domain.
                        string domainName = match.Groups[2].Value;
                        try
                        {
                            domainName = idn.GetAscii(domainName);
                        }
                        catch (ArgumentException)
                        {
                            invalid = true;
                        }
                        return match.Groups[1].Value + domainName;
                    }
                }
        #endregion
        /// <summary>
        /// Konvertiert ein MSG in EML
        /// </summary>
        /// <param name="sMsg">msg-Stream</param>
        /// <returns>eml als byte[]</returns>
        public static byte[] msg2eml(Stream sMsg) {
            // Vorerst mit einer externen DLL (MsgReader) zum Einlesen der .msg
            var msg = new MsgReader.Outlook.Storage.Message(sMsg, FileAccess.Read);
            // Falls back from the sender's address to the raw sender and then to a placeholder, so
            // the MailMessage constructor gets a non-empty sender.
            string SenderEmail = msg.Sender.Email;
            if (string.IsNullOrWhiteSpace(SenderEmail)) SenderEmail = msg.Sender.Raw;
            if (string.IsNullOrWhiteSpace(SenderEmail)) SenderEmail = "invalid@invalid.invalid";
            var eml = new MailMessage { From = new MailAddress(SenderEmail), Subject = msg.Subject, Body = msg.BodyText };
            // A recipient in copy stays in copy; every other one goes to To.
            foreach (var r in msg.Recipients) (r.Type == MsgReader.Outlook.RecipientType.Cc ? eml.CC : eml.To).Add(r.Email);

            foreach (var att in msg.Attachments) {
                if (att is MsgReader.Outlook.Storage.Attachment a)
                    eml.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(a.Data), a.FileName));
                // Embedded messages are saved into memory and attached as a file under their own
                // file name.
                if(att is MsgReader.Outlook.Storage.Message m) {
                    var mStream = new MemoryStream();
                    m.Save(mStream);
                    // Save leaves the position at the end; without the rewind the attachment would
                    // read no bytes.
                    mStream.Seek(0, SeekOrigin.Begin);
                    eml.Attachments.Add(new System.Net.Mail.Attachment(mStream, m.FileName));
                }
            }

            SmtpClient mailClient = new SmtpClient(MailServer);
            if(Credentials != null) mailClient.Credentials = Credentials;
            // Nothing goes over the network; SmtpClient writes the message as an .eml file into
            // a directory of its own for this call, which is deleted afterwards.
            mailClient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.SpecifiedPickupDirectory;
            string pickup = Path.Combine(Path.GetTempPath(), "msg2eml_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pickup);
            mailClient.PickupDirectoryLocation = pickup;
            try {
                mailClient.Send(eml);

                var lastFile = new DirectoryInfo(pickup).GetFiles().OrderByDescending(f => f.LastWriteTime).First();
                byte[] EML = File.ReadAllBytes(lastFile.FullName);
                return EML;
            } finally {
                Directory.Delete(pickup, true);
            }
        }
    }
}
