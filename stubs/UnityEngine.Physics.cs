// Stand-in for the Unity engine's physics module: box/sphere/capsule colliders tested by exact
// ray and overlap queries (shapes computed from the transform at query time), and a Rigidbody
// that keeps mass and velocities and moves by them each frame (no gravity, no collision response).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        // Every collider ever made; destroyed ones are dropped when a query meets them.
        internal static readonly List<Collider> All = new();
        protected Collider() { All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }

        // Ray (unit direction) against the shape grown by `grow`; no hit when it starts inside.
        internal abstract bool Ray(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n);
        internal abstract Vector3 Closest(Vector3 p);

        internal static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        internal static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // Segment a-b swept by radius r (sphere when a == b, capsule otherwise).
        internal static bool RayRound(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.MaxValue; n = default;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
            RaySphere(o, d, a, r, ref t, ref n); RaySphere(o, d, b, r, ref t, ref n);
            Vector3 ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, oc = o - a, dp = d - u * Vector3.Dot(d, u), op = oc - u * Vector3.Dot(oc, u);
                float A = dp.sqrMagnitude, B = Vector3.Dot(op, dp), disc = B * B - A * (op.sqrMagnitude - r * r);
                if (A > 1e-12f && disc >= 0)
                {
                    float tc = (-B - Mathf.Sqrt(disc)) / A, s = Vector3.Dot(oc + d * tc, u);
                    if (tc >= 0 && s >= 0 && s <= len && tc < t) { t = tc; n = (op + dp * tc) / r; }
                }
            }
            return t < float.MaxValue;
        }

        static void RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, ref float t, ref Vector3 n)
        {
            Vector3 m = o - c; float b = Vector3.Dot(m, d), disc = b * b - (m.sqrMagnitude - r * r);
            if (disc < 0) return;
            float ts = -b - Mathf.Sqrt(disc);
            if (ts >= 0 && ts < t) { t = ts; n = (m + d * ts) / r; }
        }

        internal static Vector3 ClosestRound(Vector3 p, Vector3 a, Vector3 b, float r)
        {
            Vector3 q = OnSegment(p, a, b), v = p - q;
            return v.sqrMagnitude <= r * r ? p : q + v.normalized * r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Box frame: rotation only, so distances stay world distances; scale goes into the extents.
        void Frame(out Vector3 p, out Quaternion q, out Vector3 half)
        {
            Vector3 s = transform.lossyScale; q = transform.rotation;
            p = transform.position + q * Vector3.Scale(center, s); half = Abs(Vector3.Scale(size, s)) * .5f;
        }

        /// <summary>
        /// Computed even when the collider is disabled or its object inactive, whereas Unity then
        /// reports empty bounds.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Frame(out var p, out var q, out var h);
                return new Bounds(p, (Abs(q * new Vector3(h.x, 0, 0)) + Abs(q * new Vector3(0, h.y, 0)) + Abs(q * new Vector3(0, 0, h.z))) * 2);
            }
        }

        internal override bool Ray(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n)
        {
            Frame(out var p, out var q, out var h);
            var inv = Quaternion.Inverse(q); Vector3 lo = inv * (o - p), ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            t = 0; n = default;
            for (int i = 0; i < 3; i++)
            {
                float oi = At(lo, i), di = At(ld, i), hi = At(h, i) + grow;
                if (Mathf.Abs(di) < 1e-9f) { if (Mathf.Abs(oi) > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; sign = di > 0 ? -1 : 1; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0) return false; // behind, or starting inside
            t = tmin; n = q * (Axis(axis) * sign);
            return true;
        }

        internal override Vector3 Closest(Vector3 w)
        {
            Frame(out var p, out var q, out var h);
            Vector3 l = Quaternion.Inverse(q) * (w - p);
            return p + q * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;

        void World(out Vector3 c, out float r)
        {
            Vector3 s = Abs(transform.lossyScale);
            c = transform.TransformPoint(center); r = radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
        public override Bounds bounds { get { World(out var c, out var r); return new Bounds(c, Vector3.one * 2 * r); } }
        internal override bool Ray(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n) { World(out var c, out var r); return RayRound(o, d, c, c, r + grow, out t, out n); }
        internal override Vector3 Closest(Vector3 p) { World(out var c, out var r); return ClosestRound(p, c, c, r); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1; // 0 X, 1 Y, 2 Z (local axis)

        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = Abs(transform.lossyScale); int i = Mathf.Clamp(direction, 0, 2);
            r = radius * Mathf.Max(At(s, (i + 1) % 3), At(s, (i + 2) % 3));
            Vector3 c = transform.TransformPoint(center), ax = transform.rotation * Axis(i) * Mathf.Max(height * At(s, i) * .5f - r, 0);
            a = c - ax; b = c + ax;
        }
        public override Bounds bounds
        {
            get { World(out var a, out var b, out var r); return new Bounds((a + b) * .5f, Abs(b - a) + Vector3.one * 2 * r); }
        }
        internal override bool Ray(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n) { World(out var a, out var b, out var r); return RayRound(o, d, a, b, r + grow, out t, out n); }
        internal override Vector3 Closest(Vector3 p) { World(out var a, out var b, out var r); return ClosestRound(p, a, b, r); }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        // Unity reports the rigidbody's transform when the collider belongs to one.
        public Transform transform { get { var rb = rigidbody; return rb ? rb.transform : collider ? collider.transform : null; } }
    }

    public static class Physics
    {
        // Shapes are computed from the transforms on every query: nothing to sync.
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction qti)
        {
            Collider.All.RemoveAll(c => c == null);
            // UseGlobal follows Physics.queriesHitTriggers, which is true by default.
            return Collider.All.Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && qti == QueryTriggerInteraction.Ignore)).ToList();
        }

        static RaycastHit[] Cast(Vector3 o, Vector3 dir, float grow, float max, int mask, QueryTriggerInteraction qti)
        {
            if (dir.sqrMagnitude < 1e-12f) return new RaycastHit[0];
            Vector3 d = dir.normalized; var hits = new List<RaycastHit>();
            foreach (var c in Live(mask, qti))
                if (c.Ray(o, d, grow, out float t, out Vector3 n) && t <= max)
                    hits.Add(new RaycastHit { point = o + d * t - n * grow, normal = n, distance = t, collider = c });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        /// <summary>
        /// Results come back nearest first in this stub, whereas Unity leaves the order of
        /// RaycastAll hits undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // The swept sphere is approximated by a ray against each shape grown by the radius.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Live(layerMask, queryTriggerInteraction).Where(c => (c.Closest(position) - position).sqrMagnitude <= radius * radius).ToArray();

        static bool First(RaycastHit[] hits, out RaycastHit hit) { hit = hits.FirstOrDefault(); return hits.Length > 0; }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true; // kept only: the stand-in applies no gravity
        public Vector3 centerOfMass { get; set; }
        [field: NonSerialized] public Vector3 velocity { get; set; }
        [field: NonSerialized] public Vector3 angularVelocity { get; set; }

        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Both Move methods set the transform at once, whereas Unity applies them to the body
        /// during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) velocity += Change(force, mode); }
        // Torque treats the body as having unit inertia per kilogram (no inertia tensor is modelled).
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Change(torque, mode); }

        /// <summary>
        /// Force and Acceleration are spread over PlayerLoop.Step here, where Unity uses
        /// Time.fixedDeltaTime.
        /// </summary>
        Vector3 Change(Vector3 f, ForceMode mode) => mode switch
        {
            ForceMode.Force => f / mass * PlayerLoop.Step,
            ForceMode.Acceleration => f * PlayerLoop.Step,
            ForceMode.Impulse => f / mass,
            _ => f,
        };

        /// <summary>
        /// Integrates once per frame with Time.deltaTime, with no drag, no angular drag and no cap
        /// on angular speed, whereas Unity steps at the fixed timestep, slows bodies by their drag
        /// (angular drag 0.05 by default) and clamps angular speed to maxAngularVelocity.
        /// </summary>
        internal override void Tick()
        {
            if (isKinematic) return;
            float dt = Time.deltaTime; Vector3 w = angularVelocity;
            transform.position += velocity * dt;
            if (w.sqrMagnitude > 1e-12f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * transform.rotation;
        }
    }

    // Joints only need to exist: the plug-in removes them from loot prefabs.
    public class Joint : Component { }
}
