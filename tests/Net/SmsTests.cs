/*
 * Checks SMS sending through SMS77.sendSMS against a local gateway stub that records each message
 * it accepts. Every test reaches the same stub instance, so the recorded list holds messages from
 * all tests. Assertions therefore filter it by text.
 */
using System;
using System.Configuration;
using System.Linq;
using NORDEREN.IF;
using Xunit;

namespace Tests.Net
{
    /// <summary>Der Gateway-Ersatz aus stubs/Sms77Gateway unter der Adresse aus appSettings SMS77.Gateway, einer für alle Tests.</summary>
    public static class SmsGateway
    {
        /// <summary>
        /// Lazy builds the stub on first access only, at the address read from appSettings, and
        /// every later access reuses that instance.
        /// </summary>
        static readonly Lazy<Stubs.Sms77Gateway> gateway = new Lazy<Stubs.Sms77Gateway>(() => new Stubs.Sms77Gateway(ConfigurationManager.AppSettings["SMS77.Gateway"]));
        public static Stubs.Sms77Gateway Instanz => gateway.Value;
    }

    public class SmsTests
    {
        readonly Stubs.Sms77Gateway gateway = SmsGateway.Instanz;

        /// <summary>
        /// Konten belongs to the shared stub, so it is written under a lock. Re-assigning the same
        /// key on each test only overwrites the entry.
        /// </summary>
        public SmsTests() { lock (gateway.Konten) gateway.Konten["makler@firma.example"] = "k3y+/=&"; }

        [Fact]
        public void sendSMS_schickt_Nummer_und_Text_an_das_Gateway()
        {
            Assert.True(SMS77.sendSMS("+49 171 2345678", "Passwort: a&b=c ü", "makler@firma.example", "k3y+/=&"));
            var termin = new DateTime(2030, 1, 2, 12, 0, 0, DateTimeKind.Utc);
            // The expected Delay 1893585600 is this UTC time in Unix seconds: 2030-01-01 00:00 is
            // 1893456000, plus 1.5 days (129600 s).
            Assert.True(SMS77.sendSMS("01712345678", "später", "makler@firma.example", "k3y+/=&", termin));

            // A message sent without a time arrives with an empty Delay, which gives the trailing
            // "|" in the first entry.
            Assert.Equal(new[] { "+49 171 2345678|Passwort: a&b=c ü|", "01712345678|später|1893585600" },
                gateway.Gesendet.Where(s => s.Text == "Passwort: a&b=c ü" || s.Text == "später").Select(s => s.An + "|" + s.Text + "|" + s.Delay));
        }

        [Fact]
        public void sendSMS_meldet_Fehler_des_Gateways_und_eigene_Pruefungen()
        {
            var e = Assert.Throws<InvalidOperationException>(() => SMS77.sendSMS("01712345678", "x", "makler@firma.example", "falsch"));
            Assert.StartsWith("Fehler Nummer 900: Authentifizierung", e.Message);
            e = Assert.Throws<InvalidOperationException>(() => SMS77.sendSMS("030 1234567", "x", "makler@firma.example", "k3y+/=&"));
            Assert.Equal("Fehler Nummer 202: Empfängernummer ungültig", e.Message);
            Assert.Throws<InvalidOperationException>(() => SMS77.sendSMS("keine Nummer", "x", "makler@firma.example", "k3y+/=&"));
            // 4001 characters are refused unless AllowLongText is set, as the next call shows.
            Assert.Throws<InvalidOperationException>(() => SMS77.sendSMS("01712345678", new string('x', 4001), "makler@firma.example", "k3y+/=&"));
            Assert.True(SMS77.sendSMS("01712345678", new string('x', 4001), "makler@firma.example", "k3y+/=&", AllowLongText: true));
            // Trim('x') == "" also matches the one-character "x" texts above. The single expected
            // length 4001 therefore holds only if no refused send was recorded, including the
            // first 4001-character one.
            Assert.Equal(new[] { 4001 }, gateway.Gesendet.Where(s => s.Text.Trim('x') == "").Select(s => s.Text.Length));
        }
    }
}
