/*
 * Logs SOAP messages to files. A SoapLoggerAttribute on a web method names the file, and the
 * runtime creates a SoapLogger for that method, which receives the attribute's settings through
 * GetInitializer and Initialize. Through InterceptingSoapExtension, each outgoing and incoming
 * message text is saved and then passed on unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Services.Protocols;
using NORDEREN.Collections;
using NORDEREN.Sys;

namespace NORDEREN.Net {
    internal class LoggerDetails {
        public Encoding Enc;
        public string Filename;
        public string FilenamePattern;
        public bool TryPrettyPrint;
    }
    public class SoapLoggerAttribute : SoapExtensionAttribute {
        public override Type ExtensionType { get { return typeof(SoapLogger); } }
        public override int Priority {
            get {
                return priority;
            }
            set {
                priority = value;
            }
        }

        /// <summary>
        /// There is one LoggerDetails per attribute; GetInitializer hands out this same object, so
        /// every logger instance for the method reads these settings.
        /// </summary>
        internal LoggerDetails Details = new LoggerDetails();

        private int priority = 0;

        public SoapLoggerAttribute(string Filename, string FilenamePattern = "{0}.{1}.xml", bool TryPrettyPrint = true, string Enc = "UTF-8") {
            // An unknown encoding name throws here, when the attribute is constructed.
            Details.Enc = Encoding.GetEncoding(Enc);
            Details.Filename = Filename;
            Details.FilenamePattern = FilenamePattern;
            Details.TryPrettyPrint = TryPrettyPrint;
        }
    }

    public class SoapLogger : InterceptingSoapExtension {
        private LoggerDetails Details;
        /// <summary>
        /// Collects this instance's write failures instead of letting them break the SOAP call.
        /// </summary>
        public List<Exception> Fehler = new List<Exception>();

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) {
            SoapLoggerAttribute Related = (SoapLoggerAttribute)attribute;
            return Related.Details;
        }

        public override void Initialize(object initializer) {
            Details = (LoggerDetails)initializer;
        }

        [System.Diagnostics.DebuggerHidden()]
        private void SaveToFile(string Filename, string strXml) {
            //Versucht xmlDaten direkt in Datei zu speichern, falls nicht wird versucht die Exception als Datei zu speichern.
            if(Details.TryPrettyPrint) strXml = strXml.PrettyPrint(bTidyUp: true);
            try {
                File.WriteAllText(Filename, strXml);
            } catch(SystemException e) {
                Fehler.Add(e);
                try {
                    File.WriteAllText(Filename, e.Info(2));
                } catch(Exception e2) {
                    Fehler.Add(e2);
                }
            }
        }

        protected override string InterceptEmission(string TextToSend) {
            // With the default pattern and Filename C:\Logs\Call, outgoing text goes to
            // C:\Logs\Call.req.xml and incoming text to C:\Logs\Call.res.xml; each call overwrites
            // the same files.
            string Filename = string.Format(Details.FilenamePattern, Details.Filename, "req");
            SaveToFile(Filename, TextToSend);
            return TextToSend;
        }

        protected override string InterceptImmission(string TextReceived) {
            string Filename = string.Format(Details.FilenamePattern, Details.Filename, "res");
            SaveToFile(Filename, TextReceived);
            return TextReceived;
        }
    }
}
