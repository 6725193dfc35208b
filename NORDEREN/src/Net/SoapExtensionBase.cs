using System;
using System.IO;

namespace NORDEREN.Net {
    using System.Web.Services.Protocols;

    /// <summary>
    /// Basisklasse zum Abspeichern der SOAP-Messages in Streams
    /// </summary>
    public class SoapExtensionBase : SoapExtension {
        /// <summary>
        /// Old Stream
        /// </summary>
        protected Stream oldStream;
        /// <summary>
        /// New Stream
        /// </summary>
        protected MemoryStream newStream;

        /// <summary>
        /// Gibt einen neuen NULL-Initializer zurück
        /// </summary>
        /// <param name="serviceType">Eigentlich nutzlos</param>
        /// <returns>Leere Referenz, eh nutzlos</returns>
        public override object GetInitializer(Type serviceType) {
            // Returning null means Initialize receives null. Subclasses that need state override
            // GetInitializer and Initialize together.
            return null;
        }

        /// <summary>
        /// Gibt einen neuen NULL-Initializer zurück
        /// </summary>
        /// <param name="methodInfo">Informationen zur aufgerufenen Methode</param>
        /// <param name="attribute">Attribut</param>
        /// <returns>Leere Referenz</returns>
        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) {
            return null;
        }

        /// <summary>
        /// Die Funktion muss überschrieben werden, da sie in SoapExtension abstrakt ist
        /// </summary>
        /// <param name="initializer">eh nutzlos, aber PFLICHT</param>
        public override void Initialize(object initializer) {

        }

        /// <summary>
        /// Verarbeitet die SOAP-Message; hier ohne Funktion
        /// </summary>
        /// <param name="message">nichtsnutz! PFLICHT!</param>
        public override void ProcessMessage(SoapMessage message) {

        }

        /// <summary>
        /// Kapselt jede SOAP-Message
        /// </summary>
        /// <param name="stream">Der SOAP-Stream</param>
        /// <returns>Das verpackte Zeug (In unseren Fall den newStream)</returns>
        public override Stream ChainStream(Stream stream) {
            // oldStream is the stream the framework reads from or writes to; it writes and reads
            // through newStream instead. A subclass must copy between the two in ProcessMessage,
            // or no message passes through.
            this.oldStream = stream;
            this.newStream = new MemoryStream();
            return this.newStream;
        }

    }
}
