/*
 * Sends one SMS with an HTTP GET to a gateway whose address comes from appSettings or a built-in
 * fallback. sendSMS checks the number and text length, then builds a query of URL-encoded user,
 * key, recipient and text, adding a delay when Datum is given. The response body is read as a
 * status: a response starting with 100 returns true, and any other response becomes an exception
 * whose message is looked up in SMSFehler.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;

namespace NORDEREN.IF
{   public static class SMS77
    { public static bool sendSMS(string SmsNr, string text, string u = "sms-user@mail.example", string p = "<API_KEY>", DateTime? Datum = null, bool AllowLongText = false, SecurityProtocolType st = SecurityProtocolType.Tls12)
        { if (!Sys.StringEx.Is(SmsNr, Sys.StringEx.Validations.TelefonDeutschMitDW))
              throw new InvalidOperationException(SmsNr + " ist keine deutsche Telefonnummer!");
          if (text is null)
              throw new ArgumentNullException("text");
          // Up to 4000 characters always pass, 4001 to 20000 only with AllowLongText, and more
          // than 20000 never; 5000 characters without AllowLongText throws.
          if (!(text.Length <= 4000 || AllowLongText) || text.Length > 20000)
              throw new InvalidOperationException("text ist zu lang. Max. Länge ist 4.000 Zeichen bzw., wenn konfiguriert 20.000 Zeichen!");
          string Url = null;
          if (!Datum.HasValue)
              Url = Gateway + "?u=" + HttpUtility.UrlEncode(u) + "&p=" + HttpUtility.UrlEncode(p) + "&to=" + HttpUtility.UrlEncode(SmsNr) + "&text=" + HttpUtility.UrlEncode(text);
          else
          { long uts = ((DateTimeOffset)Datum.Value.ToUniversalTime()).ToUnixTimeSeconds();
            // Datum is converted to UTC and then to Unix seconds, so a time one minute after the
            // epoch gives delay=60.
            Url = $"{Gateway}?u={HttpUtility.UrlEncode(u)}&p={HttpUtility.UrlEncode(p)}&to={HttpUtility.UrlEncode(SmsNr)}&text={HttpUtility.UrlEncode(text)}&delay={uts}";
          }
          // This setting is process-wide on ServicePointManager, so it also applies to other
          // connections in the process.
          ServicePointManager.SecurityProtocol = st;
          WebClient wc = new WebClient();
          string S = wc.DownloadString(Url);
          if (S.StartsWith("100")) return true;
          int SendeFehler = 11;
          // A response starting with 11 keeps code 11; any other is read as a three-digit code
          // from its first three characters, such as 500 for low credit.
          if (!S.StartsWith("11")) SendeFehler = int.Parse(S.Substring(0, 3));
          // A code that is not a key in SMSFehler makes this lookup throw KeyNotFoundException.
          throw new InvalidOperationException($"Fehler Nummer {SendeFehler}: {SMSFehler[SendeFehler]}");
        }

        /// <summary>
        /// Adresse des Gateways: appSettings "SMS77.Gateway", sonst https://gateway.sms77.io/api/sms
        /// </summary>
        static string Gateway => System.Configuration.ConfigurationManager.AppSettings["SMS77.Gateway"] ?? "https://gateway.sms77.io/api/sms";

        /// <summary>
        /// Maps gateway status codes to the German texts used in the exception message, where 11 is
        /// the only two-digit key.
        /// </summary>
        static Dictionary<int, string> SMSFehler =
            new Dictionary<int, string>
            {{101,"Versand an mindestens einen Empfänger fehlgeschlagen" },
             {201,"Absender ungültig. Erlaubt sind max 11 alphanumerische oder 16 numerische Zeichen." },
             {202,"Empfängernummer ungültig" },
             {300,"Variable p ist nicht angeben" },
             {301,"Variable to nicht gesetzt" },
             {304,"Variable type nicht gesetzt" },
             {305,"Variable text nicht gesetzt" },
             {400,"type ungültig. Siehe erlaubte Werte oben."},
             {401,"Variable text ist zu lang" },
             {402,"Reloadsperre – diese SMS wurde bereits innerhalb der letzten 180 Sekunden verschickt" },
             {403,"Maximales Limit pro Tag für diese Nummer erreicht."},
             {500,"Zu wenig Guthaben vorhanden."},
             {600,"Carrier Zustellung misslungen" },
             {700,"Unbekannter Fehler" },
             {900,"Authentifizierung ist fehlgeschlagen. Bitte Benutzer und Api Key prüfen"},
             {902,"http API für diesen Account deaktiviert"},
             {903,"Server IP ist falsch"},
             {11, "SMS Carrier temporär nicht verfügbar"}
            };
    }
}
