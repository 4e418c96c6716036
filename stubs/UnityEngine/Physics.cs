// Stand-in for the Unity engine's physics queries and bodies: colliders keep their shapes, Rigidbody keeps its state,
// and Physics ray/sphere casts test the colliders' world bounds. No simulation; plain code, not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Colliders join a shared static list when attached and leave it when detached. Every cast
    /// filters that list by enabled state, active object, layer mask and trigger rule, then tests
    /// each remaining collider's cached world box and sorts the hits by distance. Hit normals lie
    /// along a world axis, except when the cast starts inside a box.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        // World bounds are cached until a transform or this collider's shape changes.
        private int m_BoundsVersion = -1;
        private Bounds m_Bounds;
        internal void ShapeChanged() { m_BoundsVersion = -1; }
        public Bounds bounds
        {
            get
            {
                if (m_BoundsVersion == Transform.s_version && !(this is MeshCollider)) return m_Bounds;
                m_Bounds = WorldBounds();
                m_BoundsVersion = Transform.s_version;
                return m_Bounds;
            }
        }

        // World AABB of a local box.
        internal Bounds BoxBounds(Vector3 center, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(center), e = size * 0.5f;
            Vector3 w = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, w * 2f);
        }
        internal virtual Bounds WorldBounds() { return new Bounds(transform.position, Vector3.zero); }
        /// <summary>
        /// Gives the nearest point on the world bounding box, so for a sphere, a capsule or a
        /// rotated box the point can lie off the real surface, unlike Unity, which uses the
        /// collider's actual shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) { return bounds.ClosestPoint(p); }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            return Physics.HitOne(this, ray.origin, ray.direction.normalized, 0f, maxDistance, out hit);
        }

        internal override void OnAttached() { if (!Physics.s_colliders.Contains(this)) Physics.s_colliders.Add(this); }
        internal override void OnDetached() { Physics.s_colliders.Remove(this); }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_Center, m_Size = Vector3.one;
        public Vector3 center { get { return m_Center; } set { m_Center = value; ShapeChanged(); } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; ShapeChanged(); } }
        internal override Bounds WorldBounds() { return BoxBounds(center, size); }
    }

    public class SphereCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        public Vector3 center { get { return m_Center; } set { m_Center = value; ShapeChanged(); } }
        public float radius { get { return m_Radius; } set { m_Radius = value; ShapeChanged(); } }
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f, m_Height = 2f;
        private int m_Direction = 1;
        public Vector3 center { get { return m_Center; } set { m_Center = value; ShapeChanged(); } }
        public float radius { get { return m_Radius; } set { m_Radius = value; ShapeChanged(); } }
        public float height { get { return m_Height; } set { m_Height = value; ShapeChanged(); } }
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get { return m_Direction; } set { m_Direction = value; ShapeChanged(); } }
        internal override Bounds WorldBounds()
        {
            Vector3 size = Vector3.one * (2f * radius);
            size[direction] = Math.Max(height, 2f * radius);
            return BoxBounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds WorldBounds()
        {
            if (sharedMesh == null) return base.WorldBounds();
            Bounds b = sharedMesh.bounds;
            return BoxBounds(b.center, b.size);
        }
    }

    public class Rigidbody : Component
    {
        private bool m_Sleeping;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }
        /// <summary>
        /// Writing position or rotation moves the transform at once, whereas Unity updates the
        /// transform only after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        /// <summary>
        /// Velocity changes immediately here, whereas Unity stores the force and applies it during
        /// the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f, dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Impulse: velocity += force / m; break;
                case ForceMode.Acceleration: velocity += force * dt; break;
                default: velocity += force * (dt / m); break;
            }
            m_Sleeping = false;
        }
        /// <summary>
        /// A body with near-zero velocity counts as asleep at once, whereas Unity puts bodies to
        /// sleep only during simulation, once their energy stays below its sleep threshold.
        /// </summary>
        public bool IsSleeping() { return m_Sleeping || (velocity.sqrMagnitude < 1e-6f && angularVelocity.sqrMagnitude < 1e-6f); }
        public void Sleep() { m_Sleeping = true; velocity = Vector3.zero; angularVelocity = Vector3.zero; }
    }

    public class ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
        public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        public static bool queriesHitTriggers { get; set; } = true;

        private static bool Usable(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c.m_Destroyed || !c.enabled || !c.gameObject.activeInHierarchy) return false;
            if ((mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }

        // A ray (or a sphere swept along it) against one collider's world bounds grown by the radius.
        internal static bool HitOne(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Bounds b = c.bounds;
            Vector3 lo = b.min, hi = b.max;
            // Slab test on plain floats (this runs for every collider of every cast).
            float t0 = 0f, t1 = maxDistance, r = radius;
            if (!Slab(origin.x, dir.x, lo.x - r, hi.x + r, ref t0, ref t1) || !Slab(origin.y, dir.y, lo.y - r, hi.y + r, ref t0, ref t1)
                || !Slab(origin.z, dir.z, lo.z - r, hi.z + r, ref t0, ref t1)) return false;
            if (radius > 0f) b.Expand(radius * 2f);
            float d = t0;
            Vector3 p = origin + dir * d;
            Vector3 n = Vector3.zero, rel = p - b.center, e = b.extents;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float f = e[i] > 0f ? Math.Abs(rel[i]) / e[i] : 1f;
                if (f > best) { best = f; n = Vector3.zero; n[i] = rel[i] >= 0f ? 1f : -1f; }
            }
            // A ray or sweep that starts inside the grown box is reported at distance 0, with the
            // normal pointing back along the ray. Unity instead skips colliders that contain the
            // cast origin.
            if (d == 0f) n = -dir;
            hit = new RaycastHit { point = radius > 0f ? p - n * radius : p, normal = n, distance = d, collider = c };
            return true;
        }

        private static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (d > -1e-12f && d < 1e-12f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) { float t = a; a = b; b = t; }
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in s_colliders)
            {
                if (!Usable(c, mask, q)) continue;
                RaycastHit h;
                if (HitOne(c, origin, dir, radius, maxDistance, out h)) hits.Add(h);
            }
            // Hits come back sorted nearest first, so RaycastAll and RaycastNonAlloc give ordered
            // results here, whereas Unity leaves their order unspecified.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> h = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Count > 0 ? h[0] : default(RaycastHit);
            return h.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> h = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(h.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = h[i];
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> h = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Count > 0 ? h[0] : default(RaycastHit);
            return h.Count > 0;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        internal static void ResetStatics() { s_colliders.Clear(); queriesHitTriggers = true; }
    }
}
