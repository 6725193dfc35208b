/*
 * Declares the callback delegate, option flags and callback results for copying a file with
 * progress. All = 11 is the three flags 1, 2 and 8 combined.
 */
namespace NORDEREN.IO {
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public delegate CopyFileCallbackAction CopyFileCallback(FileInfo source, FileInfo destination, object state, long totalFileSize, long totalBytesTransferred);

    [Flags]
    public enum CopyFileOptions {
        None = 0,
        FailIfDestinationExists = 1,
        Restartable = 2,
        AllowDecryptedDestination = 8,
        All = 11
    }

    public enum CopyFileCallbackAction {
        Continue = 0,
        Cancel = 1,
        Stop = 2,
        Quiet = 3
    }
}
