/*
 * Holds PdfObjekt values in a typed list built on CollectionBase. The typed indexer, Add, IndexOf,
 * Insert, Remove and Contains pass straight through to the inner List. The validation hooks throw
 * ArgumentException for any other value, so access through the untyped IList members is checked as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NORDEREN.Text.pdf
{
    [System.Diagnostics.DebuggerNonUserCode]
    public class PdfObjektCollection : System.Collections.CollectionBase
    {
        public PdfObjekt this[int index]
        {
            get { return (PdfObjekt)(this.List[index]); }
            set { this.List[index] = value; }
        }
        public int Add(PdfObjekt value)
        {
            return this.List.Add(value);
        }
        public int IndexOf(PdfObjekt value)
        {
            return this.List.IndexOf(value);
        }
        public void Insert(int index, PdfObjekt value)
        {
            this.List.Insert(index, value);
        }
        public void Remove(PdfObjekt value)
        {
            this.List.Remove(value);
        }

        public bool Contains(PdfObjekt value)
        {
            return this.List.Contains(value);
        }

        /// <summary>
        /// CollectionBase calls this before inserting, so a value of another type never reaches the
        /// list.
        /// </summary>
        protected override void OnInsert(int index, Object value)
        {
            if (!(value is PdfObjekt))
                throw new ArgumentException("value must be of type PdfObjekt.",
                                        "value");
        }
        /// <summary>
        /// Removing a value of another type throws as well.
        /// </summary>
        protected override void OnRemove(int index, Object value)
        {
            if (!(value is PdfObjekt))
                throw new ArgumentException("value must be of type PdfObjekt.",
                                        "value");
        }
        /// <summary>
        /// Only the new value is checked; the value it replaces is not.
        /// </summary>
        protected override void OnSet(int index, Object oldValue,
                                          Object newValue)
        {
            if (!(newValue is PdfObjekt))
                throw new ArgumentException("newValue must be of type PdfObjekt.",
                                        "newValue");
        }
        /// <summary>
        /// Called for inserts, removals and sets alike, so it covers each of them even when another
        /// hook does not.
        /// </summary>
        protected override void OnValidate(Object value)
        {
            if (!(value is PdfObjekt))
                throw new ArgumentException("value must be of type PdfObjekt.");
        }
    }
}
