// Stand-in for the Unity UI package's selectable controls: Selectable (interactable, navigation
// and its up and down lookups, colours, target graphic, IsInteractable with parent CanvasGroups),
// Navigation, ColorBlock, Button with onClick, Toggle with isOn, and Scrollbar with value and size
// (its handle is not moved, as nothing is drawn).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }

        public Selectable selectOnUp { get; set; }

        public Selectable selectOnDown { get; set; }

        public Selectable selectOnLeft { get; set; }

        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f),
        };
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public bool interactable { get; set; } = true;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Graphic targetGraphic { get; set; }

        /// <summary>
        /// False when the control or any enabled CanvasGroup above it is not interactable.
        /// </summary>
        public virtual bool IsInteractable()
        {
            // Every call walks up all parent CanvasGroups; Unity stops the walk at a group set to
            // ignore parent groups, which the stub CanvasGroup cannot be.
            if (!interactable)
            {
                return false;
            }

            for (Transform current = transform; current != null; current = current.parent)
            {
                CanvasGroup group = current.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Up is always +y in root space here, where Unity turns the direction by this control's
        /// rotation.
        /// </summary>
        public Selectable FindSelectableOnUp() => FindSelectableOn(navigation.selectOnUp, 1f);

        public Selectable FindSelectableOnDown() => FindSelectableOn(navigation.selectOnDown, -1f);

        public virtual void Select()
        {
            if (EventSystem.current != null && !EventSystem.current.alreadySelecting)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>
        /// Empty here, so selecting changes no colours; Unity marks the control selected and runs
        /// its colour transition.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }

        /// <summary>
        /// Explicit navigation gives its own target; vertical or automatic navigation gives the
        /// active, interactable, navigable control under the same root that lies most nearly in
        /// the direction (+1 up, -1 down) from this control's edge, masks not counting; the other
        /// modes give nothing.
        /// </summary>
        private Selectable FindSelectableOn(Selectable explicitTarget, float direction)
        {
            if (navigation.mode == Navigation.Mode.Explicit)
            {
                return explicitTarget;
            }

            if ((navigation.mode & Navigation.Mode.Vertical) == 0)
            {
                return null;
            }

            Bounds own = RectTransformUtility.CalculateRelativeRectTransformBounds(transform.root, transform);
            Vector3 from = own.center + new Vector3(0f, direction * own.extents.y, 0f);
            Selectable best = null;
            float bestScore = 0f;
            // Only selectables under this control's root are searched; Unity searches every
            // enabled Selectable.
            foreach (Selectable candidate in transform.root.GetComponentsInChildren<Selectable>())
            {
                if (candidate == this || !candidate.isActiveAndEnabled || !candidate.IsInteractable() || candidate.navigation.mode == Navigation.Mode.None)
                {
                    continue;
                }

                Vector3 toCandidate = RectTransformUtility.CalculateRelativeRectTransformBounds(transform.root, candidate.transform).center - from;
                float along = toCandidate.y * direction;
                float score = along > 0f ? along / (toCandidate.x * toCandidate.x + toCandidate.y * toCandidate.y) : 0f;
                if (score > bestScore)
                {
                    best = candidate;
                    bestScore = score;
                }
            }

            return best;
        }
    }

    /// <summary>
    /// Nothing here ever invokes onClick; in Unity a pointer click or submit on an active,
    /// interactable button does.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;

        public Graphic graphic { get; set; }

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                {
                    return;
                }

                SetIsOnWithoutNotify(value);
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            _isOn = value;
            // This stub sets the alpha of graphic.color at once; Unity cross-fades the graphic's
            // renderer alpha and leaves graphic.color unchanged.
            if (graphic != null)
            {
                Color c = graphic.color;
                graphic.color = new Color(c.r, c.g, c.b, value ? 1f : 0f);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float _value;
        private float _size = 0.2f;

        public Direction direction { get; set; }

        public RectTransform handleRect { get; set; }

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get => _value;
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (clamped == _value)
                {
                    return;
                }

                SetValueWithoutNotify(clamped);
                onValueChanged.Invoke(_value);
            }
        }

        public float size
        {
            get => _size;
            set => _size = Mathf.Clamp01(value);
        }

        public void SetValueWithoutNotify(float input)
        {
            _value = Mathf.Clamp01(input);
        }
    }
}
