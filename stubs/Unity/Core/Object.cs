// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject), written from the game's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId;
        internal readonly int instanceId = ++nextId;
        internal bool destroyed, dying;
        string objName = "";
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        internal bool IsAlive => !destroyed;

        static bool Null(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = Null(a), bn = Null(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Null(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o is null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => Null(this) ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!Null(obj)) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!Null(obj)) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go = go.transform.root.gameObject;
            go.SetScene(SceneManager.dontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null);

        static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
                return Engine.Findable().Where(g => includeInactive || g.activeInHierarchy).OfType<T>();
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T))) return ScriptableObject.all.Where(s => !s.destroyed).OfType<T>();
            return Engine.Findable().SelectMany(g => g.components).OfType<T>()
                .Where(c => includeInactive || (c as Component).gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))
                .OrderBy(c => c.instanceId);
        }
        public static T FindObjectOfType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Live<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inc) where T : Object => Live<T>(inc == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inc) where T : Object => Live<T>(inc == FindObjectsInactive.Include).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live<T>(includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inc, FindObjectsSortMode sort) where T : Object => Live<T>(inc == FindObjectsInactive.Include).ToArray();
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> all = new();
        public ScriptableObject() { all.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject, new() { var s = new T(); s.name = typeof(T).Name; return s; }
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfField = true, prefab;
        internal Scene sceneField;
        public Transform transform { get; internal set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] types) : this(name, false, types) { }
        internal GameObject(string name, bool rect, Type[] types)
        {
            this.name = name;
            sceneField = SceneManager.sceneForNewObjects;
            Engine.Register(this);
            bool isRect = rect || types != null && types.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            var tr = isRect ? new RectTransform() : new Transform();
            transform = tr; tr.gameObjectField = this; components.Add(tr);
            if (types != null) foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.sceneField;
        internal void SetScene(Scene s) { sceneField = s; }
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent is null ? !prefab : transform.parent.gameObject.activeInHierarchy);
        internal bool IsPrefab => transform.root.gameObject.prefab;
        public bool isStatic { get; set; }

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
            if (type.IsAbstract) throw new ArgumentException("Cannot add abstract component " + type.Name);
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
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var c = GetComponent(type); if (c != null) return c;
            foreach (var ch in transform.children) { c = ch.gameObject.GetComponentInChildren(type, includeInactive); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); CollectChildren(l, includeInactive); return l.ToArray(); }
        internal void CollectChildren<T>(List<T> l, bool inc)
        {
            if (!inc && !activeInHierarchy) return;
            l.AddRange(GetComponents<T>());
            foreach (var ch in transform.children.ToArray()) ch.gameObject.CollectChildren(l, inc);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) l.AddRange(t.gameObject.GetComponents<T>());
            return l.ToArray();
        }

        public void SendMessage(string method, object value = null) { foreach (var b in components.OfType<MonoBehaviour>().ToArray()) Engine.Send(b, method, value == null ? null : new[] { value }); }
        public void BroadcastMessage(string method, object value = null) { SendMessage(method, value); foreach (var ch in transform.children.ToArray()) ch.gameObject.BroadcastMessage(method, value); }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var r in Engine.Findable().Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == parts[0]))
                { var t = r.transform.Find(parts[1]); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            return Engine.Findable().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => Engine.Findable().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.Findable().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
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
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> l) => gameObject.GetComponents(l);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null) => gameObject.SendMessage(method, value);
        public void BroadcastMessage(string method, object value = null) => gameObject.BroadcastMessage(method, value);

        // engine bookkeeping: awake = Awake sent; live = enabled and active (OnEnable sent)
        internal bool awake, live, started;
        internal bool ShouldBeLive => !destroyed && !dying && gameObjectField != null && !gameObjectField.dying && gameObjectField.activeInHierarchy && !gameObjectField.IsPrefab && (!(this is Behaviour b) || b.enabledField);
        internal virtual void OnLive(bool on) { }     // engine-side components (physics, audio) hook here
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
        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy || destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Engine.FindMethod(GetType(), methodName, 0).Invoke(this, null));
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Coroutine.all.ToArray()) if (c.owner == this && c.root == routine) c.Stop(); }
        public void StopAllCoroutines() => Coroutine.StopAll(this);

        public void Invoke(string methodName, float time) => Coroutine.Start(this, InvokeRoutine(methodName, time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Coroutine.Start(this, InvokeRoutine(methodName, time, repeatRate));
        public void CancelInvoke() { foreach (var c in Coroutine.all.ToArray()) if (c.owner == this && c.invokeName != null) c.Stop(); }
        public void CancelInvoke(string methodName) { foreach (var c in Coroutine.all.ToArray()) if (c.owner == this && c.invokeName == methodName) c.Stop(); }
        public bool IsInvoking(string methodName) => Coroutine.all.Any(c => c.owner == this && c.invokeName == methodName && !c.done);
        IEnumerator InvokeRoutine(string m, float t, float rep)
        {
            Coroutine.current.invokeName = m;
            if (t > 0) yield return new WaitForSeconds(t);
            do { Engine.Send(this, m, null); if (rep >= 0) yield return rep > 0 ? new WaitForSeconds(rep) : null; } while (rep >= 0);
        }
    }
}
