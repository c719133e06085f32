// Stand-in for the Unity engine's AI (NavMesh) module: the level's walkable triangles (set by the
// game's level build), queries on them, and a NavMeshAgent that walks its transform over them.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshTriangulation { public Vector3[] vertices; public int[] indices; }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // How far a point may lie from the mesh and still count as on it.
        internal const float Near = .5f;
        const float RayStep = .05f;
        static Vector3[] verts = new Vector3[0];
        static int[] tris = new int[0];

        // Stand-in-only: the game's level build hands over its walkable triangles (area 0, "Walkable").
        public static void SetTriangles(Vector3[] vertices, int[] indices) { verts = (Vector3[])vertices.Clone(); tris = (int[])indices.Clone(); }
        public static void Clear() { verts = new Vector3[0]; tris = new int[0]; }

        public static NavMeshTriangulation CalculateTriangulation() => new() { vertices = (Vector3[])verts.Clone(), indices = (int[])tris.Clone() };

        // Every triangle is area 0, so a mask without bit 0 finds nothing.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default; float best = maxDistance;
            if ((areaMask & 1) == 0) return false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 q = OnTriangle(sourcePosition, verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]]);
                float d = Vector3.Distance(sourcePosition, q);
                if (d <= best) { best = d; hit = new NavMeshHit { position = q, distance = d, hit = true }; }
            }
            return hit.hit;
        }

        // Walks the line over the surface in small steps; true where it first leaves the mesh.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            if (!SamplePosition(sourcePosition, out var start, Near, areaMask)) { hit = new NavMeshHit { position = sourcePosition, hit = true }; return true; }
            Vector3 from = start.position, last = from;
            float dx = targetPosition.x - from.x, dz = targetPosition.z - from.z, len = Mathf.Sqrt(dx * dx + dz * dz);
            int steps = (int)Math.Ceiling(len / RayStep);
            for (int i = 1; i <= steps; i++)
            {
                float f = (float)i / steps, x = from.x + dx * f, z = from.z + dz * f;
                if (!HeightAt(x, z, last.y, out float y)) { hit = new NavMeshHit { position = last, distance = len * (i - 1) / steps, hit = true }; return true; }
                last = new Vector3(x, y, z);
            }
            hit = new NavMeshHit { position = last, distance = len };
            return false;
        }

        // A straight path: complete when both ends lie on the mesh.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            bool ok = SamplePosition(sourcePosition, out var a, Near, areaMask) & SamplePosition(targetPosition, out var b, Near, areaMask);
            path.corners = ok ? new[] { a.position, b.position } : new Vector3[0];
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return ok;
        }

        // Height of the triangle under (x, z) nearest to `near`; false when no triangle covers it.
        static bool HeightAt(float x, float z, float near, out float y)
        {
            y = 0; bool found = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
                float d = (b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z);
                if (Mathf.Abs(d) < 1e-9f) continue;
                float u = ((b.x - x) * (c.z - z) - (c.x - x) * (b.z - z)) / d, v = ((c.x - x) * (a.z - z) - (a.x - x) * (c.z - z)) / d, w = 1 - u - v;
                if (u < -1e-4f || v < -1e-4f || w < -1e-4f) continue;
                float h = u * a.y + v * b.y + w * c.y;
                if (!found || Mathf.Abs(h - near) < Mathf.Abs(y - near)) { y = h; found = true; }
            }
            return found;
        }

        // Closest point on triangle abc to p (by Voronoi regions of the triangle).
        static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a, bp = p - b, cp = p - c;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8; // kept only: the agent walks at full speed at once
        public float angularSpeed { get; set; } = 120;
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2;
        public float stoppingDistance { get; set; }
        public bool updateRotation { get; set; } = true;
        [field: NonSerialized] public bool isStopped { get; set; }
        [field: NonSerialized] public bool hasPath { get; private set; }
        [field: NonSerialized] public Vector3 velocity { get; set; }
        [NonSerialized] Vector3 target;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.SamplePosition(transform.position, out _, NavMesh.Near, NavMesh.AllAreas);
        public Vector3 destination { get => hasPath ? target : transform.position; set => SetDestination(value); }
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, target) : 0;

        // An unreachable target is replaced by the nearest point on the mesh, as Unity's partial path ends there.
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out var h, float.PositiveInfinity, NavMesh.AllAreas)) return false;
            this.target = h.position; hasPath = true; return true;
        }

        public void ResetPath() { hasPath = false; }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var h, NavMesh.Near, NavMesh.AllAreas)) return false;
            transform.position = h.position; ResetPath(); velocity = Vector3.zero; return true;
        }

        internal override void Tick()
        {
            float dt = Time.deltaTime; Vector3 p = transform.position, to = target - p; float dist = to.magnitude;
            if (!hasPath || isStopped || dist <= stoppingDistance + 1e-4f || dt <= 0) { velocity = Vector3.zero; return; }
            float step = Mathf.Min(speed * dt, dist - stoppingDistance);
            // Each step is put back onto the mesh, so the agent slides along edges instead of leaving it.
            if (!NavMesh.SamplePosition(p + to / dist * step, out var h, NavMesh.Near + step, NavMesh.AllAreas)) { velocity = Vector3.zero; return; }
            velocity = (h.position - p) / dt; transform.position = h.position;
            Vector3 flat = new(velocity.x, 0, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
