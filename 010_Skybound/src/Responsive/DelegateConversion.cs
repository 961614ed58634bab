using System;
using System.Linq;
using System.Reflection;

namespace Skybound.Responsive
{
	/// <summary>
	/// Provides methods that simply strongly typed delegate conversions.
	/// </summary>
	public static class DelegateConversion
	{
		/// <summary>
		/// Returns a new <see cref="System.Delegate"/> instance that contains the delegate target of the given delegate object.
		/// </summary>
		/// <remarks>If the input object is a Func already, it is returned unchanged.  If it is a Action already,
		/// it is returned unchanged.  Otherwise a strongly typed invocation delegate is returned whose target is the input
		/// delegate.</remarks>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <param name="parameterTypes">An array that defines the parameter types of the dynamically created Func.</param>
		/// <param name="returnType">The return type of the dynamically created Func.</param>
		/// <returns>A strongly typed delegate of the dynamically supplied type.</returns>
		public static Delegate ToFunc(this Delegate input, Type[] parameterTypes, Type returnType)
		{
			Require.NotNull(input, "input");
			// A null parameterTypes is treated as an empty list, giving a parameterless Func.
			if (parameterTypes == null)
			{
				parameterTypes = Type.EmptyTypes;
			}
			else if (parameterTypes.Length > 4)
			{
				// Only generic overloads with up to four parameters exist, so more would find no
				// method to bind.
				throw new ArgumentException("A maximum of 4 parameters are allowed.");
			}
			if (returnType == null)
			{
				return input.ToAction(parameterTypes);
			}
			// The matching overload is found by name and generic-argument count, which is the
			// parameter count plus one for the return type. This method itself has no generic
			// arguments, so it is never selected.
			return (Delegate)typeof(DelegateConversion)
				.GetMethods(BindingFlags.Static | BindingFlags.Public)
				.Where(m => m.Name == "ToFunc" && m.GetGenericArguments().Length == parameterTypes.Length + 1)
				.FirstOrDefault().MakeGenericMethod(parameterTypes.Concat(new[] { returnType }).ToArray()).Invoke(null, new object[] { input });
		}

		/// <summary>
		/// Returns a new <see cref="System.Delegate"/> instance that contains the delegate target of the given delegate object.
		/// </summary>
		/// <remarks>If the input object is a Action already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <param name="parameterTypes">An array that defines the parameter types of the dynamically created Action.</param>
		/// <returns>A strongly typed delegate of the dynamically supplied type.</returns>
		public static Delegate ToAction(this Delegate input, Type[] parameterTypes)
		{
			Require.NotNull(input, "input");
			// A null or empty parameter list goes to the non-generic ToAction overload.
			if (parameterTypes == null || parameterTypes.Length == 0)
			{
				return input.ToAction();
			}
			if (parameterTypes.Length > 4)
			{
				// Overloads exist only for one to four parameters.
				throw new ArgumentException("A maximum of 4 parameters are allowed.");
			}
			return (Delegate)typeof(DelegateConversion)
				.GetMethods(BindingFlags.Static | BindingFlags.Public)
				.Where(m => m.Name == "ToAction" && m.GetGenericArguments().Length == parameterTypes.Length)
				.FirstOrDefault().MakeGenericMethod(parameterTypes).Invoke(null, new object[] { input });
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Func{TResult}"/> delegate that contains the delegate target of the given delegate
		/// object.
		/// </summary>
		/// <remarks>If the input object is a Func already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="TResult">The expected return type.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Func{TResult}"/> delegate.</returns>
		public static Func<TResult> ToFunc<TResult>(this Delegate input)
		{
			if (input == null)
			{
				// A null input passes through as null instead of throwing.
				return null;
			}
			// Only an exact Func<TResult> is returned unchanged. Other delegates, even with a
			// matching signature, are wrapped.
			if (input is Func<TResult>)
			{
				return (Func<TResult>)input;
			}
			// The wrapper is late-bound through DynamicInvoke, so exceptions thrown by the target
			// arrive wrapped in TargetInvocationException. A mismatched or null result fails at
			// the cast.
			return () => (TResult)input.DynamicInvoke();
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Action"/> delegate that contains the delegate target of the given delegate object.
		/// </summary>
		/// <remarks>If the input object is a Action already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Action"/> delegate.</returns>
		public static Action ToAction(this Delegate input)
		{
			if (input == null)
			{
				// A null input yields null.
				return null;
			}
			if (input is Action)
			{
				return (Action)input;
			}
			// Any return value of the wrapped delegate is discarded.
			return () => input.DynamicInvoke();
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Func{T1,TResult}"/> delegate that contains the delegate target of the given
		/// delegate object.
		/// </summary>
		/// <remarks>If the input object is a Func already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="T1">The first expected type of parameter.</typeparam>
		/// <typeparam name="TResult">The expected return type.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Func{T1,TResult}"/> delegate.</returns>
		public static Func<T1, TResult> ToFunc<T1, TResult>(this Delegate input)
		{
			if (input == null)
			{
				return null;
			}
			if (input is Func<T1, TResult>)
			{
				return (Func<T1, TResult>)input;
			}
			// Argument types are checked only at call time by DynamicInvoke, not when the wrapper
			// is built.
			return (p1) => (TResult)input.DynamicInvoke(p1);
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Action{T}"/> delegate that contains the delegate target of the given delegate object.
		/// </summary>
		/// <remarks>If the input object is a Action already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="T1">The expected type of parameter.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Action{T}"/> delegate.</returns>
		public static Action<T1> ToAction<T1>(this Delegate input)
		{
			if (input == null)
			{
				return null;
			}
			if (input is Action<T1>)
			{
				return (Action<T1>)input;
			}
			// A parameter mismatch surfaces as an exception from DynamicInvoke on each call.
			return (p1) => input.DynamicInvoke(p1);
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Func{T1,T2,TResult}"/> delegate that contains the delegate target of the given
		/// delegate object.
		/// </summary>
		/// <remarks>If the input object is a Func already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="T1">The first expected type of parameter.</typeparam>
		/// <typeparam name="T2">The second expected type of parameter.</typeparam>
		/// <typeparam name="TResult">The expected return type.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Func{T1,T2,TResult}"/> delegate.</returns>
		public static Func<T1, T2, TResult> ToFunc<T1, T2, TResult>(this Delegate input)
		{
			if (input == null)
			{
				return null;
			}
			if (input is Func<T1, T2, TResult>)
			{
				return (Func<T1, T2, TResult>)input;
			}
			// The result is cast after invocation, so a null result fails when TResult is a value
			// type.
			return (p1, p2) => (TResult)input.DynamicInvoke(p1, p2);
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Action{T1,T2}"/> delegate that contains the delegate target of the given
		/// delegate object.
		/// </summary>
		/// <remarks>If the input object is a Action already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="T1">The first expected type of parameter.</typeparam>
		/// <typeparam name="T2">The second expected type of parameter.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Action{T1,T2}"/> delegate.</returns>
		public static Action<T1, T2> ToAction<T1, T2>(this Delegate input)
		{
			if (input == null)
			{
				return null;
			}
			if (input is Action<T1, T2>)
			{
				return (Action<T1, T2>)input;
			}
			return (p1, p2) => input.DynamicInvoke(p1, p2);
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Func{T1,T2,T3,TResult}"/> delegate that contains the delegate target of the given
		/// delegate object.
		/// </summary>
		/// <remarks>If the input object is a Func already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="T1">The first expected type of parameter.</typeparam>
		/// <typeparam name="T2">The second expected type of parameter.</typeparam>
		/// <typeparam name="T3">The third expected type of parameter.</typeparam>
		/// <typeparam name="TResult">The expected return type.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Func{T1,T2,T3,TResult}"/> delegate.</returns>
		public static Func<T1, T2, T3, TResult> ToFunc<T1, T2, T3, TResult>(this Delegate input)
		{
			if (input == null)
			{
				return null;
			}
			if (input is Func<T1, T2, T3, TResult>)
			{
				return (Func<T1, T2, T3, TResult>)input;
			}
			return (p1, p2, p3) => (TResult)input.DynamicInvoke(p1, p2, p3);
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Action{T1,T2,T3}"/> delegate that contains the delegate target of
		/// the given delegate object.
		/// </summary>
		/// <remarks>If the input object is a Action already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="T1">The first expected type of parameter.</typeparam>
		/// <typeparam name="T2">The second expected type of parameter.</typeparam>
		/// <typeparam name="T3">The third expected type of parameter.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Action{T1,T2,T3}"/> delegate.</returns>
		public static Action<T1, T2, T3> ToAction<T1, T2, T3>(this Delegate input)
		{
			if (input == null)
			{
				return null;
			}
			if (input is Action<T1, T2, T3>)
			{
				return (Action<T1, T2, T3>)input;
			}
			return (p1, p2, p3) => input.DynamicInvoke(p1, p2, p3);
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Func{T1,T2,T3,T4,TResult}"/> delegate that contains the delegate target
		/// of the given delegate object.
		/// </summary>
		/// <remarks>If the input object is a Func already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="T1">The first expected type of parameter.</typeparam>
		/// <typeparam name="T2">The second expected type of parameter.</typeparam>
		/// <typeparam name="T3">The third expected type of parameter.</typeparam>
		/// <typeparam name="T4">The fourth expected type of parameter.</typeparam>
		/// <typeparam name="TResult">The expected return type.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Func{T1,T2,T3,T4,TResult}"/> delegate.</returns>
		public static Func<T1, T2, T3, T4, TResult> ToFunc<T1, T2, T3, T4, TResult>(this Delegate input)
		{
			if (input == null)
			{
				return null;
			}
			if (input is Func<T1, T2, T3, T4, TResult>)
			{
				return (Func<T1, T2, T3, T4, TResult>)input;
			}
			return (p1, p2, p3, p4) => (TResult)input.DynamicInvoke(p1, p2, p3, p4);
		}

		/// <summary>
		/// Returns a strongly typed <see cref="Action{T1,T2,T3,T4}"/> delegate that contains the delegate target of the given
		/// delegate object.
		/// </summary>
		/// <remarks>If the input object is a Action already, it is returned unchanged.  Otherwise a strongly typed invocation
		/// delegate is returned whose target is the input delegate.</remarks>
		/// <typeparam name="T1">The first expected type of parameter.</typeparam>
		/// <typeparam name="T2">The second expected type of parameter.</typeparam>
		/// <typeparam name="T3">The third expected type of parameter.</typeparam>
		/// <typeparam name="T4">The fourth expected type of parameter.</typeparam>
		/// <param name="input">The delegate parameter to be converted.</param>
		/// <returns>A strongly typed <see cref="Action{T1,T2,T3,T4}"/> delegate.</returns>
		public static Action<T1, T2, T3, T4> ToAction<T1, T2, T3, T4>(this Delegate input)
		{
			if (input == null)
			{
				return null;
			}
			if (input is Action<T1, T2, T3, T4>)
			{
				return (Action<T1, T2, T3, T4>)input;
			}
			return (p1, p2, p3, p4) => input.DynamicInvoke(p1, p2, p3, p4);
		}
	}
}
