/*
 * When a row is selected, scrolls the ScrollRect vertically just far enough to bring that row
 * inside the viewport.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClimbInfoTracker;

internal sealed class ClimbHistoryScrollSelection : MonoBehaviour, ISelectHandler
{
    internal ScrollRect? Scroll { get; set; }
    internal RectTransform? Row { get; set; }

    public void OnSelect(BaseEventData eventData)
    {
        if (Scroll == null || Row == null || Scroll.content == null || Scroll.viewport == null)
        {
            return;
        }

        var viewportRect = Scroll.viewport.rect;
        var rowBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(Scroll.viewport, Row);
        float delta;
        // A row taller than the viewport, or one cut off at the top, is aligned to the top edge; a
        // row cut off at the bottom is aligned to the bottom edge.
        if (rowBounds.size.y > viewportRect.height || rowBounds.max.y > viewportRect.yMax)
        {
            delta = viewportRect.yMax - rowBounds.max.y;
        }
        else if (rowBounds.min.y < viewportRect.yMin)
        {
            delta = viewportRect.yMin - rowBounds.min.y;
        }
        else
        {
            return;
        }

        // Stopping inertia first keeps leftover scroll velocity from moving the content away from
        // the position set below.
        Scroll.StopMovement();
        var position = Scroll.content.anchoredPosition;
        // The scroll range is 0 to content height minus viewport height; for content 800 and
        // viewport 300, y is kept within [0, 500].
        position.y = Mathf.Clamp(position.y + delta, 0f, Mathf.Max(0f, Scroll.content.rect.height - viewportRect.height));
        Scroll.content.anchoredPosition = position;
    }
}
