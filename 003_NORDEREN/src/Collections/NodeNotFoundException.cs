namespace NORDEREN.Collections {
    using System;

    /// <summary>
    /// Thrown by the collection helpers when a requested node is absent.
    /// </summary>
    [Serializable]
    public class NodeNotFoundException : Exception {
        public NodeNotFoundException(string message) : base(message) {
        }
    }
}
