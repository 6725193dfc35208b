using System;
using System.IO;

namespace NORDEREN.IO
{
    /// <summary>
    /// The event args for the file found event
    /// </summary>
    public class FoundFileEventArgs:EventArgs
    {
        /// <summary>
        /// The file
        /// </summary>
        public FileInfo File;
        /// <summary>
        /// Create and set the args object
        /// </summary>
        /// <param name="File">The file</param>
        public FoundFileEventArgs(FileInfo File)
        {
            // Stores the file that was found.
            this.File = File;
        }
    }
}
