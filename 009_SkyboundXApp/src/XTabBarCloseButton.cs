/*
 * Empty visual class that tab buttons add as their close control.
 */
namespace Skybound.XApp
{
    public class XTabBarCloseButton : XVisual
    {
    }
}
