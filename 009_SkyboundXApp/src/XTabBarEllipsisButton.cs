/*
 * Button that lists the tab bar's hidden buttons in a left-click menu and hides itself while none
 * are hidden. It reaches its nearest XTabBar ancestor through a parent channel and keeps buttons
 * whose visibility channel is false. Each hidden button becomes a menu item that unhides and
 * clicks it, with text that follows the button until the item is disposed.
 */
using System.Linq;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp
{
    public class XTabBarEllipsisButton : XButton
    {
        public XTabBarEllipsisButton()
        {
            ContextMenu = new XContextMenu();
            ContextMenuMouseButton = XMouseButtons.Left;

            var hiddenButtons = this.ParentVisualChannelOfType<XTabBar>().AsSelector().SelectMany(tabBar => tabBar.GetButtonsSelector()).Where(btn => btn.IsVisibleChannel().Not());

            var menuItems = new XInlineMenu()
                {
                    MenuItemSource = hiddenButtons.SelectDisposable(
                        button =>
                        {
                            var menuItem = new XMenuItem();
                            // Unhides before clicking so the button is visible as soon as it
                            // becomes checked.
                            menuItem.Click += (sender, e) => { button.Hidden = false; button.PerformClick(); };

                            var bindingText = button.TextChannel().SubscribeLatest(opt => menuItem.Text = opt.GetValueOrDefault());
                            // The text binding is cancelled when the item is disposed, so a
                            // dropped item stops tracking the button.
                            menuItem.Disposed += (sender, e) => bindingText.Cancel();

                            return menuItem;
                        })
                };

            ContextMenu.MenuItems.Add(menuItems);

            // show the ellipsis button only while at least one button is hidden
            hiddenButtons.Any().SubscribeLatest(opt => Hidden = !opt.GetValueOrDefault(false));
        }

        public override bool IsFocusable
        {
            get { return false; }
        }
    }
}
