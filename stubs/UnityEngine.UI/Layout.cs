// Stand-in for the Unity UI package's auto layout: LayoutElement, the horizontal and vertical
// layout groups, ContentSizeFitter and LayoutRebuilder. ForceRebuildLayoutImmediate runs a plain
// two-pass layout (widths, then heights, so wrapped text can grow): groups place their active
// children in order with padding, spacing, child size control and force-expand, sizes coming from
// LayoutElement, nested groups or TMP_Text preferred values; fitters resize their own rect.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;

        public float minHeight { get; set; } = -1f;

        public float preferredWidth { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;

        public float flexibleWidth { get; set; } = -1f;

        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        // The group's own min, preferred and flexible width and height, set by Calculate.
        private Vector3 _width;
        private Vector3 _height;

        public RectOffset padding { get; set; } = new RectOffset();

        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        internal Vector3 GetSizes(int axis) => axis == 0 ? _width : _height;

        internal void SetSizes(int axis, Vector3 sizes) => (axis == 0 ? ref _width : ref _height) = sizes;

        internal List<RectTransform> LayoutChildren =>
            transform.Children
                .Where(c => c.gameObject.activeInHierarchy)
                .OfType<RectTransform>()
                .ToList();

        internal abstract void Calculate(int axis);

        internal abstract void Place(int axis);

        /// <summary>
        /// Where the children sit in the free space along the axis: 0 start, 0.5 middle, 1 end.
        /// </summary>
        internal float AlignmentOn(int axis)
        {
            int index = (int)childAlignment;
            return axis == 0 ? index % 3 * 0.5f : index / 3 * 0.5f;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;

        internal abstract int MainAxis { get; }

        private bool Controls(int axis) => axis == 0 ? childControlWidth : childControlHeight;

        private bool Expands(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;

        private float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        private float Start(int axis) => axis == 0 ? padding.left : padding.top;

        /// <summary>
        /// A child's min, preferred and flexible size as this group sees it.
        /// </summary>
        private Vector3 ChildSizes(RectTransform child, int axis)
        {
            if (!Controls(axis))
            {
                float size = LayoutRebuilder.Size(child, axis);
                return new Vector3(size, size, 0f);
            }

            Vector3 sizes = LayoutRebuilder.GetLayoutSizes(child, axis);
            if (Expands(axis))
            {
                sizes.z = Mathf.Max(sizes.z, 1f);
            }

            return sizes;
        }

        internal override void Calculate(int axis)
        {
            List<Vector3> children = LayoutChildren.Select(c => ChildSizes(c, axis)).ToList();
            float pad = Padding(axis);
            Vector3 total;
            if (axis == MainAxis)
            {
                float gaps = spacing * Mathf.Max(0f, children.Count - 1);
                total = new Vector3(
                    pad + gaps + children.Sum(c => c.x),
                    pad + gaps + children.Sum(c => c.y),
                    children.Sum(c => c.z));
            }
            else
            {
                total = new Vector3(
                    pad + children.Select(c => c.x).DefaultIfEmpty(0f).Max(),
                    pad + children.Select(c => c.y).DefaultIfEmpty(0f).Max(),
                    children.Select(c => c.z).DefaultIfEmpty(0f).Max());
            }

            SetSizes(axis, total);
        }

        internal override void Place(int axis)
        {
            List<RectTransform> children = LayoutChildren;
            float available = LayoutRebuilder.Size((RectTransform)transform, axis) - Padding(axis);
            List<Vector3> sizes = children.Select(c => ChildSizes(c, axis)).ToList();
            bool controls = Controls(axis);
            if (axis != MainAxis)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    Vector3 s = sizes[i];
                    float size = !controls ? s.x
                        : s.z > 0f ? Mathf.Max(s.x, available)
                        : Mathf.Max(s.x, Mathf.Min(s.y, available));
                    float offset = (available - size) * AlignmentOn(axis);
                    LayoutRebuilder.PlaceChild(children[i], axis, Start(axis) + offset, size);
                }

                return;
            }

            float gaps = spacing * Mathf.Max(0f, children.Count - 1);
            float space = available - gaps;
            float minTotal = sizes.Sum(s => s.x);
            float preferredTotal = sizes.Sum(s => s.y);
            float flexibleTotal = sizes.Sum(s => s.z);
            List<float> lengths = sizes.Select(s => !controls ? s.x
                : space >= preferredTotal ? s.y + (flexibleTotal > 0f ? (space - preferredTotal) * s.z / flexibleTotal : 0f)
                : space > minTotal ? s.x + (s.y - s.x) * (space - minTotal) / (preferredTotal - minTotal)
                : s.x).ToList();
            float position = Start(axis) + Mathf.Max(0f, space - lengths.Sum()) * AlignmentOn(axis);
            for (int i = 0; i < children.Count; i++)
            {
                LayoutRebuilder.PlaceChild(children[i], axis, position, lengths[i]);
                position += lengths[i] + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 1;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 0;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode verticalFit { get; set; }

        internal void Fit(int axis)
        {
            // Only the vertical axis is fitted in this stub, as it has no horizontalFit, unlike
            // Unity's ContentSizeFitter, which also resizes the width to the min or preferred size
            // when horizontalFit asks for it.
            if (axis != 1 || verticalFit == FitMode.Unconstrained)
            {
                return;
            }

            Vector3 sizes = LayoutRebuilder.GetLayoutSizes((RectTransform)transform, axis);
            LayoutRebuilder.SetSize((RectTransform)transform, axis, verticalFit == FitMode.MinSize ? sizes.x : sizes.y);
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Lays out the rect and everything under it: sizes are gathered from the leaves up and
        /// applied from the top down, first for widths and then, with widths known, for heights.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
            {
                return;
            }

            for (int axis = 0; axis < 2; axis++)
            {
                Calculate(layoutRoot, axis);
                Apply(layoutRoot, axis);
            }
        }

        private static void Calculate(Transform node, int axis)
        {
            foreach (Transform child in node.Children)
            {
                if (child.gameObject.activeInHierarchy)
                {
                    Calculate(child, axis);
                }
            }

            if (Enabled<LayoutGroup>(node) is LayoutGroup group)
            {
                group.Calculate(axis);
            }
        }

        private static void Apply(Transform node, int axis)
        {
            Enabled<ContentSizeFitter>(node)?.Fit(axis);
            if (Enabled<LayoutGroup>(node) is LayoutGroup group && node is RectTransform)
            {
                group.Place(axis);
            }

            foreach (Transform child in node.Children.ToList())
            {
                if (child.gameObject.activeInHierarchy)
                {
                    Apply(child, axis);
                }
            }
        }

        internal static T Enabled<T>(Transform node) where T : Behaviour =>
            node.gameObject.Components.OfType<T>().FirstOrDefault(c => c && c.enabled);

        /// <summary>
        /// The min (x), preferred (y) and flexible (z) size of a rect along the axis: from its
        /// layout group or text, overridden by a LayoutElement's values that are not negative.
        /// </summary>
        internal static Vector3 GetLayoutSizes(RectTransform rect, int axis)
        {
            float min = 0f;
            float preferred = 0f;
            float flexible = 0f;
            if (Enabled<LayoutGroup>(rect) is LayoutGroup group)
            {
                Vector3 sizes = group.GetSizes(axis);
                min = sizes.x;
                preferred = sizes.y;
                flexible = sizes.z;
            }
            else if (Enabled<TMP_Text>(rect) is TMP_Text text)
            {
                preferred = axis == 0 ? text.GetPreferredValues(text.text).x : text.GetPreferredValues(text.text, rect.rect.width, float.PositiveInfinity).y;
            }

            if (Enabled<LayoutElement>(rect) is LayoutElement element)
            {
                min = Pick(axis == 0 ? element.minWidth : element.minHeight, min);
                preferred = Pick(axis == 0 ? element.preferredWidth : element.preferredHeight, preferred);
                flexible = Pick(axis == 0 ? element.flexibleWidth : element.flexibleHeight, flexible);
            }

            return new Vector3(min, Mathf.Max(min, preferred), flexible);
        }

        private static float Pick(float value, float fallback) => value >= 0f ? value : fallback;

        internal static float Size(RectTransform rect, int axis) => Get(rect.rect.size, axis);

        /// <summary>
        /// Sets the rect's size along the axis, keeping its anchors.
        /// </summary>
        internal static void SetSize(RectTransform rect, int axis, float size)
        {
            Vector2 parent = rect.parent is RectTransform p ? p.rect.size : Vector2.zero;
            rect.sizeDelta = With(rect.sizeDelta, axis, size - Get(parent, axis) * Get(rect.anchorMax - rect.anchorMin, axis));
        }

        /// <summary>
        /// Anchors the child to its parent's left (width) or top (height) edge and puts it the given
        /// distance in from that edge with the given size.
        /// </summary>
        internal static void PlaceChild(RectTransform child, int axis, float inset, float size)
        {
            float edge = axis == 0 ? 0f : 1f;
            float pivot = Get(child.pivot, axis);
            child.anchorMin = With(child.anchorMin, axis, edge);
            child.anchorMax = With(child.anchorMax, axis, edge);
            child.sizeDelta = With(child.sizeDelta, axis, size);
            child.anchoredPosition = With(child.anchoredPosition, axis, axis == 0 ? inset + size * pivot : -inset - size * (1f - pivot));
        }

        private static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        private static Vector2 With(Vector2 v, int axis, float value) => axis == 0 ? new Vector2(value, v.y) : new Vector2(v.x, value);
    }
}
