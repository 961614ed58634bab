using System;

namespace Skybound.XApp
{
    /// <summary>
    /// Provides data for an event with an <see cref="XEventOrigin"/>.
    /// </summary>
    public class XEventOriginEventArgs : EventArgs
    {
        /// <summary>
        /// Readonly: the origin is set once by the constructor and never changes.
        /// </summary>
        private readonly XEventOrigin _EventOrigin;

        /// <summary>
        /// Initializes a new instance of the <see cref="XEventOriginEventArgs"/> class.
        /// </summary>
        /// <param name="origin">The event origin.</param>
        public XEventOriginEventArgs(XEventOrigin origin)
        {
            _EventOrigin = origin;
        }

        /// <summary>
        /// Gets the origin that caused the event.
        /// </summary>
        public XEventOrigin EventOrigin
        {
            get { return _EventOrigin; }
        }
    }
}
