namespace NORDEREN.Collections {
    using System;

    /// <summary>
    /// Thrown by the collection helpers when a collection can't be used as asked.
    /// </summary>
    [Serializable]
    public class CollectionException : Exception {
        public CollectionException(string message) : base(message) {
        }
    }
}
