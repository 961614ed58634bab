/*
 * Hands each item a selector reports to a newly created extender and clears the extender's Source
 * when the patch for that item is undone. The public overload passes the selector's ApplyPatch as
 * a delegate to the private overload, which does the work and returns whatever Action ApplyPatch
 * returns.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp
{
    public static class XAppSelectiveExtensions
    {
        /// <summary>
        /// Attaches a new extender to each item of the selector while it is there.
        /// </summary>
        public static Action ApplyExtender<T>(ISelector<T> source, Func<T, IExtender> createExtender) where T : class
        {
            return ApplyExtender<T>(source.ApplyPatch, createExtender);
        }

        /// <summary>
        /// For each item, the extender is created, its Source is set to the item, and a delegate
        /// that sets Source back to null is returned as the undo step. If the factory returns null,
        /// null is returned, so nothing is attached and there is nothing to undo for that item.
        /// </summary>
        private static Action ApplyExtender<T>(Func<Func<T, Action>, Action> applyPatch, Func<T, IExtender> createExtender) where T : class
        {
            return applyPatch(
                t =>
                {
                    var x = createExtender(t);

                    if (x == null)
                    {
                        return null;
                    }

                    x.Source = t;
                    return delegate
                    {
                        x.Source = null;
                    };
                });
        }
    }
}
