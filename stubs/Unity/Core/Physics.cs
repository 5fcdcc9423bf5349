// Stand-in for UnityEngine's 2D physics (Rigidbody2D, CircleCollider2D, BoxCollider2D, Collision2D, Physics2D), handed on to Aether.Physics2D; written from the game's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using nkast.Aether.Physics2D.Collision.Shapes;
using nkast.Aether.Physics2D.Common;
using nkast.Aether.Physics2D.Dynamics;
using nkast.Aether.Physics2D.Dynamics.Contacts;
using AV = nkast.Aether.Physics2D.Common.Vector2;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }

    public class Rigidbody2D : Component
    {
        internal Body body;
        float massField = 1, linDamp;
        bool kinematic, fixedRot;
        AV velSaved; float angSaved;
        internal Vector3 syncedPos; internal float syncedRot;

        public float gravityScale { get; set; } = 1;   // the world is top-down: there is no gravity
        public float mass { get => massField; set { massField = Math.Max(value, 0.0001f); Physics2D.UpdateMass(this); } }
        public float linearDamping { get => linDamp; set { linDamp = value; if (body != null) body.LinearDamping = value; } }
        public Vector2 linearVelocity
        {
            get { var v = body != null ? body.LinearVelocity : velSaved; return new Vector2(v.X, v.Y); }
            set { velSaved = new AV(value.x, value.y); if (body != null) { body.LinearVelocity = velSaved; body.Awake = true; } }
        }
        public float angularVelocity   // degrees per second
        {
            get => (body != null ? body.AngularVelocity : angSaved) * Mathf.Rad2Deg;
            set { angSaved = value * Mathf.Deg2Rad; if (body != null) { body.AngularVelocity = angSaved; body.Awake = true; } }
        }
        public bool isKinematic { get => kinematic; set { kinematic = value; if (body != null) { body.BodyType = value ? BodyType.Kinematic : BodyType.Dynamic; Physics2D.UpdateMass(this); } } }
        public bool freezeRotation { get => fixedRot; set { fixedRot = value; if (body != null) body.FixedRotation = value; } }
        public Vector2 position => body != null ? new Vector2(body.Position.X, body.Position.Y) : (Vector2)transform.position;
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (body == null || kinematic) return;
            var f = new AV(force.x, force.y);
            if (mode == ForceMode2D.Impulse) body.ApplyLinearImpulse(f); else body.ApplyForce(f);
            body.Awake = true;
        }
        internal void Apply()
        {
            body.BodyType = kinematic ? BodyType.Kinematic : BodyType.Dynamic;
            body.LinearDamping = linDamp; body.FixedRotation = fixedRot; body.IgnoreGravity = true;
            body.LinearVelocity = velSaved; body.AngularVelocity = angSaved;
        }
        internal void Save() { velSaved = body.LinearVelocity; angSaved = body.AngularVelocity; }
        internal override void OnLive(bool on) => Physics2D.SetLive(this, on);
        internal override void AfterClone(Component source) { body = null; }
    }

    public class Collider2D : Behaviour
    {
        internal Fixture fixture;
        internal Body ownBody;         // a static body when no Rigidbody2D carries this collider
        internal Rigidbody2D owner;
        internal bool dirty = true;
        internal Vector3 builtScale, syncedPos; internal float syncedRot;
        bool trigger;
        public bool isTrigger { get => trigger; set { trigger = value; dirty = true; } }
        internal virtual Shape MakeShape(Vector2 center, float angle, Vector3 scale) => null;
        internal virtual float Area(Vector3 scale) => 0;
        internal override void OnLive(bool on) => Physics2D.SetLive(this, on);
        internal override void AfterClone(Component source) { fixture = null; ownBody = null; owner = null; dirty = true; }
    }

    public class CircleCollider2D : Collider2D
    {
        float r = 0.5f;
        public float radius { get => r; set { r = value; dirty = true; } }
        float R(Vector3 s) => Math.Max(r * Math.Max(Math.Abs(s.x), Math.Abs(s.y)), 0.001f);
        internal override Shape MakeShape(Vector2 c, float angle, Vector3 scale) => new CircleShape(R(scale), 1) { Position = new AV(c.x, c.y) };
        internal override float Area(Vector3 scale) => MathF.PI * R(scale) * R(scale);
    }

    public class BoxCollider2D : Collider2D
    {
        Vector2 sz = Vector2.one;
        public Vector2 size { get => sz; set { sz = value; dirty = true; } }
        internal override Shape MakeShape(Vector2 c, float angle, Vector3 scale) =>
            new PolygonShape(PolygonTools.CreateRectangle(Math.Max(Math.Abs(sz.x * scale.x) / 2, 0.001f), Math.Max(Math.Abs(sz.y * scale.y) / 2, 0.001f), new AV(c.x, c.y), angle), 1);
        internal override float Area(Vector3 scale) => Math.Abs(sz.x * scale.x * sz.y * scale.y);
    }

    public class Collision2D
    {
        public Collider2D collider { get; internal set; }   // the other object's collider
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Vector2 relativeVelocity { get; internal set; }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
    }

    // One Aether world, no gravity, stepped at the fixed rate. Transforms moved by scripts move their bodies before each
    // step; bodies move their transforms after it. Contacts are collected during the step and sent as messages after it.
    public static class Physics2D
    {
        static World world;
        static readonly List<Rigidbody2D> bodies = new();
        static readonly List<Collider2D> colliders = new();
        static readonly List<(Collider2D a, Collider2D b, bool enter, Vector2 rel)> events = new();

        static World W
        {
            get
            {
                if (world != null) return world;
                world = new World(new AV(0, 0));
                world.ContactManager.BeginContact = c => { Record(c, true); return true; };
                world.ContactManager.EndContact = c => Record(c, false);
                return world;
            }
        }
        internal static void ResetWorld() { world = null; bodies.Clear(); colliders.Clear(); events.Clear(); }

        internal static void SetLive(Rigidbody2D rb, bool on)
        {
            if (on) { if (!bodies.Contains(rb)) bodies.Add(rb); if (!W.IsLocked) EnsureBody(rb); }
            else
            {
                bodies.Remove(rb);
                if (rb.body != null) { rb.Save(); W.Remove(rb.body); rb.body = null; }
            }
            foreach (var c in colliders) if (c.owner == rb || on) c.dirty = true;
        }
        internal static void SetLive(Collider2D c, bool on)
        {
            if (on) { if (!colliders.Contains(c)) colliders.Add(c); c.dirty = true; }
            else { colliders.Remove(c); Detach(c); }
        }
        static void Detach(Collider2D c)
        {
            if (c.fixture != null && c.ownBody == null && c.owner?.body != null) { c.owner.body.Remove(c.fixture); UpdateMass(c.owner); }
            if (c.ownBody != null) W.Remove(c.ownBody);
            c.fixture = null; c.ownBody = null; c.owner = null;
        }

        static float Z(Quaternion q) => q.eulerAngles.z * Mathf.Deg2Rad;
        static Rigidbody2D Carrier(Collider2D c) { var rb = c.gameObject.GetComponentInParent<Rigidbody2D>(); return rb != null && bodies.Contains(rb) ? rb : null; }
        static void Build(Collider2D c)
        {
            Detach(c);
            var rb = Carrier(c);
            var t = c.transform; var scale = t.lossyScale;
            Body body; Vector2 center = Vector2.zero; float angle = 0;
            if (rb != null)
            {
                EnsureBody(rb);
                body = rb.body;
                center = Quaternion.Inverse(rb.transform.rotation) * (t.position - rb.transform.position);
                angle = Z(t.rotation) - Z(rb.transform.rotation);
            }
            else
            {
                body = c.ownBody = W.CreateBody(new AV(t.position.x, t.position.y), Z(t.rotation), BodyType.Static);
                c.syncedPos = t.position; c.syncedRot = Z(t.rotation);
            }
            c.owner = rb;
            c.fixture = body.CreateFixture(c.MakeShape(center, angle, scale));
            c.fixture.IsSensor = c.isTrigger; c.fixture.Tag = c; c.fixture.Friction = 0.4f; c.fixture.Restitution = 0;
            c.builtScale = scale; c.dirty = false;
            if (rb != null) UpdateMass(rb);
        }
        static void EnsureBody(Rigidbody2D rb)
        {
            if (rb.body != null) return;
            var t = rb.transform;
            rb.body = W.CreateBody(new AV(t.position.x, t.position.y), Z(t.rotation), BodyType.Dynamic);
            rb.Apply();
            rb.syncedPos = t.position; rb.syncedRot = Z(t.rotation);
            UpdateMass(rb);
        }
        // The engine's mass is set, not computed from shapes: spread it over the fixtures as density.
        internal static void UpdateMass(Rigidbody2D rb)
        {
            var b = rb.body;
            if (b == null || b.BodyType != BodyType.Dynamic || W.IsLocked) return;
            float area = b.FixtureList.Where(f => !f.IsSensor).Sum(f => ((Collider2D)f.Tag).Area(((Collider2D)f.Tag).builtScale));
            foreach (var f in b.FixtureList) f.Shape.Density = f.IsSensor || area <= 0 ? 0 : rb.mass / area;
            b.ResetMassData();
            if (area <= 0) b.Mass = rb.mass;
        }
        static void Moved(Transform t, ref Vector3 pos, ref float rot, Body b)
        {
            if (t.position == pos && Math.Abs(Z(t.rotation) - rot) < 1e-5f) return;
            pos = t.position; rot = Z(t.rotation);
            b.SetTransform(new AV(pos.x, pos.y), rot); b.Awake = true;
        }
        internal static void Sync()
        {
            foreach (var rb in bodies.ToArray()) EnsureBody(rb);
            foreach (var c in colliders.ToArray())
                if (c.dirty || c.transform.lossyScale != c.builtScale || c.ownBody != null && Carrier(c) != null) Build(c);
                else if (c.ownBody != null) Moved(c.transform, ref c.syncedPos, ref c.syncedRot, c.ownBody);
            foreach (var rb in bodies) Moved(rb.transform, ref rb.syncedPos, ref rb.syncedRot, rb.body);
        }
        internal static void StepWorld(float dt)
        {
            Sync();
            if (world == null) return;
            world.Step(dt);
            foreach (var rb in bodies)
            {
                var t = rb.transform; var p = rb.body.Position;
                t.position = new Vector3(p.X, p.Y, t.position.z);
                var e = t.eulerAngles; t.rotation = Quaternion.Euler(e.x, e.y, rb.body.Rotation * Mathf.Rad2Deg);
                rb.syncedPos = t.position; rb.syncedRot = Z(t.rotation);
            }
            var list = events.ToArray(); events.Clear();
            foreach (var (a, b, enter, rel) in list)
            {
                if (a.destroyed || b.destroyed) continue;
                // Solid contacts produce only enter messages and nothing sends Stay messages,
                // whereas Unity also sends OnCollisionExit2D, OnCollisionStay2D and
                // OnTriggerStay2D.
                if (a.isTrigger || b.isTrigger)
                {
                    string m = enter ? "OnTriggerEnter2D" : "OnTriggerExit2D";
                    Send(a, m, b); Send(b, m, a);
                }
                else if (enter)
                {
                    Send(a, "OnCollisionEnter2D", new Collision2D { collider = b, relativeVelocity = rel });
                    Send(b, "OnCollisionEnter2D", new Collision2D { collider = a, relativeVelocity = -rel });
                }
            }
        }
        static void Record(Contact c, bool enter)
        {
            if (c.FixtureA?.Tag is Collider2D a && c.FixtureB?.Tag is Collider2D b)
            {
                AV va = c.FixtureA.Body.LinearVelocity, vb = c.FixtureB.Body.LinearVelocity;
                events.Add((a, b, enter, new Vector2(vb.X - va.X, vb.Y - va.Y)));
            }
        }
        // Messages go to the collider's object and, if different, to its rigidbody's object.
        static void Send(Collider2D self, string message, object arg)
        {
            var targets = new List<GameObject> { self.gameObject };
            if (self.owner != null && !self.owner.destroyed && self.owner.gameObject != self.gameObject) targets.Add(self.owner.gameObject);
            foreach (var go in targets)
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToArray())
                    if (mb.live) Engine.Send(mb, message, new[] { arg });
        }

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask)
        {
            Sync();
            var hit = new RaycastHit2D();
            if (world == null || (end - start).sqrMagnitude < 1e-12f) return hit;
            float best = 2;
            world.RayCast((f, p, n, frac) =>
            {
                if (!(f.Tag is Collider2D c) || (layerMask & (1 << c.gameObject.layer)) == 0) return -1;
                if (frac < best) { best = frac; hit = new RaycastHit2D { collider = c, point = new Vector2(p.X, p.Y) }; }
                return frac;
            }, new AV(start.x, start.y), new AV(end.x, end.y));
            return hit;
        }
    }
}
