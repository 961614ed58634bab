using System;
using System.Collections.Generic;

namespace Skybound.Responsive {
	/// <summary>
	/// An object in a responder chain: it answers messages with the handlers it has for a
	/// signature, and hands the others on to <see cref="NextResponder"/>.
	/// </summary>
	public interface IResponder {
		/// <summary>
		/// Gets the handlers of this responder that match <paramref name="signature"/>.
		/// </summary>
		IEnumerable<Delegate> GetMessageHandlers(MessageSignature signature);

		/// <summary>
		/// Gets the responder that receives messages this one does not handle, or null at the end
		/// of the chain.
		/// </summary>
		IResponder NextResponder { get; }
	}
}
