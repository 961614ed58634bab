using System;

namespace Skybound.Responsive
{
	/// <summary>
	/// Represents advice that would like to inject itself into an execution context without having direct
	/// control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <param name="defaultResult">The delegate which would have been invoked had no given delegate subscribed to this multicast
	/// delegate.</param>
	/// <returns>A result based or derived from the default.</returns>
	/// <remarks>
	/// <para>This delegate type provides an alternative to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its argument a <see cref="Func{TResult}"/> that acts as a default
	/// action.  The advice receiver is expected to invoke this action at the appropriate time before or after it attempts to
	/// handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate TResult Advice<TResult>(Func<TResult> defaultResult);

	/// <summary>
	/// Represents advice that would like to inject itself into a void execution context without having direct control over its
	/// initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <param name="defaultAction">The delegate which would have been invoked had no given delegate subscribed as an invocation
	/// of this multicast delegate.</param>
	/// <remarks>
	/// <para>This delegate type provides an alterntive to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its argument an <see cref="Action"/> that acts as a default action.
	/// The advice receiver is expected to invoke this action at the appropriate time before or after it attempts to handle the
	/// part of whatever response was requested.</para>
	/// </remarks>
	public delegate void AdviceUnit(Action defaultAction);

	/// <summary>
	/// Represents advice that would like to inject itself into an execution context with a single parameter without having
	/// direct control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <typeparam name="T1">The type of the first parameter.</typeparam>
	/// <param name="arg1">The first parameter value.</param>
	/// <param name="defaultResult">The delegate which would have been invoked had no given delegate subscribed to this multicast
	/// delegate.</param>
	/// <returns>A result based or derived from the default.</returns>
	/// <remarks>
	/// <para>This delegate type provides an alternative to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its last argument a <see cref="Func{T,TResult}"/> that acts as a
	/// default action.  The advice receiver is expected to invoke this action at the appropriate time before or after it
	/// attempts to handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate TResult Advice<T1, TResult>(T1 arg1, Func<T1, TResult> defaultResult);

	/// <summary>
	/// Represents advice that would like to inject itself into a void execution context with a single parameter without having
	/// direct control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <typeparam name="T1">The type of the first parameter.</typeparam>
	/// <param name="arg1">The first parameter value.</param>
	/// <param name="defaultAction">The delegate which would have been invoked had no given delegate subscribed as an
	/// invocation of this multicast delegate.</param>
	/// <remarks>
	/// <para>This delegate type provides an alterntive to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its last argument an <see cref="Action{T}"/> that acts as a default
	/// action.  The advice receiver is expected to invoke this action at the appropriate time before or after it attempts to
	/// handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate void AdviceUnit<T1>(T1 arg1, Action<T1> defaultAction);

	/// <summary>
	/// Represents advice that would like to inject itself into an execution context with two parameters without having direct
	/// control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <typeparam name="T1">The type of the first parameter.</typeparam>
	/// <typeparam name="T2">The type of the second parameter.</typeparam>
	/// <param name="arg1">The first parameter value.</param>
	/// <param name="arg2">The second parameter value.</param>
	/// <param name="defaultResult">The delegate which would have been invoked had no given delegate subscribed to this multicast
	/// delegate.</param>
	/// <returns>A result based or derived from the default.</returns>
	/// <remarks>
	/// <para>This delegate type provides an alternative to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its last argument a <see cref="Func{T1,T2,TResult}"/> that acts as a
	/// default action.  The advice receiver is expected to invoke this action at the appropriate time before or after it
	/// attempts to handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate TResult Advice<T1, T2, TResult>(T1 arg1, T2 arg2, Func<T1, T2, TResult> defaultResult);

	/// <summary>
	/// Represents advice that would like to inject itself into a void execution context with two parameters without having
	/// direct control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <typeparam name="T1">The type of the first parameter.</typeparam>
	/// <typeparam name="T2">The type of the second parameter.</typeparam>
	/// <param name="arg1">The first parameter value.</param>
	/// <param name="arg2">The second parameter value.</param>
	/// <param name="defaultAction">The delegate which would have been invoked had no given delegate subscribed as an
	/// invocation of this multicast delegate.</param>
	/// <remarks>
	/// <para>This delegate type provides an alterntive to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its last argument an <see cref="Action{T1,T2}"/> that acts as a
	/// default action.  The advice receiver is expected to invoke this action at the appropriate time before or after it
	/// attempts to handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate void AdviceUnit<T1, T2>(T1 arg1, T2 arg2, Action<T1, T2> defaultAction);

	/// <summary>
	/// Represents advice that would like to inject itself into an execution context with three parameters without having direct
	/// control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <typeparam name="T1">The type of the first parameter.</typeparam>
	/// <typeparam name="T2">The type of the second parameter.</typeparam>
	/// <typeparam name="T3">The type of the third parameter.</typeparam>
	/// <param name="arg1">The first parameter value.</param>
	/// <param name="arg2">The second parameter value.</param>
	/// <param name="arg3">The third parameter value.</param>
	/// <param name="defaultResult">The delegate which would have been invoked had no given delegate subscribed to this multicast
	/// delegate.</param>
	/// <returns>A result based or derived from the default.</returns>
	/// <remarks>
	/// <para>This delegate type provides an alternative to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its last argument a <see cref="Func{T1,T2,T3,TResult}"/> that acts as
	/// a default action.  The advice receiver is expected to invoke this action at the appropriate time before or after it
	/// attempts to handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate TResult Advice<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3, Func<T1, T2, T3, TResult> defaultResult);

	/// <summary>
	/// Represents advice that would like to inject itself into a void execution context with three parameters without having
	/// direct control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <typeparam name="T1">The type of the first parameter.</typeparam>
	/// <typeparam name="T2">The type of the second parameter.</typeparam>
	/// <typeparam name="T3">The type of the third parameter.</typeparam>
	/// <param name="arg1">The first parameter value.</param>
	/// <param name="arg2">The second parameter value.</param>
	/// <param name="arg3">The third parameter value.</param>
	/// <param name="defaultAction">The delegate which would have been invoked had no given delegate subscribed as an
	/// invocation of this multicast delegate.</param>
	/// <remarks>
	/// <para>This delegate type provides an alterntive to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its last argument an <see cref="Action{T1,T2,T3}"/> that acts as a
	/// default action.  The advice receiver is expected to invoke this action at the appropriate time before or after it
	/// attempts to handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate void AdviceUnit<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3, Action<T1, T2, T3> defaultAction);

	/// <summary>
	/// Represents advice that would like to inject itself into an execution context with four parameters without having direct
	/// control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <typeparam name="T1">The type of the first parameter.</typeparam>
	/// <typeparam name="T2">The type of the second parameter.</typeparam>
	/// <typeparam name="T3">The type of the third parameter.</typeparam>
	/// <typeparam name="T4">The type of the fourth parameter.</typeparam>
	/// <param name="arg1">The first parameter value.</param>
	/// <param name="arg2">The second parameter value.</param>
	/// <param name="arg3">The third parameter value.</param>
	/// <param name="arg4">The fourth parameter value.</param>
	/// <param name="defaultResult">The delegate which would have been invoked had no given delegate subscribed to this multicast
	/// delegate.</param>
	/// <returns>A result based or derived from the default.</returns>
	/// <remarks>
	/// <para>This delegate type provides an alternative to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its last argument a <see cref="Func{T1,T2,T3,T4,TResult}"/> that acts
	/// as a default action.  The advice receiver is expected to invoke this action at the appropriate time before or after it
	/// attempts to handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate TResult Advice<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, Func<T1, T2, T3, T4, TResult> defaultResult);

	/// <summary>
	/// Represents advice that would like to inject itself into a void execution context with four parameters without having
	/// direct control over its initiation by subscribing as an invocation of an advice field or property.
	/// </summary>
	/// <typeparam name="T1">The type of the first parameter.</typeparam>
	/// <typeparam name="T2">The type of the second parameter.</typeparam>
	/// <typeparam name="T3">The type of the third parameter.</typeparam>
	/// <typeparam name="T4">The type of the fourth parameter.</typeparam>
	/// <param name="arg1">The first parameter value.</param>
	/// <param name="arg2">The second parameter value.</param>
	/// <param name="arg3">The third parameter value.</param>
	/// <param name="arg4">The fourth parameter value.</param>
	/// <param name="defaultAction">The delegate which would have been invoked had no given delegate subscribed as an
	/// invocation of this multicast delegate.</param>
	/// <remarks>
	/// <para>This delegate type provides an alterntive to virtual method overriding for cases in which you might not want to
	/// create a special type that implements an entire interface or derives from a class only to change the behavior of a
	/// single member.  Since this delegate is an invocation list (<see cref="MulticastDelegate"/>), multiple invocation
	/// targets can advise simultaneously.</para>
	/// <para>Like an interceptor, the delegate receives as its last argument an <see cref="Action{T1,T2,T3,T4}"/> that acts as a
	/// default action.  The advice receiver is expected to invoke this action at the appropriate time before or after it
	/// attempts to handle the part of whatever response was requested.</para>
	/// </remarks>
	public delegate void AdviceUnit<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, Action<T1, T2, T3, T4> defaultAction);

	/// <summary>
	/// Provides extensions for various advice delegates to make them more friendly to use.
	/// </summary>
	public static class Advice
	{
		/// <summary>
		/// Invokes a multicast delegate of <see cref="Advice{TResult}"/> type.
		/// </summary>
		/// <typeparam name="TResult">The type of the resulting value.</typeparam>
		/// <param name="advice">The <see cref="Advice{TResult}"/> delegate to invoke.</param>
		/// <param name="defaultResult">The delegate representing the advised execution context.</param>
		/// <returns>A result based or derived from the default.</returns>
		public static TResult Run<TResult>(this Advice<TResult> advice, Func<TResult> defaultResult)
		{
			// A null default is rejected even when subscribers exist, because the innermost advice
			// must always have something to continue to.
			if (defaultResult == null)
			{
				throw new ArgumentNullException("defaultResult");
			}
			if (advice == null)
			{
				// A null advice field means no subscribers, so the default runs directly.
				return defaultResult();
			}
			var advices = advice.GetInvocationList();
			// The chain starts at the last delegate in the invocation list, so the most recently
			// added advice runs outermost. For example, after a += A; a += B; B runs first and
			// gets a continuation that runs A, and A receives the real default. An advice that
			// never calls its continuation skips all earlier advice and the default.
			return Run(advices, advices.Length - 1, defaultResult);
		}

		private static TResult Run<TResult>(Delegate[] advices, int index, Func<TResult> defaultResult)
		{
			// At index 0 the original default is passed as is. Every other level gets a closure
			// that descends one step, so recursion depth equals the number of subscribers.
			return ((Advice<TResult>)advices[index])(index == 0 ? defaultResult : (() => Run(advices, index - 1, defaultResult)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="AdviceUnit"/> type.
		/// </summary>
		/// <param name="advice">The <see cref="AdviceUnit"/> delegate to invoke.</param>
		/// <param name="defaultAction">The delegate representing the advised execution context.</param>
		public static void Run(this AdviceUnit advice, Action defaultAction)
		{
			// The void form follows the same rules. A null default throws whatever the subscribers
			// are.
			if (defaultAction == null)
			{
				throw new ArgumentNullException("defaultAction");
			}
			if (advice == null)
			{
				// With no subscribers only the default action runs.
				defaultAction();
				return;
			}
			var advices = advice.GetInvocationList();
			// The chain starts from the last-added advice, and the first-added advice receives the
			// default action itself.
			Run(advices, advices.Length - 1, defaultAction);
		}

		/// <summary>
		/// Each level calls one advice and hands it either the default or a closure for the
		/// next-earlier advice.
		/// </summary>
		private static void Run(Delegate[] advices, int index, Action defaultAction)
		{
			((AdviceUnit)advices[index])(index == 0 ? defaultAction : (() => Run(advices, index - 1, defaultAction)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="Advice{T1,TResult}"/> type.
		/// </summary>
		/// <typeparam name="T1">The type of the first parameter.</typeparam>
		/// <typeparam name="TResult">The type of the resulting value.</typeparam>
		/// <param name="advice">The <see cref="Advice{T1,TResult}"/> delegate to invoke</param>
		/// <param name="arg1">The first argument to be passed through to the advice context.</param>
		/// <param name="defaultResult">The delegate representing the advised execution context.</param>
		/// <returns>A result based or derived from the default.</returns>
		public static TResult Run<T1, TResult>(this Advice<T1, TResult> advice, T1 arg1, Func<T1, TResult> defaultResult)
		{
			// A null default is rejected up front, so a missing default cannot surface later
			// inside the chain.
			if (defaultResult == null)
			{
				throw new ArgumentNullException("defaultResult");
			}
			if (advice == null)
			{
				// With no subscribers the argument goes straight to the default.
				return defaultResult(arg1);
			}
			var advices = advice.GetInvocationList();
			// Nesting starts from the last subscriber, just like the parameterless form.
			return Run<T1, TResult>(advices, advices.Length - 1, arg1, defaultResult);
		}

		private static TResult Run<T1, TResult>(Delegate[] advices, int index, T1 arg1, Func<T1, TResult> defaultResult)
		{
			// The continuation takes its own argument instead of reusing arg1, so an advice may
			// pass a changed value inward. Earlier advice and the default then see that value, not
			// the caller's.
			return ((Advice<T1, TResult>)advices[index])(arg1, index == 0 ? defaultResult : (a1 => Run<T1, TResult>(advices, index - 1, a1, defaultResult)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="AdviceUnit{T1}"/> type.
		/// </summary>
		/// <typeparam name="T1">The type of the first parameter.</typeparam>
		/// <param name="advice">The <see cref="AdviceUnit{T1}"/> delegate to invoke.</param>
		/// <param name="arg1">The first argument to be passed through to the advice context.</param>
		/// <param name="defaultAction">The delegate representing the advised execution context.</param>
		public static void Run<T1>(this AdviceUnit<T1> advice, T1 arg1, Action<T1> defaultAction)
		{
			// A null default action throws before any advice is consulted.
			if (defaultAction == null)
			{
				throw new ArgumentNullException("defaultAction");
			}
			if (advice == null)
			{
				// With no subscribers the default action gets the argument directly.
				defaultAction(arg1);
				return;
			}
			var advices = advice.GetInvocationList();
			// The last-added advice is outermost, and each one forwards inward by calling its
			// continuation.
			Run<T1>(advices, advices.Length - 1, arg1, defaultAction);
		}

		/// <summary>
		/// The continuation forwards whatever argument the advice passes, which may differ from the
		/// original.
		/// </summary>
		private static void Run<T1>(Delegate[] advices, int index, T1 arg1, Action<T1> defaultAction)
		{
			((AdviceUnit<T1>)advices[index])(arg1, index == 0 ? defaultAction : (a1 => Run<T1>(advices, index - 1, a1, defaultAction)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="Advice{T1,T2,TResult}"/> type.
		/// </summary>
		/// <typeparam name="T1">The type of the first parameter.</typeparam>
		/// <typeparam name="T2">The type of the second parameter.</typeparam>
		/// <typeparam name="TResult">The type of the resulting value.</typeparam>
		/// <param name="advice">The <see cref="Advice{T1,T2,TResult}"/> delegate to invoke.</param>
		/// <param name="arg1">The first argument to be passed through to the advice context.</param>
		/// <param name="arg2">The second argument to be passed through to the advice context.</param>
		/// <param name="defaultResult">The delegate representing the advised execution context.</param>
		/// <returns>A result based or derived from the default.</returns>
		public static TResult Run<T1, T2, TResult>(this Advice<T1, T2, TResult> advice, T1 arg1, T2 arg2, Func<T1, T2, TResult> defaultResult)
		{
			// The two-argument form rejects a null default the same way.
			if (defaultResult == null)
			{
				throw new ArgumentNullException("defaultResult");
			}
			if (advice == null)
			{
				// With no subscribers both arguments go straight to the default.
				return defaultResult(arg1, arg2);
			}
			var advices = advice.GetInvocationList();
			// Evaluation starts at the last invocation-list entry and works toward index 0.
			return Run<T1, T2, TResult>(advices, advices.Length - 1, arg1, arg2, defaultResult);
		}

		private static TResult Run<T1, T2, TResult>(Delegate[] advices, int index, T1 arg1, T2 arg2, Func<T1, T2, TResult> defaultResult)
		{
			// Both arguments are supplied by the calling advice, so either one can be replaced for
			// inner advice and the default.
			return ((Advice<T1, T2, TResult>)advices[index])(arg1, arg2, index == 0 ? defaultResult : ((a1, a2) => Run<T1, T2, TResult>(advices, index - 1, a1, a2, defaultResult)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="AdviceUnit{T1,T2}"/> type.
		/// </summary>
		/// <typeparam name="T1">The type of the first parameter.</typeparam>
		/// <typeparam name="T2">The type of the second parameter.</typeparam>
		/// <param name="advice">The <see cref="AdviceUnit{T1,T2}"/> delegate to invoke.</param>
		/// <param name="arg1">The first argument to be passed through to the advice context.</param>
		/// <param name="arg2">The second argument to be passed through to the advice context.</param>
		/// <param name="defaultAction">The delegate representing the advised execution context.</param>
		public static void Run<T1, T2>(this AdviceUnit<T1, T2> advice, T1 arg1, T2 arg2, Action<T1, T2> defaultAction)
		{
			// A null default action throws before anything runs.
			if (defaultAction == null)
			{
				throw new ArgumentNullException("defaultAction");
			}
			if (advice == null)
			{
				// With no subscribers only the default action runs.
				defaultAction(arg1, arg2);
				return;
			}
			var advices = advice.GetInvocationList();
			// The last-added advice runs first.
			Run<T1, T2>(advices, advices.Length - 1, arg1, arg2, defaultAction);
		}

		/// <summary>
		/// Inner advice receives the arguments the outer advice passed to its continuation.
		/// </summary>
		private static void Run<T1, T2>(Delegate[] advices, int index, T1 arg1, T2 arg2, Action<T1, T2> defaultAction)
		{
			((AdviceUnit<T1, T2>)advices[index])(arg1, arg2, index == 0 ? defaultAction : ((a1, a2) => Run<T1, T2>(advices, index - 1, a1, a2, defaultAction)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="Advice{T1,T2,T3,TResult}"/> type.
		/// </summary>
		/// <typeparam name="T1">The type of the first parameter.</typeparam>
		/// <typeparam name="T2">The type of the second parameter.</typeparam>
		/// <typeparam name="T3">The type of the third parameter.</typeparam>
		/// <typeparam name="TResult">The type of the resulting value.</typeparam>
		/// <param name="advice">The <see cref="Advice{T1,T2,T3,TResult}"/> delegate to invoke.</param>
		/// <param name="arg1">The first argument to be passed through to the advice context.</param>
		/// <param name="arg2">The second argument to be passed through to the advice context.</param>
		/// <param name="arg3">The third argument to be passed through to the advice context.</param>
		/// <param name="defaultResult">The delegate representing the advised execution context.</param>
		/// <returns>A result based or derived from the default.</returns>
		public static TResult Run<T1, T2, T3, TResult>(this Advice<T1, T2, T3, TResult> advice, T1 arg1, T2 arg2, T3 arg3, Func<T1, T2, T3, TResult> defaultResult)
		{
			// The three-argument form rejects a null default up front.
			if (defaultResult == null)
			{
				throw new ArgumentNullException("defaultResult");
			}
			if (advice == null)
			{
				// With no subscribers the default is called with the original arguments.
				return defaultResult(arg1, arg2, arg3);
			}
			var advices = advice.GetInvocationList();
			// Nesting begins at the last invocation-list entry.
			return Run<T1, T2, T3, TResult>(advices, advices.Length - 1, arg1, arg2, arg3, defaultResult);
		}

		/// <summary>
		/// Each continuation takes fresh arguments, so outer advice can rewrite any of the three.
		/// </summary>
		private static TResult Run<T1, T2, T3, TResult>(Delegate[] advices, int index, T1 arg1, T2 arg2, T3 arg3, Func<T1, T2, T3, TResult> defaultResult)
		{
			return ((Advice<T1, T2, T3, TResult>)advices[index])(arg1, arg2, arg3, index == 0 ? defaultResult : ((a1, a2, a3) => Run<T1, T2, T3, TResult>(advices, index - 1, a1, a2, a3, defaultResult)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="AdviceUnit{T1,T2,T3}"/> type.
		/// </summary>
		/// <typeparam name="T1">The type of the first parameter.</typeparam>
		/// <typeparam name="T2">The type of the second parameter.</typeparam>
		/// <typeparam name="T3">The type of the third parameter.</typeparam>
		/// <param name="advice">The <see cref="AdviceUnit{T1,T2,T3}"/> delegate to invoke.</param>
		/// <param name="arg1">The first argument to be passed through to the advice context.</param>
		/// <param name="arg2">The second argument to be passed through to the advice context.</param>
		/// <param name="arg3">The third argument to be passed through to the advice context.</param>
		/// <param name="defaultAction">The delegate representing the advised execution context.</param>
		public static void Run<T1, T2, T3>(this AdviceUnit<T1, T2, T3> advice, T1 arg1, T2 arg2, T3 arg3, Action<T1, T2, T3> defaultAction)
		{
			// A null default action throws even if advice exists.
			if (defaultAction == null)
			{
				throw new ArgumentNullException("defaultAction");
			}
			if (advice == null)
			{
				// With no subscribers the default runs directly.
				defaultAction(arg1, arg2, arg3);
				return;
			}
			var advices = advice.GetInvocationList();
			// The last-added advice is outermost.
			Run<T1, T2, T3>(advices, advices.Length - 1, arg1, arg2, arg3, defaultAction);
		}

		/// <summary>
		/// Index 0 gets the true default, and higher indexes get a closure into the next-earlier
		/// entry.
		/// </summary>
		private static void Run<T1, T2, T3>(Delegate[] advices, int index, T1 arg1, T2 arg2, T3 arg3, Action<T1, T2, T3> defaultAction)
		{
			((AdviceUnit<T1, T2, T3>)advices[index])(arg1, arg2, arg3, index == 0 ? defaultAction : ((a1, a2, a3) => Run<T1, T2, T3>(advices, index - 1, a1, a2, a3, defaultAction)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="Advice{T1,T2,T3,T4,TResult}"/> type.
		/// </summary>
		/// <typeparam name="T1">The type of the first parameter.</typeparam>
		/// <typeparam name="T2">The type of the second parameter.</typeparam>
		/// <typeparam name="T3">The type of the third parameter.</typeparam>
		/// <typeparam name="T4">The type of the fourth parameter.</typeparam>
		/// <typeparam name="TResult">The type of the resulting value.</typeparam>
		/// <param name="advice">The <see cref="Advice{T1,T2,T3,T4,TResult}"/> delegate to invoke.</param>
		/// <param name="arg1">The first argument to be passed through to the advice context.</param>
		/// <param name="arg2">The second argument to be passed through to the advice context.</param>
		/// <param name="arg3">The third argument to be passed through to the advice context.</param>
		/// <param name="arg4">The fourth argument to be passed through to the advice context.</param>
		/// <param name="defaultResult">The delegate representing the advised execution context.</param>
		/// <returns>A result based or derived from the default.</returns>
		public static TResult Run<T1, T2, T3, T4, TResult>(this Advice<T1, T2, T3, T4, TResult> advice, T1 arg1, T2 arg2, T3 arg3, T4 arg4, Func<T1, T2, T3, T4, TResult> defaultResult)
		{
			// The four-argument form rejects a null default before invoking anything.
			if (defaultResult == null)
			{
				throw new ArgumentNullException("defaultResult");
			}
			if (advice == null)
			{
				// With no subscribers the default receives the original four arguments.
				return defaultResult(arg1, arg2, arg3, arg4);
			}
			var advices = advice.GetInvocationList();
			// The chain starts at the highest index, so the newest advice wraps all the others.
			return Run<T1, T2, T3, T4, TResult>(advices, advices.Length - 1, arg1, arg2, arg3, arg4, defaultResult);
		}

		/// <summary>
		/// The arguments flowing inward are whatever the outer advice passes, not necessarily the
		/// caller's.
		/// </summary>
		private static TResult Run<T1, T2, T3, T4, TResult>(Delegate[] advices, int index, T1 arg1, T2 arg2, T3 arg3, T4 arg4, Func<T1, T2, T3, T4, TResult> defaultResult)
		{
			return ((Advice<T1, T2, T3, T4, TResult>)advices[index])(arg1, arg2, arg3, arg4, index == 0 ? defaultResult : ((a1, a2, a3, a4) => Run<T1, T2, T3, T4, TResult>(advices, index - 1, a1, a2, a3, a4, defaultResult)));
		}

		/// <summary>
		/// Invokes a multicast delegate of <see cref="AdviceUnit{T1,T2,T3,T4}"/> type.
		/// </summary>
		/// <typeparam name="T1">The type of the first parameter.</typeparam>
		/// <typeparam name="T2">The type of the second parameter.</typeparam>
		/// <typeparam name="T3">The type of the third parameter.</typeparam>
		/// <typeparam name="T4">The type of the fourth parameter.</typeparam>
		/// <param name="advice">The <see cref="AdviceUnit{T1,T2,T3,T4}"/> delegate to invoke.</param>
		/// <param name="arg1">The first argument to be passed through to the advice context.</param>
		/// <param name="arg2">The second argument to be passed through to the advice context.</param>
		/// <param name="arg3">The third argument to be passed through to the advice context.</param>
		/// <param name="arg4">The fourth argument to be passed through to the advice context.</param>
		/// <param name="defaultAction">The delegate representing the advised execution context.</param>
		public static void Run<T1, T2, T3, T4>(this AdviceUnit<T1, T2, T3, T4> advice, T1 arg1, T2 arg2, T3 arg3, T4 arg4, Action<T1, T2, T3, T4> defaultAction)
		{
			// A null default action throws even when subscribers exist.
			if (defaultAction == null)
			{
				throw new ArgumentNullException("defaultAction");
			}
			if (advice == null)
			{
				// With no subscribers only the default action runs.
				defaultAction(arg1, arg2, arg3, arg4);
				return;
			}
			var advices = advice.GetInvocationList();
			// The newest subscriber is called first.
			Run<T1, T2, T3, T4>(advices, advices.Length - 1, arg1, arg2, arg3, arg4, defaultAction);
		}

		/// <summary>
		/// The recursion depth equals the subscriber count, and index 0 receives the default action
		/// itself.
		/// </summary>
		private static void Run<T1, T2, T3, T4>(Delegate[] advices, int index, T1 arg1, T2 arg2, T3 arg3, T4 arg4, Action<T1, T2, T3, T4> defaultAction)
		{
			((AdviceUnit<T1, T2, T3, T4>)advices[index])(arg1, arg2, arg3, arg4, index == 0 ? defaultAction : ((a1, a2, a3, a4) => Run<T1, T2, T3, T4>(advices, index - 1, a1, a2, a3, a4, defaultAction)));
		}
	}
}
