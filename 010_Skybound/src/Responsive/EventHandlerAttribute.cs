/*
 * Marks a method for Subscriber to attach to a public event. It can name the event; with no name,
 * Subscriber uses the method's own name. It also sets which lookup or signature failures are
 * tolerated.
 */
namespace Skybound.Responsive
{
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EventHandlerAttribute : Attribute
    {
        private readonly string                _EventName;
        private readonly EventHandlerRelaxation _Relaxation;

        public EventHandlerAttribute()
        {
        }

        public EventHandlerAttribute(string eventName)
        {
            _EventName = eventName;
        }

        public EventHandlerAttribute(string eventName, EventHandlerRelaxation relaxation)
        {
            _EventName  = eventName;
            _Relaxation = relaxation;
        }

        public string EventName
        {
            get { return _EventName; }
        }

        public EventHandlerRelaxation Relaxation
        {
            get { return _Relaxation; }
        }
    }
}
