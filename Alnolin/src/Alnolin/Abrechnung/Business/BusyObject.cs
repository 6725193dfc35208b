/*
 * Lets a derived class report progress as Count, Current and VID through the Progress event;
 * OnProgress raises it only when a handler is attached.
 */
using System;

namespace Alnolin.Abrechnung.Business
{
    public class ProgressEventArgs : EventArgs
    {
        public int Count { get; set; }
        public int Current { get; set; }
        public decimal VID { get; set; }
    }

    public class BusyObject
    {
        public event EventHandler<ProgressEventArgs> Progress;

        protected virtual void OnProgress(ProgressEventArgs e) => Progress?.Invoke(this, e);
    }
}
