// Stand-in for the Unity UI package's event system: UIBehaviour as the base of UI components,
// EventSystem with the current selection (SetSelectedGameObject sends OnDeselect to the old
// object's handlers and OnSelect to the new one's), BaseEventData and the select handler
// interfaces. No input module: a host acts as the player through GameInput.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class BaseEventData
    {
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        private GameObject _selected;
        private bool _selecting;

        /// <summary>
        /// The most recently enabled event system, as in the engine.
        /// </summary>
        public static EventSystem current => Systems.LastOrDefault(s => s);

        public GameObject currentSelectedGameObject => _selected;

        internal bool alreadySelecting => _selecting;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData());

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            if (selected == _selected)
            {
                return;
            }

            _selecting = true;
            try
            {
                GameObject previous = _selected;
                _selected = selected;
                Send<IDeselectHandler>(previous, h => h.OnDeselect(pointer));
                Send<ISelectHandler>(selected, h => h.OnSelect(pointer));
            }
            finally
            {
                _selecting = false;
            }
        }

        /// <summary>
        /// Calls the handler on every active and enabled component of the object that has it.
        /// </summary>
        internal static void Send<T>(GameObject target, System.Action<T> call)
        {
            if (target == null)
            {
                return;
            }

            foreach (Component component in target.Components.ToList())
            {
                if (component is T handler && component && (component is not Behaviour b || b.isActiveAndEnabled))
                {
                    call(handler);
                }
            }
        }

        private void OnEnable()
        {
            Systems.Remove(this);
            Systems.Add(this);
        }

        private void OnDisable()
        {
            Systems.Remove(this);
        }
    }
}
