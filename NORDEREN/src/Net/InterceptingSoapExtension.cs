using System.Linq;
using System.Text;
using System.IO;
using System.Web.Services.Protocols;
using System.Diagnostics;

namespace NORDEREN.Net {
    /// <summary>
    /// Basisklasse für das Verarbeiten von textbasierten SOAP-Nachrichten.
    /// </summary>
    public abstract class InterceptingSoapExtension : SoapExtensionBase {
        /// <summary>
        /// Wird nach der Serialisierung aufgerufen. Damit kann die rausgehende Nachricht noch modifiziert werden.
        /// </summary>
        /// <param name="TextToSend">Zu versendender Text</param>
        /// <returns>Der ggf. modifizierte Text</returns>
        protected abstract string InterceptEmission(string TextToSend);

        /// <summary>
        /// Wird vor der Deserialisierung aufgerufen. Damit kann die eingehende Nachricht noch modifiziert werden.
        /// </summary>
        /// <param name="TextReceived">Empfangener Text</param>
        /// <returns>Der ggf. modifizierte Text</returns>
        protected abstract string InterceptImmission(string TextReceived);

        /// <summary>
        /// Definiert, mit welchem Encoding die Daten übertragen/präsentiert werden
        /// </summary>
        /// <param name="stage">Zeitpunkt</param>
        /// <returns>Das zu benutzende Encoding (standardmäßig UTF8)</returns>
        protected virtual Encoding GetEncoding(SoapMessageStage stage) {
            return Encoding.UTF8;
        }

        /// <summary>
        /// Die Verarbeitungsfunktion, in der die XML-Datei in Strings abgespeichert und diese dann aufgerufen wird.
        /// </summary>
        /// <param name="message">Die SOAP-Message</param>
        public override void ProcessMessage(SoapMessage message) {
            // After serialisation the outgoing text is moved from newStream to oldStream. Before
            // deserialisation the incoming text is moved from oldStream into newStream. Other
            // stages need nothing.
            switch(message.Stage) {
                case SoapMessageStage.AfterSerialize:
                    // ToArray returns the whole buffer regardless of the current position.
                    string s = GetEncoding(message.Stage).GetString(newStream.ToArray());
                    s = InterceptEmission(s);
                    // Disposing the writer flushes the text and also closes oldStream.
                    using(StreamWriter writer = new StreamWriter(oldStream)) {
                        writer.Write(s);
                    }
                    Debug.WriteLine(string.Format("{0}: AfterSerialize", this.GetType().Name));
                    break;
                case SoapMessageStage.BeforeDeserialize:
                    // The reader is not disposed, which leaves oldStream open.
                    StreamReader reader = new StreamReader(oldStream);
                    s = reader.ReadToEnd();
                    s = InterceptImmission(s);
                    byte[] res = GetEncoding(message.Stage).GetBytes(s);

                    this.newStream.Write(res, 0, res.Length);
                    // Rewind so the deserializer reads the rewritten message from the start.
                    this.newStream.Position = 0;
                    Debug.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}: BeforeDeserialize", this.GetType().Name));
                    break;
                default:
                    break;
            }
        }
    }
}
