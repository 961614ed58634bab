/*
 * Four serializer modes, where Default is zero and so any unset value selects it.
 */
namespace Skybound.Syntax.Css {
	/// <exclude />
	public enum CssSerializerMode {
		Default = 0,
		Document = 1,
		Preview = 2,
		Unprocessed = 3
	}
}
