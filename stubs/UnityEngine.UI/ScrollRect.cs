// Stand-in for the Unity UI package's ScrollRect: content, viewport and scrollbar references,
// the movement settings (stored), and a vertical normalized position computed from where the
// content sits against the viewport (1 = top). Each frame it keeps its vertical scrollbar's value
// and size in step and, with AutoHide, shows the bar only while the content overflows.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public Scrollbar verticalScrollbar { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public float elasticity { get; set; } = 0.1f;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        private RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;

        /// <summary>
        /// How far the content has scrolled: 1 when its top meets the viewport's top, 0 when its
        /// bottom meets the viewport's bottom.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null || ViewRect == null)
                {
                    return 1f;
                }

                Rect view = ViewRect.rect;
                float hidden = content.rect.height - view.height;
                if (hidden <= 0f)
                {
                    return 1f;
                }

                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(ViewRect, content);
                return (view.yMin - bounds.min.y) / hidden;
            }
            set
            {
                if (content == null || ViewRect == null)
                {
                    return;
                }

                Rect view = ViewRect.rect;
                float hidden = content.rect.height - view.height;
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(ViewRect, content);
                float wantedMin = view.yMin - value * hidden;
                Vector2 position = content.anchoredPosition;
                position.y += wantedMin - bounds.min.y;
                content.anchoredPosition = position;
                if (verticalScrollbar != null)
                {
                    verticalScrollbar.SetValueWithoutNotify(Mathf.Clamp01(value));
                }
            }
        }

        /// <summary>
        /// The content moves only when it is placed, so there is no inertia to stop.
        /// </summary>
        public void StopMovement()
        {
        }

        /// <summary>
        /// Runs once a frame, after the frame's changes, as the engine's late update does.
        /// </summary>
        private void Update()
        {
            if (verticalScrollbar == null || content == null || ViewRect == null)
            {
                return;
            }

            float contentHeight = content.rect.height;
            float viewHeight = ViewRect.rect.height;
            bool overflows = contentHeight > viewHeight + 0.01f;
            if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent && verticalScrollbar.gameObject.activeSelf != overflows)
            {
                verticalScrollbar.gameObject.SetActive(overflows);
            }

            verticalScrollbar.size = contentHeight > 0f ? Mathf.Clamp01(viewHeight / contentHeight) : 1f;
            verticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
        }
    }
}
