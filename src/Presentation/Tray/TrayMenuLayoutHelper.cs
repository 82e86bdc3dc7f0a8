/*
 * Sizes a WinForms menu strip to its widest visible item and stretches action items to the strip's
 * right edge.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysAwake.App.Presentation.Tray;

public static class TrayMenuLayoutHelper
{
    public static int ComputeStripContentWidth(ToolStrip owner, IEnumerable<ToolStripItem> items)
    {
        var maxContent = 0;
        foreach (var item in items)
        {
            // Separators and hidden items do not widen the strip.
            if (item is ToolStripSeparator || !item.Available)
            {
                continue;
            }

            var preferred = item.GetPreferredSize(Size.Empty);
            maxContent = Math.Max(maxContent, preferred.Width);
        }

        return maxContent + owner.Padding.Left + owner.Padding.Right;
    }

    public static void ApplyStripWidth(ToolStrip owner, int contentWidth)
    {
        owner.AutoSize = true;
        // The width is set as a minimum, so AutoSize can still grow the strip.
        owner.MinimumSize = new Size(contentWidth, 0);
    }

    public static void StretchActionItems(ToolStrip owner, IEnumerable<ToolStripMenuItem> actionItems)
    {
        // Layout runs first so that item bounds and DisplayRectangle are current.
        owner.PerformLayout();
        var targetRight = owner.DisplayRectangle.Right;
        foreach (var item in actionItems)
        {
            if (!item.Available)
            {
                continue;
            }

            // For example, a right edge of 200, an item left of 10 and a right margin of 4 give a
            // width of 186; a width of zero or less is skipped.
            var width = targetRight - item.Bounds.Left - item.Margin.Right;
            if (width <= 0)
            {
                continue;
            }

            if (item.AutoSize)
            {
                item.AutoSize = false;
            }

            item.Width = width;
        }
    }
}
