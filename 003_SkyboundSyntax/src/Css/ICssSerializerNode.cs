using System.Collections.Generic;

namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a CSS serializer node that contains an instance of <see cref="ICssSpan"/>.
	/// </summary>
	public interface ICssSerializerNode
	{
		/// <summary>
		/// Allows the serializer to retain arbitrary annotation data for the node.
		/// </summary>
		CssNodeAnnotation NodeAnnotation { get; }

		/// <summary>
		/// Gets the child nodes for this instance.
		/// </summary>
		IEnumerable<ICssSerializerNode> ChildNodes { get; }
	}
}
