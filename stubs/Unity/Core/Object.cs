// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject), written from the game's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        internal readonly int instanceId = ++nextId;
        internal bool destroyed, dying;
        string objName = "";
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => instanceId;

        static bool Null(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = Null(a), bn = Null(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Null(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o is null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => Null(this) ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!Null(obj)) Engine.ScheduleDestroy(obj, t); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneField = SceneManager.dontDestroyScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, (position, rotation));

        // Active (and enabled) components in creation order; prefabs are not in the scene.
        internal static IEnumerable<T> Live<T>() => Engine.Findable().SelectMany(g => g.components).OfType<T>()
            .Where(c => (c as Component).gameObject.activeInHierarchy && !(c is Behaviour b && !b.enabled)).OrderBy(c => (c as Object).instanceId);
        public static T FindObjectOfType<T>() where T : Object => Live<T>().FirstOrDefault();
        /// <summary>
        /// The sort argument is ignored, and results always come ordered by instance ID through
        /// Live, whereas Unity leaves them unsorted for FindObjectsSortMode.None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Live<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var s = (ScriptableObject)Activator.CreateInstance(type, true); s.name = type.Name; return s; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfField = true, prefab;
        internal Scene sceneField;
        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is accepted here, whereas Unity throws a UnityException when a tag that is
        /// not in the project's tag list is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here, whereas Unity only allows layers 0 through 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] types) : this(name, types.Any(t => t == typeof(RectTransform))) { foreach (var t in types) AddComponent(t); }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            sceneField = SceneManager.sceneForNewObjects;
            Engine.Register(this);
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObjectField = this; components.Add(transform);
        }

        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.sceneField;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent is null ? !prefab : transform.parent.gameObject.activeInHierarchy);
        internal bool IsPrefab => transform.root.gameObject.prefab;
        public void SetActive(bool value)
        {
            if (activeSelfField == value || destroyed) return;
            activeSelfField = value;
            Engine.Refresh(this);
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform();
                return transform;
            }
            foreach (var rc in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(rc.m_Type0) == null && !rc.m_Type0.IsAbstract) AddComponent(rc.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectField = this;
            components.Add(c);
            Engine.Added(c);
            return c;
        }
        void ReplaceTransform()
        {
            var old = transform; var rt = new RectTransform { gameObjectField = this };
            rt.CopyFrom(old);
            components[components.IndexOf(old)] = rt; transform = rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(l, includeInactive); return l.ToArray(); }
        void Collect<T>(List<T> l, bool inc)
        {
            if (!inc && !activeInHierarchy) return;
            l.AddRange(GetComponents<T>());
            foreach (var ch in transform.children.ToArray()) ch.gameObject.Collect(l, inc);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectField;
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField?.transform;
        public override string name { get => gameObjectField?.name; set { if (gameObjectField != null) gameObjectField.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        // engine bookkeeping: awake = Awake sent; live = enabled in an active object (OnEnable sent); started = Start sent
        internal bool awake, live, started;
        internal bool ShouldBeLive => !destroyed && !dying && gameObjectField != null && !gameObjectField.dying && gameObjectField.activeInHierarchy && (!(this is Behaviour b) || b.enabledField);
        internal virtual void OnLive(bool on) { }     // engine-side components (physics, audio) follow their state here
        internal virtual void AfterClone(Component source) { }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        public bool enabled { get => enabledField; set { if (enabledField == value) return; enabledField = value; if (gameObjectField != null) Engine.RefreshComponent(this); } }
        public bool isActiveAndEnabled => live;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
    }
}
