// Stand-in for UnityEngine.EventSystems (EventTrigger, pointer event data), written from the game's callers; the device console delivers the pointer events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, BeginDrag, EndDrag }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
    }

    public class EventTrigger : MonoBehaviour
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] List<Entry> m_Delegates = new List<Entry>();
        public List<Entry> triggers { get => m_Delegates; set => m_Delegates = value; }

        internal bool Listens(EventTriggerType id) => m_Delegates.Exists(e => e.eventID == id);

        /// <summary>
        /// The device console calls this on every active trigger that listens for the type,
        /// wherever the pointer is. Unity's EventSystem sends pointer events only to the object its
        /// raycast hits.
        /// </summary>
        internal void Send(EventTriggerType id, BaseEventData data)
        {
            foreach (var e in m_Delegates.ToArray())
                if (e.eventID == id) e.callback.Invoke(data);
        }
    }
}
