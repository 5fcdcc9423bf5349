// Stand-in for UnityEngine's camera, rendering, audio and gizmos (state only; nothing is drawn or heard), written from the game's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public bool orthographic = true;
        public float orthographicSize = 5f, nearClipPlane = 0.3f;
        public static Camera main => Object.Live<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

        // Orthographic view on the 1080 x 1920 screen: screen pixels (z = distance along the view) <-> world,
        // honouring the camera's position, rotation and size.
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            // Maps as an orthographic camera even when orthographic is false, unlike Unity, which
            // then projects through the field of view.
            float h = orthographicSize, aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((p.x / Screen.width - 0.5f) * 2 * h * aspect, (p.y / Screen.height - 0.5f) * 2 * h, p.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            float h = orthographicSize, aspect = (float)Screen.width / Screen.height;
            var l = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            return new Vector3((l.x / (2 * h * aspect) + 0.5f) * Screen.width, (l.y / (2 * h) + 0.5f) * Screen.height, l.z);
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new();
        public Material() { }
        public Material(Material source) { if (source == null) return; name = source.name; foreach (var kv in source.props) props[kv.Key] = kv.Value; }
        public Color color { get => props.TryGetValue("_Color", out var c) ? (Color)c : Color.white; set => props["_Color"] = value; }
        public int GetInt(string n) => props.TryGetValue(n, out var v) && v is int i ? i : 0;
        public void SetInt(string n, int v) => props[n] = v;
    }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped and the sprite keeps only rect and a
        /// name, unlike Unity, where the created sprite reports its pivot and pixelsPerUnit back.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new() { rect = rect, name = texture?.name ?? "" };
    }

    public class Renderer : Component
    {
        Material mat;
        public bool enabled { get; set; } = true;
        public Material material { get => mat ??= new Material(); set => mat = value; }
        internal override void AfterClone(Component source) { if (mat != null) mat = new Material(mat); }   // each copy owns its material
    }
    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public float widthMultiplier { get; set; } = 1;
        internal override void AfterClone(Component source) { base.AfterClone(source); points = (Vector3[])points.Clone(); }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public class AudioClip : Object
    {
        int samples, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, samples = lengthSamples, frequency = frequency };
    }

    // Plays for its clip's length in unscaled time (forever when looping); nothing is heard.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, mute;
        public float volume = 1f, pitch = 1f;
        float playedAt = -1;
        readonly List<float> shots = new();
        static float Now => Time.unscaledTime;
        float End(AudioClip c, float from) => from + c.length / Math.Max(Math.Abs(pitch), 0.01f);
        public bool isPlaying
        {
            get
            {
                shots.RemoveAll(e => e <= Now);
                return live && (playedAt >= 0 && clip != null && (loop || Now < End(clip, playedAt)) || shots.Count > 0);
            }
        }
        public void Play() { if (live) playedAt = Now; }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (live && c != null) shots.Add(End(c, Now)); }
        public void Stop() { playedAt = -1; shots.Clear(); }
        internal override void OnLive(bool on) { if (!on) Stop(); }
        internal override void AfterClone(Component source) { Stop(); }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
