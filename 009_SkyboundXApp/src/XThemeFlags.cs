/*
 * Declares three small interfaces: a renderer that exposes its XThemeFlags with an advice event,
 * Win32 platform queries, and a container of selectable tree nodes.
 */
using Skybound.Responsive;

namespace Skybound.XApp {
    public interface IXVisualRenderer : IExtender {
        XThemeFlags ThemeFlags {get;}
        event Advice<XThemeFlags> ThemeFlagsAdvice;
    }

    public interface IXWin32PlatformServices {
        bool IsUsingAeroGlass(IXNativeDialog dialog);
        object DefaultWindowIcon { get; }
    }

    public interface IXTreeNodeContainer {
        Selective.SelectableCollection<XTreeNode> Nodes {get;}
    }
}
