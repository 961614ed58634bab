using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Skybound.Responsive {
	/// <summary>
	/// Builds responders and sends messages along a responder chain. A message is answered by the
	/// first responder in the chain that has a handler for its signature.
	/// </summary>
	public static class Responder {

		/// <summary>
		/// Creates a responder whose handlers and next responder come from the given functions.
		/// </summary>
		public static IResponder Create(Func<MessageSignature, IEnumerable<Delegate>> getMessageHandlers, Func<IResponder> getNextResponder) {
			Require.NotNull(getMessageHandlers, "getMessageHandlers");
			Require.NotNull(getNextResponder, "getNextResponder");
			return new AnonymousResponder(getMessageHandlers, getNextResponder);
		}

		/// <summary>
		/// Returns <paramref name="target"/> itself if it is a responder, otherwise a responder that
		/// answers with the target's own methods and properties and ends the chain; null gives null.
		/// </summary>
		public static IResponder Reflect(object target) {
			if(target == null) return null;
			return target as IResponder ?? Create(signature => ReflectMessageHandlers(target, signature), () => null);
		}

		/// <summary>
		/// Returns delegates bound to <paramref name="target"/> for its public instance methods named
		/// like the message whose signature can take the message's arguments and give its result;
		/// a property getter answers a message without arguments.
		/// </summary>
		public static IEnumerable<Delegate> ReflectMessageHandlers(object target, MessageSignature signature) {
			Require.NotNull(target, "target");
			Require.NotNull(signature, "signature");
			var delegateType = signature.GetDelegateType();
			var methods = target.GetType().GetMember(signature.Name, MemberTypes.Method | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance)
				.Select(m => m is PropertyInfo ? ((PropertyInfo)m).GetGetMethod() : (MethodInfo)m)
				.Where(m => m != null && m.GetParameters().Length == signature.ParameterTypes.Count());
			foreach(var method in methods) {
				var methodSignature = new MessageSignature(signature.Name, method.GetParameters().Select(p => p.ParameterType), method.ReturnType);
				if(signature.IsAssignableFrom(methodSignature))
					yield return Delegate.CreateDelegate(delegateType, target, method);
			}
		}

		/// <summary>
		/// Enumerates <paramref name="firstResponder"/> and each next responder after it.
		/// </summary>
		public static IEnumerable<IResponder> ResponderChain(IResponder firstResponder) {
			for(var responder = firstResponder; responder != null; responder = responder.NextResponder)
				yield return responder;
		}

		/// <summary>
		/// Gets whether the responder itself has a handler for the signature.
		/// </summary>
		public static bool RespondsTo(this IResponder responder, MessageSignature signature) {
			return responder.GetMessageHandlers(signature).Any();
		}

		/// <summary>
		/// Returns a responder with the same handlers as <paramref name="responder"/> whose next
		/// responder is <paramref name="nextResponder"/>.
		/// </summary>
		public static IResponder SetNextResponder(this IResponder responder, IResponder nextResponder) {
			return Create(responder.GetMessageHandlers, () => nextResponder);
		}

		/// <summary>
		/// Sends a message without arguments along the chain and returns the first handler's result,
		/// or the result of <paramref name="notHandled"/> when no responder handles it.
		/// </summary>
		public static TResult SendFunc<TResult>(this IResponder responder, string messageName, Func<TResult> notHandled) {
			var signature = new MessageSignature(messageName, Type.EmptyTypes, typeof(TResult));
			foreach(var r in ResponderChain(responder)) {
				var handler = r.GetMessageHandlers(signature).FirstOrDefault();
				if(handler != null)
					return handler is Func<TResult> ? ((Func<TResult>)handler)() : (TResult)handler.DynamicInvoke();
			}
			return notHandled();
		}

		private sealed class AnonymousResponder : IResponder {
			private readonly Func<MessageSignature, IEnumerable<Delegate>> GetMessageHandlersFunc;
			private readonly Func<IResponder> GetNextResponderFunc;

			public AnonymousResponder(Func<MessageSignature, IEnumerable<Delegate>> getMessageHandlers, Func<IResponder> getNextResponder) {
				GetMessageHandlersFunc = getMessageHandlers;
				GetNextResponderFunc = getNextResponder;
			}

			public IEnumerable<Delegate> GetMessageHandlers(MessageSignature signature) {
				return GetMessageHandlersFunc(signature) ?? Enumerable.Empty<Delegate>();
			}

			public IResponder NextResponder {
				get { return GetNextResponderFunc(); }
			}
		}
	}
}
