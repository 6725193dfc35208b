using System;
using System.Web.Services.Protocols;

namespace NORDEREN.Net {
    /// <summary>
    /// Diese Klasse stellt das zugehörige Attribut zur InterceptingSoapExtension bereit.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public abstract class InterceptingSoapExtensionAttribute : SoapExtensionAttribute {
        /// <summary>
        /// Settable so the order relative to other SOAP extensions can be chosen per method; the
        /// default is 0.
        /// </summary>
        private int priority = 0;

        /// <summary>
        /// Gibt die Priorität der Extension an
        /// </summary>
        public override int Priority {
            get {
                return priority;
            }
            set {
                priority = value;
            }
        }
    }
}
