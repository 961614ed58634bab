/*
 * Exception thrown by Subscriber when an extender field or event handler fails validation; it
 * offers only the standard constructors, including the serialization one.
 */
namespace Skybound.Responsive
{
    using System;
    using System.Runtime.Serialization;

    public class SubscriberException : Exception
    {
        public SubscriberException()
        {
        }

        public SubscriberException(string message) : base(message)
        {
        }

        public SubscriberException(string message, Exception inner) : base(message, inner)
        {
        }

        protected SubscriberException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
