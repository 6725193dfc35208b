namespace NORDEREN.Sys {
    using System;

    /// <summary>
    /// Fehler der Bibliothek selbst (z. B. Reflection, Formelparser).
    /// </summary>
    [Serializable]
    public class BJException : Exception {
        public BJException(string message) : base(message) {
        }
        public BJException(string message, Exception inner) : base(message, inner) {
        }
    }
}
