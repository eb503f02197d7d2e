// Stand-in for the Unity engine (UnityEngine): colliders and physics queries (ray and sphere casts). Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct LayerMask
    {
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
    }

    public struct RaycastHit
    {
        internal Vector3 p, n; internal float d; internal Collider c;
        public Vector3 point { get => p; set => p = value; }
        public Vector3 normal { get => n; set => n = value; }
        public float distance { get => d; set => d = value; }
        public Collider collider => c;
        public Transform transform => c ? c.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        // Sweeps a sphere of radius r (0 = a ray) along unit dir; t is the travel to first contact.
        internal abstract bool Cast(Vector3 o, Vector3 dir, float r, out float t, out Vector3 point, out Vector3 normal, out bool inside);
        // The point of the collider nearest to position (position itself when inside).
        public abstract Vector3 ClosestPoint(Vector3 position);
        internal static Vector3 Round(Vector3 p, Vector3 core, float R) { var d = p - core; return d.magnitude <= R ? p : core + d.normalized * R; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)), Mathf.Abs(s.z)); } }
        internal override bool Cast(Vector3 o, Vector3 dir, float r, out float t, out Vector3 point, out Vector3 normal, out bool inside)
        {
            var c = WorldCenter; float R = WorldRadius;
            bool hit = PhysicsMath.RaySphere(o, dir, c, R + r, out t, out inside);
            normal = hit ? (o + dir * t - c).normalized : Vector3.zero; point = c + normal * R;
            return hit;
        }
        public override Vector3 ClosestPoint(Vector3 position) => Round(position, WorldCenter, WorldRadius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        internal void World(out Vector3 a, out Vector3 b, out float R)
        {
            var s = transform.lossyScale; s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = s[direction], across = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            R = radius * across; float half = Mathf.Max(0f, height * along * 0.5f - R);
            var c = transform.TransformPoint(center); var w = (transform.rotation * axis).normalized;
            a = c - w * half; b = c + w * half;
        }
        internal override bool Cast(Vector3 o, Vector3 dir, float r, out float t, out Vector3 point, out Vector3 normal, out bool inside)
        {
            World(out var a, out var b, out float R);
            bool hit = PhysicsMath.RayCapsule(o, dir, a, b, R + r, out t, out inside);
            var q = PhysicsMath.ClosestOnSegment(o + dir * t, a, b);
            normal = hit ? (o + dir * t - q).normalized : Vector3.zero; point = q + normal * R;
            return hit;
        }
        public override Vector3 ClosestPoint(Vector3 position) { World(out var a, out var b, out float R); return Round(position, PhysicsMath.ClosestOnSegment(position, a, b), R); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal void World(out Vector3 c, out Quaternion rot, out Vector3 e)
        {
            var s = transform.lossyScale;
            c = transform.TransformPoint(center); rot = transform.rotation;
            e = Vector3.Scale(size * 0.5f, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
        internal override bool Cast(Vector3 o, Vector3 dir, float r, out float t, out Vector3 point, out Vector3 normal, out bool inside)
        {
            World(out var c, out var rot, out var e);
            var inv = Quaternion.Inverse(rot); Vector3 lo = inv * (o - c), ld = inv * dir;
            bool hit = PhysicsMath.RayRoundedBox(lo, ld, e, r, out t, out inside);
            var lp = lo + ld * t; var q = PhysicsMath.ClampBox(lp, e); var n = lp - q;
            if (n.sqrMagnitude < 1e-12f) n = PhysicsMath.FaceNormal(lp, e);
            normal = hit ? rot * n.normalized : Vector3.zero; point = c + rot * q;
            return hit;
        }
        public override Vector3 ClosestPoint(Vector3 position) { World(out var c, out var rot, out var e); return c + rot * PhysicsMath.ClampBox(Quaternion.Inverse(rot) * (position - c), e); }
    }

    internal static class PhysicsMath
    {
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t, out bool inside)
        {
            var m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - R * R;
            t = 0f; inside = cc <= 0f;
            if (inside) return true;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc); return true;
        }
        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static bool RayCapsule(Vector3 o, Vector3 n, Vector3 a, Vector3 b, float R, out float t, out bool inside)
        {
            t = 0f; inside = (o - ClosestOnSegment(o, a, b)).sqrMagnitude <= R * R;
            if (inside) return true;
            float best = float.MaxValue;
            Vector3 d = b - a, m = o - a; float dd = Vector3.Dot(d, d), md = Vector3.Dot(m, d), nd = Vector3.Dot(n, d);
            float qa = dd - nd * nd, qb = dd * Vector3.Dot(m, n) - nd * md, qc = dd * (Vector3.Dot(m, m) - R * R) - md * md;
            if (dd > 1e-12f && Mathf.Abs(qa) > 1e-9f)
            {
                float disc = qb * qb - qa * qc;
                if (disc >= 0f) { float tc = (-qb - Mathf.Sqrt(disc)) / qa, s = md + tc * nd; if (tc >= 0f && s >= 0f && s <= dd) best = tc; }
            }
            if (RaySphere(o, n, a, R, out float ta, out _) && ta < best) best = ta;
            if (RaySphere(o, n, b, R, out float tb, out _) && tb < best) best = tb;
            if (best == float.MaxValue) return false;
            t = best; return true;
        }
        static bool Slab(Vector3 o, Vector3 d, Vector3 e, out float t)
        {
            float lo = float.MinValue, hi = float.MaxValue; t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -e[i] || o[i] > e[i]) return false; continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                lo = Mathf.Max(lo, t1); hi = Mathf.Min(hi, t2);
                if (lo > hi) return false;
            }
            if (hi < 0f) return false;
            t = Mathf.Max(lo, 0f); return true;
        }
        internal static Vector3 ClampBox(Vector3 p, Vector3 e) => new Vector3(Mathf.Clamp(p.x, -e.x, e.x), Mathf.Clamp(p.y, -e.y, e.y), Mathf.Clamp(p.z, -e.z, e.z));
        internal static Vector3 FaceNormal(Vector3 p, Vector3 e)
        {
            int k = 0; float best = float.MaxValue;
            for (int i = 0; i < 3; i++) { float gap = e[i] - Mathf.Abs(p[i]); if (gap < best) { best = gap; k = i; } }
            var n = Vector3.zero; n[k] = p[k] >= 0f ? 1f : -1f; return n;
        }
        // The box grown by r (a rounded box): three slab-grown boxes plus twelve edge capsules.
        internal static bool RayRoundedBox(Vector3 o, Vector3 d, Vector3 e, float r, out float t, out bool inside)
        {
            t = 0f; inside = (o - ClampBox(o, e)).sqrMagnitude <= r * r;
            if (inside) return true;
            float best = float.MaxValue;
            for (int i = 0; i < (r > 0f ? 3 : 1); i++) { var g = e; g[i] += r; if (Slab(o, d, g, out float ti) && ti < best) best = ti; }
            if (r > 0f)
                for (int axis = 0; axis < 3; axis++)
                    for (int sa = -1; sa <= 1; sa += 2) for (int sb = -1; sb <= 1; sb += 2)
                        {
                            var p = Vector3.zero; int i1 = (axis + 1) % 3, i2 = (axis + 2) % 3;
                            p[i1] = sa * e[i1]; p[i2] = sb * e[i2];
                            var a = p; a[axis] = -e[axis]; var b = p; b[axis] = e[axis];
                            if (RayCapsule(o, d, a, b, r, out float tc, out _) && tc < best) best = tc;
                        }
            if (best == float.MaxValue) return false;
            t = best; return true;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        static int collidersVer = -1; static List<Collider> colliders;
        static IEnumerable<Collider> Candidates(int mask)
        {
            if (collidersVer != Engine.version) { colliders = Engine.AllLoaded().SelectMany(g => g.comps.OfType<Collider>()).ToList(); collidersVer = Engine.version; }
            foreach (var c in colliders) if (c && (mask & (1 << c.go.layer)) != 0 && c.enabled && c.go.live) yield return c;
        }
        static List<RaycastHit> Sweep(Vector3 o, float r, Vector3 dir, float max, int mask, bool keepStartOverlaps)
        {
            var hits = new List<RaycastHit>(); dir = dir.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (var c in Candidates(mask))
            {
                if (!c.Cast(o, dir, r, out float t, out var p, out var n, out bool inside) || t > max) continue;
                if (inside) { if (keepStartOverlaps) hits.Add(new RaycastHit { c = c, d = 0f, p = Vector3.zero, n = -dir }); continue; }
                hits.Add(new RaycastHit { c = c, d = t, p = p, n = n });
            }
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default; if (hits.Count == 0) return false;
            hit = hits.OrderBy(h => h.d).First(); return true;
        }
        // No collider here is a trigger, so the trigger rule changes nothing.
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = default)
            => Sweep(origin, 0f, direction, maxDistance, layerMask, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q = default)
            => First(Sweep(origin, 0f, direction, maxDistance, layerMask, false), out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q = default)
            => First(Sweep(origin, radius, direction, maxDistance, layerMask, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = default)
            => Sweep(origin, radius, direction, maxDistance, layerMask, true).ToArray();
    }
}
