namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents an object that can process the nodes returned by the <see cref="CssSerializer"/>.
	/// </summary>
	/// <seealso cref="CssSerializer"/>
	public interface ICssSerializerNodeProcessor
	{
		/// <summary>
		/// Processes a node instance during serialization.
		/// </summary>
		/// <param name="node">The <see cref="ICssSerializerNode"/> instance to process.</param>
		/// <param name="mode">The mode that indicates the serialization step in progress.</param>
		/// <returns>An instance of <see cref="ICssSerializerNode"/> that represents a processed node (ie. replacement), or the specified node.</returns>
		ICssSerializerNode Process(ICssSerializerNode node, CssSerializerMode mode);
	}
}
