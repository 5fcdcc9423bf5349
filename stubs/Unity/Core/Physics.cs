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
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }

    public class PhysicsMaterial2D : Object
    {
        public float friction = 0.4f, bounciness;
        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public class Rigidbody2D : Component
    {
        internal Body body;
        float massField = 1, linDamp, angDamp, gravity = 1;
        RigidbodyType2D type;
        RigidbodyConstraints2D cons;
        AV velSaved; float angSaved;
        internal Vector3 syncedPos; internal float syncedRot;
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public bool simulated { get; set; } = true;
        public bool useAutoMass { get; set; }

        public float mass { get => massField; set { massField = Math.Max(value, 0.0001f); Physics2D.UpdateMass(this); } }
        public float linearDamping { get => linDamp; set { linDamp = value; if (body != null) body.LinearDamping = value; } }
        public float angularDamping { get => angDamp; set { angDamp = value; if (body != null) body.AngularDamping = value; } }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public float gravityScale { get => gravity; set => gravity = value; }
        public Vector2 linearVelocity
        {
            get { var v = body != null ? body.LinearVelocity : velSaved; return new Vector2(v.X, v.Y); }
            set { var v = new AV(value.x, value.y); velSaved = v; if (body != null && type != RigidbodyType2D.Static) { body.LinearVelocity = v; body.Awake = true; } }
        }
        public Vector2 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float angularVelocity   // degrees per second, as in the engine
        {
            get => (body != null ? body.AngularVelocity : angSaved) * Mathf.Rad2Deg;
            set { angSaved = value * Mathf.Deg2Rad; if (body != null && type != RigidbodyType2D.Static) { body.AngularVelocity = angSaved; body.Awake = true; } }
        }
        public RigidbodyType2D bodyType { get => type; set { type = value; if (body != null) { body.BodyType = Physics2D.ToAether(value); Physics2D.UpdateMass(this); } } }
        public bool isKinematic { get => type == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public RigidbodyConstraints2D constraints { get => cons; set { cons = value; if (body != null) body.FixedRotation = (value & RigidbodyConstraints2D.FreezeRotation) != 0; } }
        public bool freezeRotation { get => (cons & RigidbodyConstraints2D.FreezeRotation) != 0; set => constraints = value ? cons | RigidbodyConstraints2D.FreezeRotation : cons & ~RigidbodyConstraints2D.FreezeRotation; }
        public Vector2 position
        {
            get => body != null ? new Vector2(body.Position.X, body.Position.Y) : (Vector2)transform.position;
            set { var p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); Physics2D.SyncToBody(this); }
        }
        public float rotation
        {
            get => body != null ? body.Rotation * Mathf.Rad2Deg : transform.eulerAngles.z;
            set { transform.rotation = Quaternion.Euler(0, 0, value); Physics2D.SyncToBody(this); }
        }
        public void MovePosition(Vector2 p) => position = p;
        public void MoveRotation(float angle) => rotation = angle;
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (body == null || type != RigidbodyType2D.Dynamic) return;
            var f = new AV(force.x, force.y);
            if (mode == ForceMode2D.Impulse) body.ApplyLinearImpulse(f); else body.ApplyForce(f);
            body.Awake = true;
        }
        public void AddForceAtPosition(Vector2 force, Vector2 pos, ForceMode2D mode = ForceMode2D.Force)
        {
            if (body == null || type != RigidbodyType2D.Dynamic) return;
            var f = new AV(force.x, force.y); var p = new AV(pos.x, pos.y);
            if (mode == ForceMode2D.Impulse) body.ApplyLinearImpulse(f, p); else body.ApplyForce(f, p);
        }
        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (body == null || type != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) body.ApplyAngularImpulse(torque); else body.ApplyTorque(torque);
        }
        public bool IsSleeping() => body != null && !body.Awake;
        public void Sleep() { if (body != null) body.Awake = false; }
        public void WakeUp() { if (body != null) body.Awake = true; }
        public bool IsAwake() => body != null && body.Awake;

        internal void Apply()
        {
            body.BodyType = Physics2D.ToAether(type);
            body.LinearDamping = linDamp; body.AngularDamping = angDamp;
            body.FixedRotation = (cons & RigidbodyConstraints2D.FreezeRotation) != 0;
            body.IsBullet = collisionDetectionMode == CollisionDetectionMode2D.Continuous;
            body.IgnoreGravity = true;
            if (type != RigidbodyType2D.Static) { body.LinearVelocity = velSaved; body.AngularVelocity = angSaved; }
        }
        internal void Save() { if (body != null) { velSaved = body.LinearVelocity; angSaved = body.AngularVelocity; } }
        internal override void OnLive(bool on) => Physics2D.SetLive(this, on);
        internal override void AfterClone(Component source) { body = null; }
    }

    public class Collider2D : Behaviour
    {
        internal Fixture fixture;
        internal Body ownBody;         // static body when no Rigidbody2D carries this collider
        internal Rigidbody2D owner;
        internal bool dirty = true;
        internal Vector3 builtScale; internal Vector3 syncedPos; internal float syncedRot;
        bool trigger; Vector2 off; PhysicsMaterial2D mat;
        public bool isTrigger { get => trigger; set { trigger = value; dirty = true; } }
        public Vector2 offset { get => off; set { off = value; dirty = true; } }
        public PhysicsMaterial2D sharedMaterial { get => mat; set { mat = value; dirty = true; } }
        public Rigidbody2D attachedRigidbody => owner;
        public Bounds bounds => new Bounds(transform.TransformPoint(off), Vector3.one);
        internal virtual Shape MakeShape(Vector2 center, float angle, Vector3 scale) => null;
        internal virtual float Area(Vector3 scale) => 0;
        internal override void OnLive(bool on) => Physics2D.SetLive(this, on);
        internal override void AfterClone(Component source) { fixture = null; ownBody = null; owner = null; dirty = true; }
        public bool OverlapPoint(Vector2 p) { Physics2D.Sync(); var a = new AV(p.x, p.y); return fixture != null && fixture.TestPoint(ref a); }
    }

    public class CircleCollider2D : Collider2D
    {
        float r = 0.5f;
        public float radius { get => r; set { r = value; dirty = true; } }
        static float S(Vector3 s) => Math.Max(Math.Abs(s.x), Math.Abs(s.y));
        internal override Shape MakeShape(Vector2 c, float angle, Vector3 scale) => new CircleShape(Math.Max(r * S(scale), 0.001f), 1) { Position = new AV(c.x, c.y) };
        internal override float Area(Vector3 scale) { float rr = r * S(scale); return MathF.PI * rr * rr; }
    }

    public class BoxCollider2D : Collider2D
    {
        Vector2 sz = Vector2.one; float edge;
        public Vector2 size { get => sz; set { sz = value; dirty = true; } }
        public float edgeRadius { get => edge; set { edge = value; dirty = true; } }
        internal override Shape MakeShape(Vector2 c, float angle, Vector3 scale)
        {
            float hx = Math.Max(Math.Abs(sz.x * scale.x) / 2, 0.001f), hy = Math.Max(Math.Abs(sz.y * scale.y) / 2, 0.001f);
            return new PolygonShape(PolygonTools.CreateRectangle(hx, hy, new AV(c.x, c.y), angle), 1);
        }
        internal override float Area(Vector3 scale) => Math.Abs(sz.x * scale.x * sz.y * scale.y);
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
    }

    public class Collision2D
    {
        public Collider2D collider { get; internal set; }        // the other collider
        public Collider2D otherCollider { get; internal set; }   // this object's collider
        public Rigidbody2D rigidbody => collider?.attachedRigidbody;
        public Rigidbody2D otherRigidbody => otherCollider?.attachedRigidbody;
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Vector2 relativeVelocity { get; internal set; }
        public ContactPoint2D[] contacts { get; internal set; } = Array.Empty<ContactPoint2D>();
        public int contactCount => contacts.Length;
        public ContactPoint2D GetContact(int i) => contacts[i];
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public float fraction { get; internal set; }
        public Rigidbody2D rigidbody => collider?.attachedRigidbody;
        public Transform transform => collider?.transform;
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }

    public static class Physics2D
    {
        static World world;
        static readonly List<Rigidbody2D> bodies = new();
        static readonly List<Collider2D> colliders = new();
        static readonly List<(Collider2D a, Collider2D b, bool enter, Vector2 rel, ContactPoint2D[] pts)> events = new();
        public static Vector2 gravity { get; set; } = Vector2.zero;
        public static bool queriesHitTriggers { get; set; } = true;
        public const int DefaultRaycastLayers = -5, AllLayers = -1;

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
        internal static BodyType ToAether(RigidbodyType2D t) => t == RigidbodyType2D.Dynamic ? BodyType.Dynamic : t == RigidbodyType2D.Kinematic ? BodyType.Kinematic : BodyType.Static;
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
            if (c.fixture != null && c.fixture.Body != null && c.ownBody == null && c.owner?.body != null) { c.owner.body.Remove(c.fixture); UpdateMass(c.owner); }
            if (c.ownBody != null) W.Remove(c.ownBody);
            c.fixture = null; c.ownBody = null; c.owner = null;
        }

        static float Z(Quaternion q) => q.eulerAngles.z * Mathf.Deg2Rad;
        static void Build(Collider2D c)
        {
            Detach(c);
            var rb = c.gameObject.GetComponentInParent<Rigidbody2D>();
            if (rb != null && !bodies.Contains(rb)) rb = null;
            var t = c.transform; var scale = t.lossyScale;
            Body body;
            Vector2 center; float angle;
            if (rb != null)
            {
                EnsureBody(rb);
                body = rb.body;
                var rt = rb.transform;
                center = Quaternion.Inverse(rt.rotation) * (t.TransformPoint(c.offset) - rt.position);
                angle = Z(t.rotation) - Z(rt.rotation);
            }
            else
            {
                body = c.ownBody = W.CreateBody(new AV(t.position.x, t.position.y), Z(t.rotation), BodyType.Static);
                body.Tag = c;
                center = Vector2.Scale(c.offset, scale); angle = 0;
                c.syncedPos = t.position; c.syncedRot = Z(t.rotation);
            }
            c.owner = rb;
            var fx = body.CreateFixture(c.MakeShape(center, angle, scale));
            fx.IsSensor = c.isTrigger; fx.Tag = c;
            var m = c.sharedMaterial ?? rb?.sharedMaterial;
            fx.Friction = m?.friction ?? 0.4f; fx.Restitution = m?.bounciness ?? 0f;
            c.fixture = fx; c.builtScale = scale; c.dirty = false;
            if (rb != null) UpdateMass(rb);
        }
        static void EnsureBody(Rigidbody2D rb)
        {
            if (rb.body != null) return;
            var t = rb.transform;
            rb.body = W.CreateBody(new AV(t.position.x, t.position.y), Z(t.rotation), ToAether(rb.bodyType));
            rb.body.Tag = rb;
            rb.Apply();
            rb.syncedPos = t.position; rb.syncedRot = Z(t.rotation);
            UpdateMass(rb);
        }
        // The engine's mass is set, not computed: spread it over the fixtures as density.
        internal static void UpdateMass(Rigidbody2D rb)
        {
            var b = rb.body;
            if (b == null || b.BodyType != BodyType.Dynamic || W.IsLocked) return;
            var fx = b.FixtureList.Where(f => !f.IsSensor).ToList();
            float area = fx.Sum(f => ((Collider2D)f.Tag).Area(((Collider2D)f.Tag).builtScale));
            foreach (var f in b.FixtureList) f.Shape.Density = f.IsSensor || area <= 0 ? 0 : rb.mass / area;
            b.ResetMassData();
            if (fx.Count == 0 || area <= 0) b.Mass = rb.mass;
        }
        internal static void SyncToBody(Rigidbody2D rb)
        {
            if (rb.body == null) return;
            var t = rb.transform;
            rb.body.SetTransform(new AV(t.position.x, t.position.y), Z(t.rotation));
            rb.body.Awake = true;
            rb.syncedPos = t.position; rb.syncedRot = Z(t.rotation);
        }
        // transform -> body for anything a script moved, and (re)attach changed colliders.
        internal static void Sync()
        {
            if (world == null && bodies.Count == 0 && colliders.Count == 0) return;
            foreach (var rb in bodies.ToArray()) if (rb.body == null) EnsureBody(rb);
            foreach (var c in colliders.ToArray())
            {
                if (c.dirty || c.fixture == null || c.transform.lossyScale != c.builtScale || c.ownBody != null && c.gameObject.GetComponentInParent<Rigidbody2D>() is { } r && bodies.Contains(r)) Build(c);
                else if (c.ownBody != null)
                {
                    var t = c.transform;
                    if (t.position != c.syncedPos || Math.Abs(Z(t.rotation) - c.syncedRot) > 1e-5f)
                    { c.ownBody.SetTransform(new AV(t.position.x, t.position.y), Z(t.rotation)); c.syncedPos = t.position; c.syncedRot = Z(t.rotation); }
                }
            }
            foreach (var rb in bodies)
            {
                var t = rb.transform;
                if (t.position != rb.syncedPos || Math.Abs(Z(t.rotation) - rb.syncedRot) > 1e-5f) SyncToBody(rb);
            }
        }
        internal static void StepWorld(float dt)
        {
            Sync();
            if (world == null) { Dispatch(); return; }
            world.Step(dt);
            foreach (var rb in bodies)
            {
                if (rb.body == null || rb.body.BodyType == BodyType.Static) continue;
                var t = rb.transform; var p = rb.body.Position;
                t.position = new Vector3(p.X, p.Y, t.position.z);
                var e = t.eulerAngles; t.rotation = Quaternion.Euler(e.x, e.y, rb.body.Rotation * Mathf.Rad2Deg);
                rb.syncedPos = t.position; rb.syncedRot = Z(t.rotation);
            }
            Dispatch();
        }

        static Vector2 V(AV v) => new Vector2(v.X, v.Y);
        static void Record(Contact c, bool enter)
        {
            if (!(c.FixtureA?.Tag is Collider2D a) || !(c.FixtureB?.Tag is Collider2D b)) return;
            var rel = V(c.FixtureB.Body.LinearVelocity) - V(c.FixtureA.Body.LinearVelocity);
            var pts = Array.Empty<ContactPoint2D>();
            if (enter && !c.FixtureA.IsSensor && !c.FixtureB.IsSensor)
            {
                c.GetWorldManifold(out var n, out var wp);
                pts = Enumerable.Range(0, c.Manifold.PointCount).Select(i => new ContactPoint2D { point = V(wp[i]), normal = V(n) }).ToArray();
            }
            events.Add((a, b, enter, rel, pts));
        }
        static void Dispatch()
        {
            var list = events.ToArray(); events.Clear();
            foreach (var (a, b, enter, rel, pts) in list)
            {
                bool trig = a.isTrigger || b.isTrigger;
                if (trig)
                {
                    string m = enter ? "OnTriggerEnter2D" : "OnTriggerExit2D";
                    Send(a, m, b); Send(b, m, a);
                }
                else if (enter)
                {
                    Send(a, "OnCollisionEnter2D", new Collision2D { collider = b, otherCollider = a, relativeVelocity = rel, contacts = pts.Select(p => new ContactPoint2D { point = p.point, normal = -p.normal, collider = b, otherCollider = a }).ToArray() });
                    Send(b, "OnCollisionEnter2D", new Collision2D { collider = a, otherCollider = b, relativeVelocity = -rel, contacts = pts.Select(p => new ContactPoint2D { point = p.point, normal = p.normal, collider = a, otherCollider = b }).ToArray() });
                }
                else
                {
                    Send(a, "OnCollisionExit2D", new Collision2D { collider = b, otherCollider = a, relativeVelocity = rel });
                    Send(b, "OnCollisionExit2D", new Collision2D { collider = a, otherCollider = b, relativeVelocity = -rel });
                }
            }
        }
        // Messages go to the collider's object and, if different, the rigidbody's object.
        static void Send(Collider2D self, string message, object arg)
        {
            if (self.destroyed || self.gameObject == null) return;
            var targets = new List<GameObject> { self.gameObject };
            if (self.owner != null && !self.owner.destroyed && self.owner.gameObject != self.gameObject) targets.Add(self.owner.gameObject);
            foreach (var go in targets)
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToArray())
                    if (mb.live) Engine.Send(mb, message, new[] { arg });
        }

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end) => Linecast(start, end, DefaultRaycastLayers);
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask)
        {
            Sync();
            var hit = new RaycastHit2D();
            if (world == null || (end - start).sqrMagnitude < 1e-12f) return hit;
            float best = 2;
            W.RayCast((f, p, n, frac) =>
            {
                if (!(f.Tag is Collider2D c) || (layerMask & (1 << c.gameObject.layer)) == 0 || f.IsSensor && !queriesHitTriggers) return -1;
                if (frac < best) { best = frac; hit = new RaycastHit2D { collider = c, point = V(p), normal = V(n), fraction = frac, distance = frac * (end - start).magnitude }; }
                return frac;
            }, new AV(start.x, start.y), new AV(end.x, end.y));
            return hit;
        }
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Linecast(origin, origin + direction.normalized * Math.Min(distance, 1e5f), layerMask);
    }
}
