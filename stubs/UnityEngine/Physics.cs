// Stand-in for the Unity engine (UnityEngine): layers, colliders and scene queries, written for this project. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        public bool isTrigger;

        public abstract Bounds bounds { get; }

        // Nearest point of the shape to p (p itself when inside).
        internal abstract Vector3 Closest(Vector3 p);

        // How far a sphere of radius r (0: a point) goes along the unit ray to touch the shape: 0 if it already does, -1 if
        // not within max; normal is the surface's at the contact.
        internal abstract float Enter(Vector3 o, Vector3 d, float r, float max, out Vector3 normal);

        // Sphere tracing by nearest points (convex shapes).
        internal float Trace(Vector3 o, Vector3 d, float r, float max, out Vector3 normal)
        {
            normal = -d;
            float t = 0f;
            for (int i = 0; i < 256 && t <= max; i++)
            {
                Vector3 q = o + d * t, away = q - Closest(q);
                float gap = away.magnitude - r;
                if (gap < 1e-4f)
                {
                    if (away.sqrMagnitude > 1e-12f) normal = away.normalized;
                    return t;
                }
                t += gap;
            }
            return -1f;
        }

        internal static float Ball(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return 0f;
            float disc = b * b - cc;
            return b > 0f || disc < 0f ? -1f : -b - (float)Math.Sqrt(disc);
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;

        public Vector3 size = Vector3.one;

        void Frame(out Vector3 c, out Vector3[] axes, out float[] half)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            c = t.TransformPoint(center);
            axes = new[] { t.rotation * Vector3.right, t.rotation * Vector3.up, t.rotation * Vector3.forward };
            half = new[] { Math.Abs(size.x * s.x) / 2f, Math.Abs(size.y * s.y) / 2f, Math.Abs(size.z * s.z) / 2f };
        }

        public override Bounds bounds
        {
            get
            {
                Frame(out Vector3 c, out Vector3[] a, out float[] h);
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                    e += new Vector3(Math.Abs(a[i].x), Math.Abs(a[i].y), Math.Abs(a[i].z)) * h[i];
                return new Bounds(c, e * 2f);
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Frame(out Vector3 c, out Vector3[] a, out float[] h);
            Vector3 q = c;
            for (int i = 0; i < 3; i++)
                q += a[i] * Mathf.Clamp(Vector3.Dot(p - c, a[i]), -h[i], h[i]);
            return q;
        }

        internal override float Enter(Vector3 o, Vector3 d, float r, float max, out Vector3 normal)
        {
            if (r > 0f) return Trace(o, d, r, max, out normal);
            Frame(out Vector3 c, out Vector3[] a, out float[] h);
            normal = -d;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float op = Vector3.Dot(o - c, a[i]), dp = Vector3.Dot(d, a[i]);
                if (Math.Abs(dp) < 1e-9f)
                {
                    if (Math.Abs(op) > h[i]) return -1f;
                    continue;
                }
                float t1 = (-h[i] - op) / dp, t2 = (h[i] - op) / dp;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    normal = dp > 0f ? -a[i] : a[i];
                }
                far = Math.Min(far, t2);
                if (near > far || far < 0f) return -1f;
            }
            if (near < 0f) return 0f;
            return near <= max ? near : -1f;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;

        public float radius = 0.5f;

        public float height = 2f;

        // World segment between the cap centres, and the world radius; the capsule stands along its Y axis.
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            r = radius * MaxAbs(s.x, s.z);
            float half = Math.Max(0f, Math.Abs(height * s.y) / 2f - r);
            Vector3 c = t.TransformPoint(center), w = t.rotation * Vector3.up * half;
            a = c - w;
            b = c + w;
        }

        static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            return len2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                Bounds box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(b + Vector3.one * r);
                box.Encapsulate(b - Vector3.one * r);
                return box;
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = OnSegment(p, a, b), off = p - s;
            return off.sqrMagnitude <= r * r ? p : s + off.normalized * r;
        }

        internal override float Enter(Vector3 o, Vector3 d, float r, float max, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float rr);
            rr += r;
            normal = -d;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= rr * rr) return 0f;
            float best = float.PositiveInfinity, len = (b - a).magnitude;
            foreach (Vector3 cap in new[] { a, b })
            {
                float t = Ball(o, d, cap, rr);
                if (t >= 0f) best = Math.Min(best, t);
            }
            if (len > 1e-6f)
            {
                Vector3 u = (b - a) / len, m = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - rr * rr;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / qa, s = Vector3.Dot(m + d * t, u);
                    if (t >= 0f && s >= 0f && s <= len) best = Math.Min(best, t);
                }
            }
            if (best > max) return -1f;
            Vector3 q = o + d * best;
            normal = (q - OnSegment(q, a, b)).normalized;
            return best;
        }
    }

    // The flat ground: an infinite horizontal plane at the transform's height, hit from above.
    public class TerrainCollider : Collider
    {
        /// <summary>
        /// The bounds here are a fixed box, 1e6 wide along x and z and flat in y, centred on the
        /// transform, unlike Unity, whose terrain collider reports bounds that come from the
        /// terrain's own size and heightmap.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position, new Vector3(1e6f, 0f, 1e6f));

        internal override Vector3 Closest(Vector3 p) => new Vector3(p.x, transform.position.y, p.z);

        internal override float Enter(Vector3 o, Vector3 d, float r, float max, out Vector3 normal)
        {
            normal = Vector3.up;
            float above = o.y - transform.position.y;
            if (Math.Abs(above) <= r) return 0f;
            if (above < 0f || d.y >= 0f) return -1f;
            float t = (above - r) / -d.y;
            return t <= max ? t : -1f;
        }
    }

    public static class Physics
    {
        // Unity's DefaultRaycastLayers: every layer but "Ignore Raycast" (2).
        const int DefaultLayers = ~(1 << 2);

        /// <summary>
        /// Default gravity here is (0, -30, 0), unlike Unity, whose default project setting is (0,
        /// -9.81, 0); the setter stores whatever value is given, as Unity's does.
        /// </summary>
        public static Vector3 gravity { get; set; } = new Vector3(0f, -30f, 0f);

        /// <summary>
        /// Colliders are filtered by layer and triggers are dropped only for Ignore. UseGlobal
        /// therefore always counts triggers here, unlike Unity, which reads
        /// Physics.queriesHitTriggers for that case. The default outcome is the same, because that
        /// setting is true by default.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        // Nearest shape met; shapes the ray or sphere starts in are skipped, as in Unity.
        static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction, float r = 0f)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            float best = maxDistance;
            Collider found = null;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                float t = c.Enter(origin, d, r, best, out Vector3 n);
                if (t > 0f)
                {
                    best = t;
                    found = c;
                    hitInfo = new RaycastHit
                        { point = origin + d * t - n * r, normal = n, distance = t, collider = c };
                }
            }
            return found != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Cast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.Closest(position) - position).sqrMagnitude <= radius * radius) hits.Add(c);
            return hits.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 along = end - start;
            float length = along.magnitude;
            if (length < 1e-6f) return CheckSphere(start, radius, layerMask, queryTriggerInteraction);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Enter(start, along / length, radius, length, out _) >= 0f) return true;
            return false;
        }
    }
}
