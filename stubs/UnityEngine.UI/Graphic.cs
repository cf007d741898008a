// Stand-in for the Unity UI package's graphics: Graphic, MaskableGraphic, Image, RawImage and
// RectMask2D. Colours, textures and raycast flags are stored; nothing is drawn or clipped.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color
        {
            get => _color;
            set => _color = value;
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Texture2D texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// Marks a rect that clips its children when drawn; with nothing drawn it only marks it.
    /// </summary>
    public class RectMask2D : UIBehaviour
    {
    }
}
