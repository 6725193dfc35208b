using System;
using System.IO;

namespace NORDEREN.IO
{
    /// <summary>
    /// Eventargs for finding a directory
    /// </summary>
    public class FoundDirEventArgs:EventArgs
    {
        /// <summary>
        /// The directory
        /// </summary>
        public DirectoryInfo Directory;
        /// <summary>
        /// Create the object: set properties
        /// </summary>
        /// <param name="Directory">The directory found</param>
        public FoundDirEventArgs(DirectoryInfo Directory)
        {
            // Stores the directory that was found.
            this.Directory = Directory;
        }
    }
}
