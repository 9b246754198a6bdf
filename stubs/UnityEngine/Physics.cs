// Stand-in for the engine's physics: box colliders (axis-aligned, no rotation or scale) in the scene,
// and the casts the plugins make against them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Behaviour
    {
        internal virtual bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) { distance = 0; normal = Vector3.zero; return false; }
        internal virtual float DistanceTo(Vector3 p) => float.MaxValue;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        Vector3 Min => transform.position + center - size * 0.5f;
        Vector3 Max => transform.position + center + size * 0.5f;

        internal override bool Ray(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector3 lo = Min, hi = Max;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, los = { lo.x, lo.y, lo.z }, his = { hi.x, hi.y, hi.z };
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f) { if (os[i] < los[i] || os[i] > his[i]) return false; continue; }
                float t1 = (los[i] - os[i]) / ds[i], t2 = (his[i] - os[i]) / ds[i];
                float s = -1f;
                if (t1 > t2) { float k = t1; t1 = t2; t2 = k; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0 || axis < 0 || tmin < 0) return false;   // a ray starting inside does not hit
            distance = tmin;
            normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            return true;
        }

        internal override float DistanceTo(Vector3 p)
        {
            Vector3 lo = Min, hi = Max;
            var c = new Vector3(Math.Clamp(p.x, lo.x, hi.x), Math.Clamp(p.y, lo.y, hi.y), Math.Clamp(p.z, lo.z, hi.z));
            return Vector3.Distance(p, c);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders() =>
            Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                  .Where(c => c.enabled);

        /// <summary>
        /// layerMask and the trigger option are ignored here and in CheckSphere, so any enabled
        /// collider in the scene can be hit, whereas Unity filters by both.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default(RaycastHit);
            Vector3 d = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (Collider c in Colliders())
            {
                if (c.Ray(origin, d, out float dist, out Vector3 n) && dist <= best)
                {
                    best = dist; found = true;
                    hit = new RaycastHit { point = origin + d * dist, normal = n, distance = dist, collider = c };
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out hit, Vector3.Distance(start, end), layerMask, q);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Colliders().Any(c => c.DistanceTo(position) <= radius);
    }
}
