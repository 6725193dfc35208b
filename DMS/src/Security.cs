using Allgemein;
using Allgemein.Verbindung;
using NORDEREN.DB;
using NORDEREN.Sys;
using NORDEREN.Sys.Cryptography;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Net.Mail;
using System.Security.Authentication;
using System.Threading;

namespace DMS {
	/// <summary>
	/// Stellt Sicherheitsfunktionen außerhalb des Berechtigungssystems bereit.
	/// </summary>
	public class Security {
		/// <summary>
		/// Die Tabelle, welche Extranets mit DMS-Menüs verbindet.
		/// </summary>
		public const string RELSECCOM = "DMS_SecCom";

		/// <summary>
		/// Wenn hier gesetzt, erzwingt die Routine SecSend ein Passwort im Gegensatz zum Zufalls-Passwort
		/// </summary>
		public static string TestPW; 

		/// <summary>
		/// Versendet eine Information per Mail und SMS über die Bereitstellung von Dokumenten in 
		/// Extranet.
		/// </summary>
		/// <returns>Einen Indikator, der über DMS_SecCom einen verbundenen Satz bereitgestellter Dokumente bildet.</returns>
		public static decimal SecSend(string toAddr, string fromAddr, string fromName, string SMSNr, string bcc, params decimal[] AlleDocIDs) {
			bool maennlich = GetGeschlechtFromMailOrName(fromAddr, fromName);
			string pw = getSmsPw();
			// Passing a null salt lets Password generate a salt; Hash and Salt are stored, the
			// plain password never is.
			Password pwo = new Password(pw, null);
			// Access expires three days after creation (GETDATE()+3), and SecRecv checks TTL
			// against the current time.
			string sql = "INSERT INTO DMS_SecCom (EMail, GUID, Key_MFA, Salt, TTL) VALUES (@e, @g, @k, @s, GETDATE()+3); SELECT @@IDENTITY";
			Guid g = Guid.NewGuid();
			decimal SecCom;
			using(DbConnection con = ConnectionManager.GetConnection()) {
				SecCom = (decimal)con.Execute(sql, "@e", toAddr, "@g", g, "@k", pwo.Hash, "@s", pwo.Salt);
			}
			DetailsLoader dl = new DetailsLoader(RELSECCOM, RELSECCOM);
			foreach (decimal docID in AlleDocIDs) {
				Document d = new Document(docID, dl);
				// Each document gets a detail in DMS_SecCom that points at the new row ID, which
				// ties the package together for SecRecv.
				d.AddDetailRef(new DetailBase(SecCom, RELSECCOM, RELSECCOM));
				d.Save();
			}
			MailMessage msg = new MailMessage(fromAddr, toAddr);
			if (!string.IsNullOrEmpty(bcc)) msg.Bcc.Add(bcc);
			string link = "https://www.docs-portal.example/SecCom.aspx?k=" + SecCom.ToString();
			msg.Subject = "Sichere Dokumente für Sie";
			msg.Body = string.Format("{0} hat unter {1} {2} Dokumente für Sie hinterlegt. Um Sie anzusehen, ", fromName, link, AlleDocIDs.Length) 
				+ "benötigen Sie das Passwort, das Sie per SMS erhalten haben. Die Dokumente werden über eine gesicherte Verbindung übertragen und können durch Dritte nicht eingesehen werden.";
			NORDEREN.Net.Mail.sendMail(msg);
			// The SMS is sent after the mail and the database rows, so a failed SMS throws only
			// after the link mail has already gone out.
			if(!NORDEREN.IF.SMS77.sendSMS(SMSNr, "Dokumentenzugriff mit " + pw,
				"sms-account@mail.example", "<SMS77_API_KEY>",
				default, false, SecurityProtocolType.Tls12))
				throw new DMSException("Problem beim Versand der SMS mit dem Password an den Empfänger Sicherer Dokumente");
			return SecCom;
		}

		/// <summary>
		/// Versucht das Geschlecht zunächst über die Mail-Adresse zu ermitteln, und ansonsten über die Vornamensstatistik.
		/// </summary>
		private static bool GetGeschlechtFromMailOrName(string fromAddr, string fromName) {
			// Zunächst Versuch, über die Mail-Adresse in der APP die Zielperson zu finden
			string sql = "SELECT TOP 1 Ansprechkenner FROM MAKommunikation k INNER JOIN Mitarbeiter m ON m.ID=k.Mitarbeiter WHERE k.Nummer=@Mail";
			using (DbConnection con = ConnectionManager.GetConnection()) {
				object o = con.Execute(sql, "@Mail", fromAddr);
				// Ansprechkenner "M" counts as male; any other stored value counts as female.
				if (o != null && !DBNull.Value.Equals(o)) return "M".Equali(o.ToString());
				// ansonsten nach dem Vornamen fragen
				NORDEREN.Formatting.Format.PersData pd = NORDEREN.Formatting.Format.SplitName(fromName);
				sql = "SELECT s.maennlich-s.weiblich FROM VornamenStatistik s WHERE s.Vorname = @vn";
				if (!string.IsNullOrWhiteSpace(pd.Vorname)) {
					o = con.Execute(sql, "@VN", pd.Vorname);
					// The query returns male count minus female count, so a positive value means
					// male. With no name or no statistic row the result is false.
					if (o != null) return (int)o > 0;
				}
			}
			return false;
		}

		/// <summary>
		/// Ermittelt ein Passwort für ein hier angelegtes Sichere-Kommunikation-Paket
		/// </summary>
		private static string getSmsPw() {
			// When TestPW is set it replaces the random password for every call.
			if (TestPW != null) return TestPW;
			int tID = Thread.CurrentThread.ManagedThreadId % 10;
			int mils = DateTime.Now.Millisecond % 99;
			// Format: one digit thread ID mod 10, the 8-character generated part, then
			// milliseconds mod 99 (0–98). For example thread 13 at 457 ms gives "3" + 8 chars +
			// "61".
			return string.Format("{0}{1}{2}", tID, NORDEREN.Sys.Tools.GeneratePassword(8), mils);
		}

		/// <summary>
		/// Um an eine sichere Kommunikation zu gelangen, muss man die ID des noch gültigen Eintrags kennen, und auch das Passwort,
		/// das dem Hashwert zugrunde liegt. Im Erfolgsfall werden die verbundenen Dokumente geliefert, ansonsten eine leere Liste.
		/// </summary>
		/// <returns>Eine Liste verbundener Dokumente</returns>
		public static List<Document> SecRecv(decimal SecID, string Klartext) {
			List<Document> ret = new List<Document>();
			string salt; byte[] refHash;
			using (DbConnection con = ConnectionManager.GetConnection()) {
				string sql = "SELECT ID, Key_MFA, Salt FROM DMS_SecCom WHERE ID=@id AND TTL > GETDATE()";
				DataTable tbl = con.Fill(sql, "@id", SecID);
				// A missing, expired or ambiguous ID yields an empty list, not an exception, so a
				// caller cannot tell an expired package from a wrong password.
				if (tbl.Rows.Count != 1) return ret;
				salt = (string)tbl.Rows[0]["Salt"];
				refHash = (byte[])tbl.Rows[0]["Key_MFA"];
			}
			Password compPw = new Password(Klartext, salt);
			// The hash is recomputed with the stored salt and compared against the stored hash.
			if (compPw.Hash.IsEqual(refHash)) {
				List<decimal> docIDz = Documents.LoadDocumentIDs(RELSECCOM, SecID);
				DetailsLoader dl = new DetailsLoader(RELSECCOM, RELSECCOM);
				foreach (decimal docID in docIDz) ret.Add(new Document(docID, dl));
			}
			return ret;
		}
	}
}
