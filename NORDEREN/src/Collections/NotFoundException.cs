/*
 * Exception that carries only a message; XmlHelper throws it with the path it could not find.
 */
namespace NORDEREN.Collections {
    using System;

    [Serializable]
    public class NotFoundException : Exception {
        public NotFoundException(string message) : base(message) {
        }
    }
}
