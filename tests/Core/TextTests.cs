/*
 * Checks the decoding of RFC 2047 encoded words in Q and B form and of quoted-printable text. It
 * then checks the normalising of German phone numbers to E.164 and a German phone validation
 * pattern.
 */
using System.IO;
using System.Linq;
using System.Text;
using NORDEREN.Net.Tel;
using NORDEREN.Sys;
using Xunit;
using TransferEncoding = NORDEREN.Text.TransferEncoding;

namespace Tests.Core
{
    public class TextTests
    {
        [Fact]
        public void Mime_Woerter_Q_und_B()
        {
            // Adjacent encoded words are joined without the space between them, which gives
            // "März€". The charset name matches in either case, "utf-8" or "UTF-8".
            Assert.Equal("Ihre Rechnung für März€ Test",
                TransferEncoding.Decode("Ihre Rechnung =?utf-8?Q?f=C3=BCr_M=C3=A4rz?= =?UTF-8?B?4oKs?= Test", true));
            // In Q form, "_" becomes a space and "=3D" becomes a literal '='.
            Assert.Equal("a=ä 100 €", TransferEncoding.Decode("=?utf-8?Q?a=3D=C3=A4_100_=E2=82=AC?=", true));
            Assert.Equal("Grüße", TransferEncoding.Decode("=?iso-8859-1?Q?Gr=FC=DFe?=", true));
            Assert.Equal("nichts kodiert", TransferEncoding.Decode("nichts kodiert", true));
            // Soft breaks "=\r\n" and "=\n" are removed, even when they fall inside a multi-byte
            // sequence.
            Assert.Equal("gekündigt.", NORDEREN.Text.QuotedPrintable.Decode("gek=\r\n=C3=\n=BCndigt.", Encoding.UTF8));
            // A lone '=' at the very end is dropped.
            Assert.Equal("Grüße ä", NORDEREN.Text.QuotedPrintable.Decode("Gr=C3=BC=C3=9Fe =C3=A4=", Encoding.UTF8));
        }

        [Fact]
        public void Telefonnummer_nach_E164()
        {
            // The trunk prefix "(0)" after the country code is removed.
            Assert.Equal("+49301234567", Phone.ToE164("+49 (0)30 1234567"));
            // A leading national 0 is replaced by +49.
            Assert.Equal("+491711234567", Phone.ToE164("0171 1234567"));
            Assert.Equal("+4930123456", Phone.ToE164("0049 30 123456"));
            // A number that is too short yields null rather than a partial result.
            Assert.Null(Phone.ToE164("0049 30 123"));
            Assert.True(StringEx.Is("040 1234-56", StringEx.Validations.TelefonDeutschMitDW));
            // A US number does not match the German pattern.
            Assert.False(StringEx.Is("+1 212 5550100", StringEx.Validations.TelefonDeutschMitDW));
        }
    }
}
