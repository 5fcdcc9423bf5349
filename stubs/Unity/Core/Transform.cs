// Stand-in for UnityEngine's Transform and RectTransform (Unity engine), written from the game's callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new();
        internal Vector3 localPos, localScl = Vector3.one;
        internal Quaternion localRot = Quaternion.identity;
        internal Transform() { }

        internal virtual Vector3 LocalPos { get => localPos; set => localPos = value; }
        internal void CopyFrom(Transform o)
        {
            parentField = o.parentField; children.AddRange(o.children); localScl = o.localScl; localRot = o.localRot;
            foreach (var c in children) c.parentField = this;
            if (parentField != null) parentField.children[parentField.children.IndexOf(o)] = this;
            LocalPos = o.LocalPos;
        }

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (var t = p; t != null; t = t.parentField) if (t == this) throw new InvalidOperationException("SetParent would make a loop");
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            parentField?.children.Remove(this);
            parentField = p is null || p.destroyed ? null : p;
            parentField?.children.Add(this);
            if (parentField != null) gameObject.sceneField = parentField.gameObject.sceneField;
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                var ps = parentField == null ? Vector3.one : parentField.lossyScale;
                localScl = new Vector3(D(ws.x, ps.x), D(ws.y, ps.y), D(ws.z, ps.z));
            }
            Engine.Refresh(gameObject);
        }
        static float D(float a, float b) => b == 0 ? 0 : a / b;

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 position
        {
            get => parentField == null ? LocalPos : parentField.TransformPoint(LocalPos);
            set => LocalPos = parentField == null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? localRot : parentField.rotation * localRot;
            set => localRot = (parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the scales axis by axis and ignores any rotation between levels, unlike
        /// Unity, whose lossyScale comes from the full world matrix and so differs from this
        /// product when a rotated child sits under a parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => parentField == null ? localScl : Vector3.Scale(parentField.lossyScale, localScl);

        public Vector3 TransformPoint(Vector3 p) { var w = localRot * Vector3.Scale(localScl, p) + LocalPos; return parentField == null ? w : parentField.TransformPoint(w); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentField != null) p = parentField.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRot) * (p - LocalPos);
            return new Vector3(D(v.x, localScl.x), D(v.y, localScl.y), D(v.z, localScl.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void Translate(Vector3 t) => position += TransformDirection(t);
        static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized; float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }
        public void Rotate(Vector3 axis, float angle) => localRot = (localRot * AngleAxis(angle, axis)).normalized;
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    // Layout: a rect sits in its parent's rect by anchors, pivot, anchoredPosition and sizeDelta; a root rect's size is its sizeDelta.
    public class RectTransform : Transform
    {
        Vector2 anchored, size = new(100, 100);
        float z;
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        internal RectTransform() { }

        RectTransform ParentRect => parentField as RectTransform;
        Vector2 AnchorRef
        {
            get
            {
                if (ParentRect is not { } p) return Vector2.zero;
                var r = p.rect;
                return r.min + Vector2.Scale(r.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }
        internal override Vector3 LocalPos
        {
            get { var a = anchored + AnchorRef; return new Vector3(a.x, a.y, z); }
            set { anchored = (Vector2)value - AnchorRef; z = value.z; }
        }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Rect rect
        {
            get
            {
                var s = size + (ParentRect is { } p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) : Vector2.zero);
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }
        internal void CopyRect(RectTransform o) { anchored = o.anchored; size = o.size; z = o.z; anchorMin = o.anchorMin; anchorMax = o.anchorMax; pivot = o.pivot; }
    }

    public static class RectTransformUtility
    {
        // With no camera (screen-space overlay canvas) world units are screen pixels.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var w = cam == null ? (Vector3)screenPoint : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            Vector2 p = rect.InverseTransformPoint(w);
            var r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
    }
}
