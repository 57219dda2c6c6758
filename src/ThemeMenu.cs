/*
 * Applies Theme's palette to WinForms context menus. ThemeMenuColorTable answers the professional
 * renderer's color queries from Theme's fields at paint time. ThemeMenu.Apply copies back and fore
 * colors onto the menu, each item and each submenu drop-down, recursing through nested menus. The
 * copied colors are a snapshot, so Apply must run again after a theme change for them to follow
 * the new palette.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DeviceBattery
{
    /// <summary>
    /// Pressed, selected and button-highlight states all return TabSelected, and each gradient
    /// begin/end pair returns one color, so highlights draw flat. Separators use Divider, and the
    /// image margin uses Background so the check/icon column blends into the menu.
    /// </summary>
    internal sealed class ThemeMenuColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground
        {
            get { return Theme.Background; }
        }

        public override Color MenuBorder
        {
            get { return Theme.Border; }
        }

        public override Color MenuItemBorder
        {
            get { return Theme.Border; }
        }

        public override Color MenuItemSelected
        {
            get { return Theme.TabSelected; }
        }

        public override Color MenuItemSelectedGradientBegin
        {
            get { return Theme.TabSelected; }
        }

        public override Color MenuItemSelectedGradientEnd
        {
            get { return Theme.TabSelected; }
        }

        public override Color MenuItemPressedGradientBegin
        {
            get { return Theme.TabSelected; }
        }

        public override Color MenuItemPressedGradientEnd
        {
            get { return Theme.TabSelected; }
        }

        public override Color ImageMarginGradientBegin
        {
            get { return Theme.Background; }
        }

        public override Color ImageMarginGradientMiddle
        {
            get { return Theme.Background; }
        }

        public override Color ImageMarginGradientEnd
        {
            get { return Theme.Background; }
        }

        public override Color SeparatorDark
        {
            get { return Theme.Divider; }
        }

        public override Color SeparatorLight
        {
            get { return Theme.Divider; }
        }

        public override Color ButtonSelectedHighlight
        {
            get { return Theme.TabSelected; }
        }

        public override Color ButtonSelectedBorder
        {
            get { return Theme.Border; }
        }
    }

    internal static class ThemeMenu
    {
        public static void Apply(ContextMenuStrip menu)
        {
            if (menu == null)
            {
                return;
            }

            menu.BackColor = Theme.Background;
            menu.ForeColor = Theme.Text;
            menu.RenderMode = ToolStripRenderMode.Professional;
            // Each call builds a fresh renderer and color table, and the table's getters read
            // Theme live.
            menu.Renderer = new ToolStripProfessionalRenderer(new ThemeMenuColorTable());
            // Only items present now are themed; items added later keep default colors until Apply
            // runs again.
            for (int i = 0; i < menu.Items.Count; i++)
            {
                ApplyItem(menu.Items[i]);
            }
        }

        /// <summary>
        /// Non-menu items such as separators get only back and fore colors. Menu items also have
        /// their drop-down styled like the top menu, then recurse into its items, so nesting of any
        /// depth is covered.
        /// </summary>
        private static void ApplyItem(ToolStripItem item)
        {
            item.BackColor = Theme.Background;
            item.ForeColor = Theme.Text;
            ToolStripMenuItem menuItem = item as ToolStripMenuItem;
            if (menuItem == null || menuItem.DropDown == null)
            {
                return;
            }

            menuItem.DropDown.BackColor = Theme.Background;
            menuItem.DropDown.ForeColor = Theme.Text;
            menuItem.DropDown.RenderMode = ToolStripRenderMode.Professional;
            menuItem.DropDown.Renderer = new ToolStripProfessionalRenderer(new ThemeMenuColorTable());
            for (int i = 0; i < menuItem.DropDownItems.Count; i++)
            {
                ApplyItem(menuItem.DropDownItems[i]);
            }
        }
    }
}
