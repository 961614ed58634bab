/*
 * Attaches methods marked with EventHandlerAttribute to public events of the same name, found on a
 * source object or on extenders held in the subscriber's ExtenderFieldAttribute fields.
 * AttachHandlers reads the extenders through compiled field getters, finds the marked methods and
 * resolves and validates each event. Only after every check passes does it set each extender's
 * Source and add the handlers. Subscribe wraps this in a DisposableSubscription whose disposal
 * removes the handlers and clears extender sources on the SynchronizationContext captured at
 * subscription. Reflection results are cached per type in static dictionaries, each read and
 * filled under a lock on itself.
 */
namespace Skybound.Responsive
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    public static class Subscriber
    {
        /// <summary>
        /// Handlers are attached before this returns. A SubscriberException from validation
        /// propagates before any extender source is set or any handler is added.
        /// </summary>
        public static IDisposable Subscribe(object subscriber, object source)
        {
            return new DisposableSubscription(subscriber, source);
        }

        /// <summary>
        /// Returns no subscription, so nothing here detaches the handlers later; the extender
        /// sources are set to the object itself.
        /// </summary>
        public static void SubscribeToSelf(object subscriberAndSource)
        {
            if (subscriberAndSource == null)
                return;

            // Enumerating the handlers attaches them.

            foreach (var attachedHandler in AttachHandlers(subscriberAndSource, subscriberAndSource))
            {
            }
        }

        /// <summary>
        /// Example: for C deriving from B deriving from A, the cached list is C, B, A. ToList
        /// stores a finished list, not a lazy query that would walk the chain again on every use.
        /// </summary>
        private static IEnumerable<Type> AllBaseTypes(Type type)
        {
            lock (AllBaseTypesCache)
            {
                if (!AllBaseTypesCache.TryGetValue(type, out var value))
                    value = AllBaseTypesCache[type] = EnumerateBaseTypes(type).ToList();

                return value;
            }
        }

        /// <summary>
        /// Stops before object; for an interface, whose BaseType is null, only the interface itself
        /// is produced.
        /// </summary>
        private static IEnumerable<Type> EnumerateBaseTypes(Type type)
        {
            yield return type;

            var baseType = type.BaseType;
            while (baseType != null && baseType != typeof(object))
            {
                yield return baseType;
                baseType = baseType.BaseType;
            }
        }

        private static IEnumerable<IExtender> EnumerateExtenders(object subscriber)
        {
            // A marked field that holds null yields a null extender.
            foreach (var fieldDelegate in EnumerateExtenderFieldsForType(subscriber.GetType()))
                yield return fieldDelegate(subscriber);
        }

        /// <summary>
        /// Builds one getter per marked field across the type and all its base types, most-derived
        /// first. The list is cached per concrete type, so each field is compiled once per
        /// subscriber type.
        /// </summary>
        private static IEnumerable<Func<object, IExtender>> EnumerateExtenderFieldsForType(Type subscriberType)
        {
            if (subscriberType == null)
                throw new ArgumentNullException("type");

            lock (EnumerateExtenderFieldsForTypeCache)
            {
                if (!EnumerateExtenderFieldsForTypeCache.TryGetValue(subscriberType, out var fieldDelegates))
                {
                    var list = new List<Func<object, IExtender>>();

                    foreach (var type in AllBaseTypes(subscriberType))
                    {
                        foreach (var field in GetExtenderFieldsForType(type))
                            list.Add(CreateGetValueDelegate<object, IExtender>(field));
                    }

                    var result = list;

                    EnumerateExtenderFieldsForTypeCache[subscriberType] = result;
                    fieldDelegates = result;
                }

                return fieldDelegates;
            }
        }

        private static Func<TSource, TField> CreateGetValueDelegate<TSource, TField>(FieldInfo fieldInfo)
        {
            // (TSource s) => (TField)s.FieldName
            // -or-
            // (TSource s) => s as TField
            // -or-
            // (TSource s) => (TField)(s as Nullable<TField>)

            if (fieldInfo == null)
                throw new ArgumentNullException(nameof(fieldInfo));

            // The parameter is first cast to the field's declaring type, which lets a delegate
            // typed on object read a field declared on any class in the chain.
            var parameter = Expression.Parameter(typeof(TSource), "this");
            var expression = GetCastOrConvertExpression(Expression.Field(
                GetCastOrConvertExpression(parameter, fieldInfo.DeclaringType),
                fieldInfo), typeof(TField));

            return Expression.Lambda<Func<TSource, TField>>(expression, parameter).Compile();
        }

        /// <summary>
        /// Leaves an expression that is already assignable unchanged. For a reference target,
        /// TypeAs yields null rather than throwing when the runtime type does not match.
        /// </summary>
        private static Expression GetCastOrConvertExpression(Expression expression, Type targetType)
        {
            if (targetType.IsAssignableFrom(expression.Type))
                return expression;

            if (targetType.IsValueType && targetType.GetGenericTypeDefinition() != typeof(Nullable<>))
                return Expression.Convert(expression, targetType);

            return Expression.TypeAs(expression, targetType);
        }

        private static Dictionary<Type, IEnumerable<Type>> AllBaseTypesCache = new Dictionary<Type, IEnumerable<Type>>();
        private static Dictionary<Type, IEnumerable<Func<object, IExtender>>> EnumerateExtenderFieldsForTypeCache = new Dictionary<Type, IEnumerable<Func<object, IExtender>>>();
        
        /// <summary>
        /// Validates the marked fields declared directly on this type: each must be readonly and of
        /// a type that is or derives from Extender&lt;T&gt;, with T assignable from the type's
        /// source type. Example: a field whose type derives from Extender&lt;Shape&gt; passes on a
        /// subscriber deriving from Shape and throws on any other subscriber. Only successful
        /// results are cached, so a failing type throws again on every call.
        /// </summary>
        private static FieldInfo[] GetExtenderFieldsForType(Type subscriberType)
        {
            lock (ExtenderFieldsCache)
            {
                if (ExtenderFieldsCache.TryGetValue(subscriberType, out var fieldInfos))
                    return fieldInfos;

                // Get the type arguments of the base Extender type, if any.

                var sourceType = subscriberType;

                // A subscriber that is itself an extender is checked against its own Extender<T>
                // argument, so its fields must accept the object it extends.
                if (typeof(IExtender).IsAssignableFrom(subscriberType))
                {
                    var baseExtenderType = (from b in AllBaseTypes(subscriberType)
                        where b.IsGenericType && b.GetGenericTypeDefinition() == typeof(Extender<>)
                        select b).FirstOrDefault();

                    if (baseExtenderType != null)
                        sourceType = baseExtenderType.GetGenericArguments()[0];
                }

                var fieldInfoList = new List<FieldInfo>();

                foreach (var fieldInfo in subscriberType.FindMembers(MemberTypes.Field,
                    BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                    (m, o) => Attribute.IsDefined(m, typeof(Responsive.ExtenderFieldAttribute)), null).OfType<FieldInfo>())
                {
                    // Readonly keeps the instance fixed, so disposal, which reads the fields
                    // again, clears Source on the same extenders that were bound.
                    if (!fieldInfo.IsInitOnly)
                        throw new SubscriberException(string.Format("Extender field '{0}' must be 'readonly' because it is marked with ExtenderFieldAttribute.", fieldInfo.ToString()));

                    var baseExtenderType = (from b in AllBaseTypes(fieldInfo.FieldType)
                        where b.IsGenericType && b.GetGenericTypeDefinition() == typeof(Extender<>)
                        select b).FirstOrDefault();

                    if (baseExtenderType == null)
                        throw new SubscriberException(string.Format("Extender field '{0}' must be declared as a type which derrives from " + typeof(Extender<>).FullName + " because it is marked with ExtenderFieldAttribute.", fieldInfo.ToString()));

                    var fieldSourceType = baseExtenderType.GetGenericArguments()[0];

                    if (!fieldSourceType.IsAssignableFrom(sourceType))
                        throw new SubscriberException(string.Format(
                            "Extender field '{0}' has a declared type of '{1}' which is not allowed because '{2}' is not assignable to '{3}'.",
                            fieldInfo, fieldInfo.FieldType, fieldSourceType, sourceType));

                    fieldInfoList.Add(fieldInfo);
                }

                return ExtenderFieldsCache[subscriberType] = fieldInfoList.ToArray();
            }
        }
        private static Dictionary<Type, FieldInfo[]> ExtenderFieldsCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Collects instance methods of any visibility whose own declaration carries
        /// EventHandlerAttribute, on the type and each base type, most-derived first. Value types
        /// and interfaces are rejected inside the cache miss, which is safe to rely on because a
        /// type that throws is never added to the cache.
        /// </summary>
        private static MethodInfo[] GetEventHandlersForType(Type subscriberType)
        {
            // N.B. Event handlers are cached by type because invoking FindMembers is fairly slow.

            if (subscriberType == null)
                throw new ArgumentException(nameof(subscriberType));

            lock (EventHandlersCache)
            {
                if (!EventHandlersCache.TryGetValue(subscriberType, out var eventHandlerMethods))
                {
                    if (subscriberType.IsValueType || subscriberType.IsInterface)
                        throw new ArgumentException(nameof(subscriberType));

                    EventHandlersCache.Add(subscriberType, eventHandlerMethods = AllBaseTypes(subscriberType)
                        .SelectMany(type => type.FindMembers(MemberTypes.Method,
                            BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                            (m, o) => Attribute.IsDefined(m, typeof(EventHandlerAttribute), false), null))
                        .OfType<MethodInfo>().ToArray());
                }

                return eventHandlerMethods;
            }
        }
        private static Dictionary<Type, MethodInfo[]> EventHandlersCache = new Dictionary<Type, MethodInfo[]>();

        /// <summary>
        /// Lazy iterator: nothing runs until the first MoveNext. That call performs every lookup
        /// and check, sets the extender sources and adds the first handler; each later MoveNext
        /// adds one more. A caller that stops enumerating early leaves the remaining handlers
        /// unattached.
        /// </summary>
        private static IEnumerable<AttachedHandler> AttachHandlers(object subscriber, object source)
        {
            var attachedHandlers = new List<AttachedHandler>();
            // Events are looked up on the source first, then on each non-null extender
            // (OfType<object> drops nulls). The first object exposing a public instance event of
            // that name wins, so a source event shadows an extender event with the same name.
            var eventSources     = new List<object>{ source };
            var extenders        = EnumerateExtenders(subscriber).ToList();

            eventSources.AddRange(extenders.OfType<object>());

            // Scan potential subscribers for event handlers: members decorated with EventHandlerAttribute

            foreach (var memberInfo in GetEventHandlersForType(subscriber.GetType()))
            {
                var attribute = Attribute.GetCustomAttribute(memberInfo, typeof(EventHandlerAttribute)) as EventHandlerAttribute;

                if (attribute == null)
                    continue;

                var memberName      = attribute.EventName ?? memberInfo.Name;
                var eventSourceInfo = (from eventSource in eventSources
                                       select new
                                       {
                                           Target    = eventSource,
                                           EventInfo = eventSource.GetType().GetEvent(memberName,
                                               BindingFlags.Public | BindingFlags.Instance),
                                       })
                                      .Where(e => e.EventInfo != null)
                                      .FirstOrDefault();
                var eventInfo = (eventSourceInfo == null) ? null : eventSourceInfo.EventInfo;

                if (eventInfo == null)
                {
                    // AllowMissing and AllowMissingOrWrongSignature both tolerate an event found
                    // nowhere. The accessor and signature problems checked below are tolerated
                    // only by AllowMissingOrWrongSignature.
                    if (attribute.Relaxation != EventHandlerRelaxation.AllowMissing &&
                        attribute.Relaxation != EventHandlerRelaxation.AllowMissingOrWrongSignature)
                        throw new SubscriberException(string.Format("{0}: No public event member named '{1}' was found on '{2}'",
                            subscriber.GetType(), memberName, source.GetType()));

                    continue;
                }

                if (eventInfo.GetAddMethod() == null)
                {
                    if (attribute.Relaxation != EventHandlerRelaxation.AllowMissingOrWrongSignature)
                        throw new SubscriberException(string.Format("Event member '{0}' has no 'add' accessor.", eventInfo.Name));

                    continue;
                }

                if (eventInfo.GetRemoveMethod() == null)
                {
                    if (attribute.Relaxation != EventHandlerRelaxation.AllowMissingOrWrongSignature)
                        throw new SubscriberException(string.Format("Event member '{0}' has no 'remove' accessor.", eventInfo.Name));

                    continue;
                }

                // These are the parameter types of the event delegate's Invoke method; an exact
                // match binds the method directly.
                var eventArgumentTypes  = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToList();
                var memberArgumentTypes = memberInfo.GetParameters().Select(p => p.ParameterType).ToList();

                if (eventArgumentTypes.SequenceEqual(memberArgumentTypes))

                    attachedHandlers.Add(new AttachedHandler(eventSourceInfo.Target, eventInfo, Delegate.CreateDelegate(eventInfo.EventHandlerType, subscriber, memberInfo)));

                else
                {
                    // A method with a different parameter count can never bind, so it is skipped
                    // or reported.
                    if (eventArgumentTypes.Count != memberArgumentTypes.Count)
                    {
                        if (attribute.Relaxation == EventHandlerRelaxation.AllowMissingOrWrongSignature)
                            continue;

                        throw new SubscriberException(string.Format(
                            "Handlers for the '{0}' event must have {1} parameters; the declared handler has {2}.",
                            eventInfo.Name, eventArgumentTypes.Count, memberArgumentTypes.Count));
                    }

                    // Each handler parameter must accept the event's argument type at the same
                    // position. For example, a parameter typed EventArgs accepts an event argument
                    // of a type derived from EventArgs.
                    var mismatchedTypes = eventArgumentTypes
                        .Select((ep, index) => new { EventParameterType = ep, MemberParameterType = memberArgumentTypes[index] })
                        .Where(pair => !pair.MemberParameterType.IsAssignableFrom(pair.EventParameterType));

                    if (mismatchedTypes.Any())
                    {
                        if (attribute.Relaxation == EventHandlerRelaxation.AllowMissingOrWrongSignature)
                            continue;

                        throw new SubscriberException(System.String.Concat("The event handler has incompatible parameter list. ", System.String.Join("; ", mismatchedTypes.Select(
                            (s, i) => System.String.Format("Argument {0}: Cannot convert type '{1}' to '{2}'", i, s.EventParameterType, s.MemberParameterType)).ToArray())));
                    }

                    attachedHandlers.Add(new AttachedHandler(eventSourceInfo.Target, eventInfo,
                        Delegate.CreateDelegate(eventInfo.EventHandlerType, subscriber, memberInfo)));
                }
            }

            // If there are no problems, set the extender sources and attach the event handlers.

            foreach (var extender in extenders)
                extender.Source = source;

            // Handlers are added only after all validation, in the order they were found.
            foreach (var attachedHandler in attachedHandlers)
            {
                attachedHandler.EventInfo.AddEventHandler(attachedHandler.Target, attachedHandler.Delegate);
                yield return attachedHandler;
            }
        }

        /// <summary>
        /// Captures the current SynchronizationContext at creation, so that when one was captured,
        /// detaching is routed to it whether the subscription is disposed explicitly or finalized.
        /// </summary>
        private sealed class DisposableSubscription : IDisposable
        {
            private readonly object Source;
            private readonly object SubscriberObject;
            private readonly SynchronizationContext SyncContext;
            private readonly List<AttachedHandler> AttachedHandlers = new List<AttachedHandler>();

            public DisposableSubscription(object subscriber, object source)
            {
                SyncContext = SynchronizationContext.Current;
                Source = source;
                SubscriberObject = subscriber;
                AttachedHandlers.AddRange(AttachHandlers(subscriber, source));
            }

            ~DisposableSubscription()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
            }

            /// <summary>
            /// When called from a different context, the same call with the same flag is posted to
            /// the captured context and this call returns at once. During shutdown nothing is
            /// posted and nothing is detached. With no captured context, detaching runs inline, on
            /// the finalizer thread if reached from the finalizer.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposing)
                    GC.SuppressFinalize(this);

                if (SyncContext != null && SyncContext != SynchronizationContext.Current)
                {
                    if (!Environment.HasShutdownStarted)
                    {
                        SyncContext.Post(d => Dispose((bool)d), disposing);
                    }
                }
                else
                {
                    foreach (var attachedHandler in AttachedHandlers)
                        attachedHandler.EventInfo.RemoveEventHandler(attachedHandler.Target, attachedHandler.Delegate);

                    foreach (var extender in EnumerateExtenders(SubscriberObject))
                        extender.Source = null;
                }
            }
        }

        /// <summary>
        /// Keeps the exact delegate that was added, since RemoveEventHandler detaches only a
        /// delegate equal to the one attached.
        /// </summary>
        private struct AttachedHandler
        {
            public readonly object Target;
            public readonly EventInfo EventInfo;
            public readonly Delegate Delegate;

            public AttachedHandler(object target, EventInfo eventInfo, Delegate @delegate)
            {
                Target    = target;
                EventInfo = eventInfo;
                Delegate  = @delegate;
            }
        }
    }
}
