/*
 * Describes a message by name, parameter types and return type, and serves as the key when asking
 * responders what they handle, as Command.QueryCommand does with a bool and a Task<bool> form of
 * one name. Equality is exact, while IsAssignableFrom allows compatible types. GetDelegateType and
 * MakeAssignable turn a signature into the matching Action or Func shape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Skybound.Responsive {
	/// <summary>
	/// Represents the signature of a message.
	/// </summary>
	public sealed class MessageSignature : IEquatable<MessageSignature> {

		private readonly string _Name;
		private readonly Type[] _ParameterTypes;
		private readonly Type _ReturnType;

		/// <summary>
		/// Initializes an instance of the <see cref="MessageSignature"/> class.
		/// </summary>
		/// <param name="name">The name of the message.</param>
		/// <param name="parameterTypes">A list of types indicating the parameter types of the message.</param>
		/// <param name="returnType">A <see cref="Type"/> indicating the return type of the message.</param>
		[DebuggerStepThrough]
		public MessageSignature(string name, IEnumerable<Type> parameterTypes, Type returnType) {
			Require.NotNull(name, "name");
			Require.NotNull(parameterTypes, "parameterTypes");
			Require.NotNull(returnType, "returnType");
			_Name = name;
			// The types are copied into a new array, so later changes to the passed sequence do
			// not alter this signature.
			_ParameterTypes = parameterTypes.ToArray();
			_ReturnType = returnType;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="MessageSignature"/> class.
		/// </summary>
		/// <param name="name">The name of the message.</param>
		/// <param name="parameterAndReturnType">A <see cref="T:System.Action"/> or <see cref="T:System.Func"/> indicating the parameter and return types.</param>
		public MessageSignature(string name, Delegate parameterAndReturnType) {
			Require.NotNull(name, "name");
			Require.NotNull(parameterAndReturnType, "parameterAndReturnType");
			_Name = name;
			// Types come from the delegate's Method, so a Func<int, string> gives one int
			// parameter and a string return.
			_ParameterTypes = parameterAndReturnType.Method.GetParameters().Select(p => p.ParameterType).ToArray();
			_ReturnType = parameterAndReturnType.Method.ReturnType;
		}

		public string Name {
			[DebuggerStepThrough]
			get { return _Name; }
		}
		public IEnumerable<Type> ParameterTypes {
			[DebuggerStepThrough]
			get { return _ParameterTypes; }
		}
		public Type ReturnType {
			[DebuggerStepThrough]
			get { return _ReturnType; }
		}

		public bool Equals(MessageSignature other) {
			if(other == null) return false;
			// Parameter types are compared in order, so (int, string) and (string, int) differ.
			return _Name == other._Name &&
				_ReturnType == other._ReturnType &&
				_ParameterTypes.SequenceEqual(other._ParameterTypes);
		}
		public override int GetHashCode() {
			// Each parameter hash gets the same shift before XOR, so the hash ignores parameter
			// order; reordered signatures collide, but Equals still tells them apart.
			return typeof(MessageSignature).GetHashCode() ^ _Name.GetHashCode() ^ _ReturnType.GetHashCode() ^
				_ParameterTypes.Aggregate(0, (a, p) => a ^ (p.GetHashCode() << 7));
		}
		public override bool Equals(object obj) {
			var sig = obj as MessageSignature;
			return sig != null && Equals(sig);
		}
		public static bool operator ==(MessageSignature a, MessageSignature b) {
			return Object.Equals(a, b);
		}
		public static bool operator !=(MessageSignature a, MessageSignature b) {
			return !Object.Equals(a, b);
		}

		public bool IsAssignableFrom(MessageSignature signature) {
			// Returns are covariant and parameters contravariant: this = (string) returning object
			// accepts a signature (object) returning string, since object takes string in both
			// checks.
			if(_Name == signature._Name && this.ReturnType.IsAssignableFrom(signature.ReturnType)) {
				// A differing parameter count rejects at once, before any per-position check.
				if(signature.ParameterTypes.Count() != this.ParameterTypes.Count()) return false;
				int i = 0;
				foreach(var type in signature.ParameterTypes)
					if(!type.IsAssignableFrom(this.ParameterTypes.ElementAt(i++)))
						return false;
				return true;
			}
			return false;
		}
		public Type GetDelegateType() {
			// Only zero to four parameters are mapped; any larger count falls through to the
			// exception below.
			if(_ReturnType == typeof(void)) { // Action
				switch(_ParameterTypes.Length) {
					case 0: return typeof(Action);
					case 1: return typeof(Action<>).MakeGenericType(_ParameterTypes);
					case 2: return typeof(Action<,>).MakeGenericType(_ParameterTypes);
					case 3: return typeof(Action<,,>).MakeGenericType(_ParameterTypes);
					case 4: return typeof(Action<,,,>).MakeGenericType(_ParameterTypes);
				}
			}
			else { // Func
				switch(_ParameterTypes.Length) {
					// Func's type arguments list the parameters first and the return type last.
					case 0: return typeof(Func<>).MakeGenericType(_ReturnType);
					case 1: return typeof(Func<,>).MakeGenericType(_ParameterTypes[0], _ReturnType);
					case 2: return typeof(Func<,,>).MakeGenericType(_ParameterTypes[0], _ParameterTypes[1], _ReturnType);
					case 3: return typeof(Func<,,,>).MakeGenericType(_ParameterTypes[0], _ParameterTypes[1], _ParameterTypes[2], _ReturnType);
					case 4: return typeof(Func<,,,,>).MakeGenericType(_ParameterTypes[0], _ParameterTypes[1], _ParameterTypes[2], _ParameterTypes[3], _ReturnType);
				}
			}
			throw new InvalidOperationException();
		}
		public Delegate MakeAssignable(Delegate a) {
			// The conversion is chosen by whether the return type is void, passing this
			// signature's types along.
			return ReturnType == typeof(void) ? a.ToAction(_ParameterTypes) : a.ToFunc(_ParameterTypes, _ReturnType);
		}

	}

}
