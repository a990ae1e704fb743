/*
 * Decides which scrollbars a chest view needs and how much visible area remains, then clamps
 * scroll offsets: X to between minus the overflow and 0, Y to between 0 and the overflow.
 */
using System;

namespace Hearthkeeper;

internal readonly struct ChestViewportGeometry
{
    internal readonly float Width;
    internal readonly float Height;
    internal readonly float ContentWidth;
    internal readonly float ContentHeight;
    internal readonly bool Horizontal;
    internal readonly bool Vertical;

    internal ChestViewportGeometry(float availableWidth, float availableHeight,
        float contentWidth, float contentHeight, float gutter)
    {
        bool horizontal = false;
        bool vertical = false;

        // Flags only ever switch on, and three passes let each bar's gutter feed into the other.
        // Example: 100×100 available, content 95×120, gutter 10: vertical is set first, then 95 >
        // 90.01 sets horizontal.
        for (int pass = 0; pass < 3; pass++)
        {
            horizontal |= contentWidth > availableWidth - (vertical ? gutter : 0f) + 0.01f;
            vertical |= contentHeight > availableHeight - (horizontal ? gutter : 0f) + 0.01f;
        }

        Horizontal = horizontal;
        Vertical = vertical;
        Width = Math.Max(1f, availableWidth - (vertical ? gutter : 0f));
        Height = Math.Max(1f, availableHeight - (horizontal ? gutter : 0f));
        ContentWidth = contentWidth;
        ContentHeight = contentHeight;
    }

    internal float ClampX(float x)
    {
        return Math.Max(-Math.Max(0f, ContentWidth - Width), Math.Min(0f, x));
    }

    internal float ClampY(float y)
    {
        return Math.Max(0f, Math.Min(Math.Max(0f, ContentHeight - Height), y));
    }
}
