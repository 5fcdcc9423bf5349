// Stand-in for UnityEngine's camera, rendering, audio and gizmos (state only; nothing is drawn or heard), written from the game's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public bool orthographic = true;
        public float orthographicSize = 5f, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.SolidColor;
        public int cullingMask = -1;
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera current => main;
        public float aspect => (float)Screen.width / Screen.height;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        float HalfH => orthographic ? orthographicSize : MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);

        // Orthographic: screen (pixels, z = distance along the view) <-> world, honouring position, rotation and size.
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / Screen.width, p.y / Screen.height, p.z));
        public Vector3 WorldToScreenPoint(Vector3 w) { var v = WorldToViewportPoint(w); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = HalfH * (orthographic ? 1 : v.z);
            var local = new Vector3((v.x - 0.5f) * 2 * h * aspect, (v.y - 0.5f) * 2 * h, v.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToViewportPoint(Vector3 w)
        {
            var l = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            float h = HalfH * (orthographic ? 1 : l.z);
            return new Vector3(l.x / (2 * h * aspect) + 0.5f, l.y / (2 * h) + 0.5f, l.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / Screen.width, p.y / Screen.height, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new();
        public Shader shader { get; set; }
        public Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { if (source == null) return; shader = source.shader; name = source.name; foreach (var kv in source.props) props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => props["_MainTex"] = value; }
        public int renderQueue { get; set; } = 2000;
        T Get<T>(string n, T d) => props.TryGetValue(n, out var v) && v is T t ? t : d;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetColor(string n, Color c) => props[n] = c;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetFloat(string n, float v) => props[n] = v;
        public int GetInt(string n) => Get(n, 0);
        public void SetInt(string n, int v) => props[n] = v;
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture => new Texture2D(4, 4);
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

    [Serializable]
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    public class Renderer : Component
    {
        bool on = true;
        Material mat;
        public bool enabled { get => on; set => on = value; }
        public bool isVisible => on && live;
        public Material sharedMaterial { get => mat; set => mat = value; }
        // As in the engine, .material gives this renderer its own copy.
        bool own;
        public Material material { get { if (!own) { mat = mat != null ? new Material(mat) : new Material((Shader)null); own = true; } return mat; } set { mat = value; own = true; } }
        public Material[] materials { get => new[] { material }; set => material = value.FirstOrDefault(); }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        internal override void AfterClone(Component source) { own = false; }
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] ps) { positionCount = ps.Length; ps.CopyTo(points, 0); }
        public int GetPositions(Vector3[] ps) { int n = Math.Min(ps.Length, points.Length); Array.Copy(points, ps, n); return n; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        internal override void AfterClone(Component source) { base.AfterClone(source); points = (Vector3[])points.Clone(); }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public bool loadInBackground => false;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    // Plays for the clip's length in (unscaled) time; nothing is heard.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, mute, playOnAwake = true, bypassEffects;
        public float volume = 1f, pitch = 1f, spatialBlend, panStereo;
        public int priority = 128;
        float started = -1, pausedAt = -1;
        readonly List<float> shots = new();
        float Dur(AudioClip c) => c == null ? 0 : c.length / Math.Max(Math.Abs(pitch), 0.01f);
        float Now => Time.unscaledTime;
        bool MainPlaying => started >= 0 && pausedAt < 0 && clip != null && (loop || Now - started < Dur(clip));
        public bool isPlaying { get { shots.RemoveAll(e => e <= Now); return live && (MainPlaying || shots.Count > 0); } }
        public float time
        {
            get { if (started < 0 || clip == null || clip.length <= 0) return 0; float t = ((pausedAt >= 0 ? pausedAt : Now) - started) * Math.Abs(pitch); return loop ? t % clip.length : Math.Min(t, clip.length); }
            set { started = Now - value / Math.Max(Math.Abs(pitch), 0.01f); }
        }
        public void Play() { if (!live) return; started = Now; pausedAt = -1; }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { if (live) { started = Now + delay; pausedAt = -1; } }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (live && c != null) shots.Add(Now + Dur(c)); }
        public void Stop() { started = -1; pausedAt = -1; shots.Clear(); }
        public void Pause() { if (MainPlaying) pausedAt = Now; }
        public void UnPause() { if (pausedAt >= 0) { started += Now - pausedAt; pausedAt = -1; } }
        internal override void OnLive(bool on) { if (on) { if (playOnAwake && clip != null) Play(); } else Stop(); }
        internal override void AfterClone(Component source) { started = pausedAt = -1; shots.Clear(); }
    }
    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
