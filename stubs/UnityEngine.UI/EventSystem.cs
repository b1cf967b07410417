// Stand-in for UnityEngine.EventSystems: the EventSystem that holds the current selection (the
// first enabled one is current) and tells selectables when they gain or lose it, and the event
// data passed to their handlers.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public enum MoveDirection
    {
        Left = 0,
        Up = 1,
        Right = 2,
        Down = 3,
        None = 4,
    }

    public class BaseEventData : Il2CppSystem.Object
    {
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public EventSystem eventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public MoveDirection moveDir { get; set; } = MoveDirection.None;
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new();

        private GameObject m_CurrentSelected;

        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        public GameObject currentSelectedGameObject => m_CurrentSelected != null ? m_CurrentSelected : null;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>The old selection's selectables get OnDeselect, the new one's OnSelect.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            GameObject previous = currentSelectedGameObject;
            if (previous == selected) return;
            m_CurrentSelected = selected;
            // Only Selectable components are told of the change here, whether enabled or not,
            // unlike Unity, whose EventSystem sends deselect and select through ExecuteEvents to
            // every active and enabled component that handles those events.
            if (previous != null)
                foreach (Selectable selectable in previous.GetComponents<Selectable>()) selectable.OnDeselect(pointer);
            if (selected != null)
                foreach (Selectable selectable in selected.GetComponents<Selectable>()) selectable.OnSelect(pointer);
        }

        private void OnEnable()
        {
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        private void OnDisable()
        {
            s_Systems.Remove(this);
        }
    }
}
