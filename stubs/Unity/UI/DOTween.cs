// Stand-in for DOTween (DG.Tweening), written from the game's callers: tweens advanced each frame from Engine.AfterUpdate.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InBack, OutBack, InOutBack, InElastic, OutElastic, InBounce, OutBounce, InOutBounce }
    public enum LoopType { Restart, Yoyo }
    public delegate void TweenCallback();

    public class Tween
    {
        internal object target;
        internal Func<Action<float>> begin;   // captures the start value when the tween first runs; returns the setter for an eased position
        Action<float> apply;
        internal float duration, elapsed;
        int loops = 1;
        LoopType loopType;
        Ease ease = Ease.OutQuad;
        float amplitude = 1.70158f, period;
        TweenCallback onComplete;
        internal bool killed;

        public Tween SetEase(Ease ease, float amplitude = 1.70158f, float period = 0) { this.ease = ease; this.amplitude = amplitude; this.period = period; return this; }
        public Tween SetLoops(int loops, LoopType loopType = LoopType.Restart) { this.loops = loops == 0 ? 1 : loops; this.loopType = loopType; return this; }
        public Tween OnComplete(TweenCallback action) { onComplete = action; return this; }
        public void Kill(bool complete = false)
        {
            if (killed) return;
            // Kill(true) always jumps to eased position 1. DOTween's complete goes to the end of
            // the last loop instead, so a Yoyo tween with an even loop count ends on its start
            // value there, as Advance does here.
            if (complete) { Apply(1); }
            killed = true;
            if (complete) onComplete?.Invoke();
        }

        void Apply(float position)
        {
            apply ??= begin();
            apply(Evaluate(ease, position, amplitude, period));
        }

        internal void Advance(float dt)
        {
            if (target is UnityEngine.Object o && o == null) { killed = true; return; }
            elapsed += dt;
            bool done = duration <= 0 || loops > 0 && elapsed >= duration * loops;
            int loop = done ? Math.Max(loops, 1) - 1 : (int)(elapsed / duration);
            float pos = done ? 1 : (elapsed - loop * duration) / duration;
            Apply(loopType == LoopType.Yoyo && loop % 2 == 1 ? 1 - pos : pos);
            if (done) { killed = true; onComplete?.Invoke(); }
        }

        internal static float Evaluate(Ease e, float t, float a, float p)
        {
            const float PI = MathF.PI;
            switch (e)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1 - MathF.Cos(t * PI / 2);
                case Ease.OutSine: return MathF.Sin(t * PI / 2);
                case Ease.InOutSine: return -(MathF.Cos(PI * t) - 1) / 2;
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t);
                case Ease.InBack: return t * t * ((a + 1) * t - a);
                case Ease.OutBack: t -= 1; return t * t * ((a + 1) * t + a) + 1;
                case Ease.InOutBack:
                    a *= 1.525f; t *= 2;
                    if (t < 1) return t * t * ((a + 1) * t - a) / 2;
                    t -= 2; return (t * t * ((a + 1) * t + a) + 2) / 2;
                case Ease.InElastic: return 1 - Evaluate(Ease.OutElastic, 1 - t, a, p);
                case Ease.OutElastic:
                    if (t <= 0 || t >= 1) return t <= 0 ? 0 : 1;
                    if (p <= 0) p = 0.3f;
                    float s;
                    if (a < 1) { a = 1; s = p / 4; } else s = p / (2 * PI) * MathF.Asin(1 / a);
                    return a * MathF.Pow(2, -10 * t) * MathF.Sin((t - s) * 2 * PI / p) + 1;
                case Ease.InBounce: return 1 - Bounce(1 - t);
                case Ease.OutBounce: return Bounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1 - Bounce(1 - 2 * t)) / 2 : Bounce(2 * t - 1) / 2 + 0.5f;
                default: return 1 - (1 - t) * (1 - t); // OutQuad, the default ease
            }
        }

        static float Bounce(float t)
        {
            const float n = 7.5625f, d = 2.75f;
            if (t < 1 / d) return n * t * t;
            if (t < 2 / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d; return n * t * t + 0.984375f;
        }
    }

    public static class DOTween
    {
        static readonly List<Tween> tweens = new List<Tween>();
        static bool hooked;

        internal static Tween Add(object target, float duration, Func<Action<float>> begin)
        {
            if (!hooked) { hooked = true; Engine.AfterUpdate += Update; }
            var t = new Tween { target = target, duration = duration, begin = begin };
            tweens.Add(t);
            return t;
        }

        static void Update()
        {
            foreach (var t in tweens.ToArray())
            {
                if (t.killed) continue;
                try { t.Advance(Time.deltaTime); }
                catch (Exception e) { t.killed = true; Debug.LogException(e); }
            }
            tweens.RemoveAll(t => t.killed);
        }

        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (var t in tweens.ToArray())
                if (!t.killed && t.target != null && ReferenceEquals(t.target, targetOrId)) { t.Kill(complete); n++; }
            return n;
        }

        static float Mix(float a, float b, float t) => a + (b - a) * t;
        static Color Mix(Color a, Color b, float t) => new Color(Mix(a.r, b.r, t), Mix(a.g, b.g, t), Mix(a.b, b.b, t), Mix(a.a, b.a, t));

        internal static Tween Float(object target, Func<float> get, Action<float> set, float to, float d) =>
            Add(target, d, () => { float from = get(); return e => set(Mix(from, to, e)); });
        internal static Tween Vector(object target, Func<Vector3> get, Action<Vector3> set, Vector3 to, float d) =>
            Add(target, d, () => { var from = get(); return e => set(Vector3.LerpUnclamped(from, to, e)); });
        internal static Tween Colour(object target, Func<Color> get, Action<Color> set, Color to, float d) =>
            Add(target, d, () => { var from = get(); return e => set(Mix(from, to, e)); });
    }

    public static class ShortcutExtensions
    {
        public static Tween DOScale(this Transform t, float to, float duration) => t.DOScale(new Vector3(to, to, to), duration);
        public static Tween DOScale(this Transform t, Vector3 to, float duration) => DOTween.Vector(t, () => t.localScale, v => t.localScale = v, to, duration);
        public static Tween DOScaleY(this Transform t, float to, float duration) =>
            DOTween.Float(t, () => t.localScale.y, y => { var s = t.localScale; s.y = y; t.localScale = s; }, to, duration);
        public static Tween DOMove(this Transform t, Vector3 to, float duration) => DOTween.Vector(t, () => t.position, v => t.position = v, to, duration);
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static Tween DOFade(this Graphic g, float to, float duration) =>
            DOTween.Float(g, () => g.color.a, a => { var c = g.color; c.a = a; g.color = c; }, to, duration);
        public static Tween DOColor(this Graphic g, Color to, float duration) => DOTween.Colour(g, () => g.color, c => g.color = c, to, duration);
        public static Tween DOFillAmount(this Image i, float to, float duration) => DOTween.Float(i, () => i.fillAmount, f => i.fillAmount = f, to, duration);
        public static Tween DOFade(this CanvasGroup g, float to, float duration) => DOTween.Float(g, () => g.alpha, a => g.alpha = a, to, duration);
        public static Tween DOFade(this AudioSource s, float to, float duration) => DOTween.Float(s, () => s.volume, v => s.volume = v, to, duration);
        public static Tween DOOrthoSize(this Camera c, float to, float duration) => DOTween.Float(c, () => c.orthographicSize, v => c.orthographicSize = v, to, duration);
    }
}
