// Stand-in for UnityEngine's Transform and RectTransform (Unity engine), written from the game's callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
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
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool hasChanged { get; set; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            for (var t = p; t != null; t = t.parentField) if (t == this) throw new InvalidOperationException("SetParent would make a loop");
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            parentField?.children.Remove(this);
            parentField = p is null || p.destroyed ? null : p;
            parentField?.children.Add(this);
            if (parentField != null) gameObject.SetScene(parentField.gameObject.sceneField);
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
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }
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
        public Vector3 lossyScale => parentField == null ? localScl : Vector3.Scale(parentField.lossyScale, localScl);
        public Vector3 right { get => rotation * Vector3.right; set => rotation = FromTo(Vector3.right, value) * rotation; }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = FromTo(Vector3.up, value) * rotation; }
        public Vector3 forward => rotation * Vector3.forward;
        Quaternion FromTo(Vector3 localAxis, Vector3 to)
        {
            var from = rotation * localAxis; to = to.normalized;
            var ax = Vector3.Cross(from, to);
            if (ax.sqrMagnitude < 1e-12f) return Vector3.Dot(from, to) > 0 ? Quaternion.identity : Quaternion.AngleAxis(180, Vector3.forward);
            return Quaternion.AngleAxis(Vector3.Angle(from, to), ax);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localRot = r; LocalPos = p; }

        public Vector3 TransformPoint(Vector3 p) { var w = localRot * Vector3.Scale(localScl, p) + LocalPos; return parentField == null ? w : parentField.TransformPoint(w); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentField != null) p = parentField.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRot) * (p - LocalPos);
            return new Vector3(D(v.x, localScl.x), D(v.y, localScl.y), D(v.z, localScl.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

        public void Translate(Vector3 t, Space space = Space.Self) { if (space == Space.World) position += t; else position += TransformDirection(t); }
        public void Translate(float x, float y, float z, Space space = Space.Self) => Translate(new Vector3(x, y, z), space);
        public void Translate(Vector3 t, Transform relativeTo) { position += relativeTo ? relativeTo.TransformDirection(t) : t; }
        public void Rotate(Vector3 euler, Space space = Space.Self)
        {
            var q = Quaternion.Euler(euler);
            if (space == Space.Self) localRot = (localRot * q).normalized; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space space = Space.Self) => Rotate(new Vector3(x, y, z), space);
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self)
        {
            if (space == Space.Self) localRot = (localRot * Quaternion.AngleAxis(angle, axis)).normalized;
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 target)
        {
            var f = (target - position).normalized; if (f.sqrMagnitude < 1e-12f) return;
            var yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; var pitch = -Mathf.Asin(f.y) * Mathf.Rad2Deg;
            rotation = Quaternion.Euler(pitch, yaw, 0);
        }
        public void LookAt(Transform target) => LookAt(target.position);

        public Transform Find(string n)
        {
            var parts = n.Split('/');
            var t = this;
            foreach (var part in parts)
            {
                Transform next = null;
                foreach (var c in t.children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null; t = next;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentField) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parentField == null ? 0 : parentField.children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (parentField == null) return; var l = parentField.children; l.Remove(this); l.Insert(Math.Clamp(i, 0, l.Count), this); }
        public void SetAsLastSibling() { if (parentField != null) SetSiblingIndex(parentField.children.Count); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }
    }

    public class RectTransform : Transform
    {
        Vector2 anchored, size = new Vector2(100, 100);
        float z;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        internal RectTransform() { }

        RectTransform ParentRect => parentField as RectTransform;
        Vector2 AnchorRef
        {
            get
            {
                var p = ParentRect; if (p == null) return Vector2.zero;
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
        public Vector3 anchoredPosition3D { get => new Vector3(anchored.x, anchored.y, z); set { anchored = value; z = value.z; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Rect rect
        {
            get
            {
                var p = ParentRect;
                var s = size + (p == null ? Vector2.zero : Vector2.Scale(p.rect.size, anchorMax - anchorMin));
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(size, pivot);
            set { var d = value - offsetMin; size -= d; anchored += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(size, Vector2.one - pivot);
            set { var d = value - offsetMax; size += d; anchored += Vector2.Scale(d, pivot); }
        }
        public enum Axis { Horizontal, Vertical }
        public void SetSizeWithCurrentAnchors(Axis axis, float s)
        {
            var p = ParentRect; var ps = p == null ? Vector2.zero : Vector2.Scale(p.rect.size, anchorMax - anchorMin);
            int i = (int)axis; var sd = size; sd[i] = s - ps[i]; size = sd;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        internal void CopyRect(RectTransform o) { anchored = o.anchored; size = o.size; z = o.z; anchorMin = o.anchorMin; anchorMax = o.anchorMax; pivot = o.pivot; }
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay canvases (cam == null) place world units at screen pixels.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 w = cam == null ? (Vector3)screenPoint : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            localPoint = rect.InverseTransformPoint(w);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p);
            var r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
