/*
 * Decides which scrollbars a chest viewport needs and clamps scroll offsets to the content size.
 */
using System;

namespace Hearthkeeper
{
internal readonly struct ChestViewportGeometry
{
    internal readonly float Width;
    internal readonly float Height;
    internal readonly float ContentWidth;
    internal readonly float ContentHeight;
    internal readonly bool Horizontal;
    internal readonly bool Vertical;

    internal ChestViewportGeometry(float availableWidth, float availableHeight, float contentWidth, float contentHeight, float gutter)
    {
        bool horizontal = false, vertical = false;
        // A gutter for one scrollbar can make the other necessary, so the checks repeat; flags
        // only ever turn on, with a 0.01 tolerance.
        for (int pass = 0; pass < 3; pass++)
        {
            horizontal |= contentWidth > availableWidth - (vertical ? gutter : 0f) + 0.01f;
            vertical |= contentHeight > availableHeight - (horizontal ? gutter : 0f) + 0.01f;
        }
        Horizontal = horizontal; Vertical = vertical;
        Width = Math.Max(1f, availableWidth - (vertical ? gutter : 0f));
        Height = Math.Max(1f, availableHeight - (horizontal ? gutter : 0f));
        ContentWidth = contentWidth; ContentHeight = contentHeight;
    }

    internal float ClampX(float x)
    {
        // X offsets run from minus the overflow up to zero: content 500 in width 400 gives −100 to
        // 0.
        return Math.Max(-Math.Max(0f, ContentWidth - Width), Math.Min(0f, x));
    }

    internal float ClampY(float y)
    {
        // Y offsets run from zero up to the vertical overflow.
        return Math.Max(0f, Math.Min(Math.Max(0f, ContentHeight - Height), y));
    }
}
}
