// Stand-in for the Unity engine's Transform and RectTransform: parent and children, sibling
// order, path lookup, and a RectTransform whose rect follows anchors, offsets and the parent's
// rect as in the engine (no rotation; scale is stored only).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        internal IReadOnlyList<Transform> Children => _children;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public int childCount => _children.Count;

        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (_parent == p)
            {
                return;
            }

            bool wasActive = gameObject.activeInHierarchy;
            var scene = gameObject.scene;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (p == null)
            {
                gameObject.Scene = scene;
            }

            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive)
            {
                gameObject.Activate();
            }
            else if (wasActive && !isActive)
            {
                gameObject.Deactivate();
            }
        }

        internal void ClearParent()
        {
            _parent = null;
        }

        public Transform GetChild(int index) => _children[index];

        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
            {
                return;
            }

            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>
        /// Follows a "a/b/c" path through children by name, inactive ones included.
        /// </summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current._children.FirstOrDefault(child => child.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>
        /// Position of this transform's origin in its parent's space; only UI rects are placed.
        /// </summary>
        internal virtual Vector2 OriginInParent => Vector2.zero;

        internal Vector2 WorldOrigin => OriginInParent + (_parent == null ? Vector2.zero : _parent.WorldOrigin);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>
        /// The rectangle in this transform's own space, with the pivot at the origin. A root or a
        /// child of a plain Transform is sized by sizeDelta alone.
        /// </summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(ParentRect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        internal override Vector2 OriginInParent
        {
            get
            {
                Rect parentRect = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return parentRect.min + Vector2.Scale(parentRect.size, anchor) + anchoredPosition;
            }
        }
    }
}
