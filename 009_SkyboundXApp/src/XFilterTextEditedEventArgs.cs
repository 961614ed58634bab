/*
 * Carries one filter-text edit (position, removed text and inserted text) through a cancellable
 * event, so a handler can cancel it or replace the inserted text.
 */
using System;
using System.ComponentModel;

namespace Skybound.XApp
{
    public class XFilterTextEditedEventArgs : CancelEventArgs
    {
        private readonly int _Index;
        private readonly string _Removed;
        private String _Inserted;

        public XFilterTextEditedEventArgs(int index, string removed, string inserted)
        {
            _Index = index;
            _Removed = removed ?? "";
            _Inserted = inserted;
        }

        public int Index { get { return _Index; } }
        public string Removed { get { return _Removed; } }
        public string Inserted
        {
            // Null inserted text, whether from the constructor or the setter, reads as empty, just
            // as Removed does.
            get { return _Inserted ?? ""; }
            set { _Inserted = value; }
        }
    }
}
