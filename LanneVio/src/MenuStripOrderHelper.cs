/*
 * Picks where a module menu item goes in a MenuStrip, by looking up fixed item keys in order.
 */
namespace LanneVio;

public static class MenuStripOrderHelper
{
    public static int ResolveModuleInsertIndex(MenuStrip menuStrip)
    {
        ArgumentNullException.ThrowIfNull(menuStrip);

        // The first key found wins, so the new item lands just before it. With neither key
        // present, it is appended at Count.
        var visToolStripIndex = menuStrip.Items.IndexOfKey("visToolStripMenuItem1");

        if (visToolStripIndex >= 0)
        {
            return visToolStripIndex;
        }

        var helpIndex = menuStrip.Items.IndexOfKey("hjelpToolStripMenuItem");

        return helpIndex >= 0
            ? helpIndex
            : menuStrip.Items.Count;
    }
}
