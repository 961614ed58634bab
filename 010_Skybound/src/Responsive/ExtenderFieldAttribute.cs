/*
 * Marks a readonly instance field holding an Extender<T> that Subscriber binds to the event
 * source.
 */
namespace Skybound.Responsive
{
    using System;

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ExtenderFieldAttribute : Attribute
    {
    }
}
