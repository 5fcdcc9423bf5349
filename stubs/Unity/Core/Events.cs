// Stand-in for UnityEngine.Events (UnityEvent, UnityAction) (Unity engine), written from the game's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal List<Delegate> calls = new();
        protected void Add(Delegate d) { if (d != null) calls.Add(d); }
        /// <summary>
        /// Only the last matching delegate is removed, whereas Unity's RemoveListener removes every
        /// registered call with the same target and method.
        /// </summary>
        protected void Remove(Delegate d) { int i = calls.LastIndexOf(d); if (i >= 0) calls.RemoveAt(i); }
        protected Delegate[] Snapshot() => calls.ToArray();
        // Instantiate gives each copy its own listener list.
        internal UnityEventBase Clone() { var c = (UnityEventBase)MemberwiseClone(); c.calls = new List<Delegate>(calls); return c; }
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Snapshot()) a(arg0); }
    }
}
