using System.Collections.Generic;

namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a portion of a CSS definition extracted from a <see cref="Stylesheet"/>.
	/// </summary>
	public interface ICssSpan
	{
		/// <summary>
		/// The zero-based token offset from the beginning of the associated <see cref="StylesheetNode"/>.
		/// </summary>
		int TokenOffset { get; }

		/// <summary>
		/// The number of tokens consumed by this span.
		/// </summary>
		int TokenCount { get; }

		/// <summary>
		/// Creates a new <see cref="ICssSpan"/> instance with the specified token offset, and the same state otherwise.
		/// </summary>
		/// <param name="offset">The new token offset.</param>
		/// <returns>A new <see cref="ICssSpan"/> instance with the specified token offset, and the same state otherwise.</returns>
		ICssSpan SetTokenOffset(int offset);

		/// <summary>
		/// Unlike SetTokenOffset, whose contract promises a new instance with otherwise the same
		/// state, this member's shown contract only takes a new offset and returns an ICssSpan.
		/// </summary>
		ICssSpan ReassignTokenOffset(int offset);

		/// <summary>
		/// Gets a list of <see cref="ErrorWithArguments"/> instances that represent errors in the span.
		/// </summary>
		IReadOnlyList<ErrorWithArguments> Errors { get; }

		/// <summary>
		/// Adds errors to an existing span.
		/// </summary>
		ICssSpan AddErrors(params ErrorWithArguments[] errors);

		/// <summary>
		/// Same signature as ICssFormattable.ToString.
		/// </summary>
		string ToString(CssFormatting formatting);

		/// <summary>
		/// A combination of CssValueTypes flags, so test with bitwise checks rather than equality.
		/// </summary>
		CssValueTypes ValueTypes { get; }
	}
}
