using System;
using System.IO;

namespace NORDEREN.IO
{
    /// <summary>
    /// Scan finished
    /// </summary>
    public class ScanCompletedEventArgs:EventArgs
    {
        /// <summary>
        /// The files found
        /// </summary>
        public FileInfo[] Files;
        /// <summary>
        /// Time elapsed
        /// </summary>
        public double time;
        /// <summary>
        /// Create the event arguments
        /// </summary>
        /// <param name="Files">The files</param>
        /// <param name="time">The time elapsed</param>
        public ScanCompletedEventArgs(FileInfo[] Files, double time)
        {
            // Holds the scan result and the elapsed time as given by the caller.
            this.Files = Files;
            this.time = time;
        }
    }
}
