// Stand-in for the Unity engine's geometry helpers (Bounds, Plane, Ray, GeometryUtility) and its seeded Random.
// Plain math for the plug-in's culling and placement code; not the engine's code.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public struct Bounds : IEquatable<Bounds>
    {
        private Vector3 m_Center, m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 extents { get { return m_Extents; } set { m_Extents = value; } }
        public Vector3 size { get { return m_Extents * 2f; } set { m_Extents = value * 0.5f; } }
        public Vector3 min { get { return m_Center - m_Extents; } set { SetMinMax(value, max); } }
        public Vector3 max { get { return m_Center + m_Extents; } set { SetMinMax(min, value); } }
        public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
        public void Encapsulate(Vector3 p) { SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p)); }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) { m_Extents += new Vector3(amount, amount, amount) * 0.5f; }
        public void Expand(Vector3 amount) { m_Extents += amount * 0.5f; }
        public bool Contains(Vector3 p)
        {
            Vector3 a = min, b = max;
            return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z;
        }
        public Vector3 ClosestPoint(Vector3 p) { return Vector3.Min(Vector3.Max(p, min), max); }
        public float SqrDistance(Vector3 p) { return (ClosestPoint(p) - p).sqrMagnitude; }
        public bool IntersectRay(Ray ray) { float d; return IntersectRay(ray, out d); }
        // Slab test; distance is 0 when the origin is inside.
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tmin = 0f, tmax = float.PositiveInfinity;
            Vector3 o = ray.origin, dir = ray.direction, a = min, b = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-12f)
                {
                    if (o[i] < a[i] || o[i] > b[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (a[i] - o[i]) / dir[i], t2 = (b[i] - o[i]) / dir[i];
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) { distance = 0f; return false; }
            }
            distance = tmin;
            return true;
        }
        public static bool operator ==(Bounds a, Bounds b) { return a.m_Center == b.m_Center && a.m_Extents == b.m_Extents; }
        public static bool operator !=(Bounds a, Bounds b) { return !(a == b); }
        public bool Equals(Bounds o) { return m_Center.Equals(o.m_Center) && m_Extents.Equals(o.m_Extents); }
        public override bool Equals(object o) { return o is Bounds b && Equals(b); }
        public override int GetHashCode() { return HashCode.Combine(m_Center, m_Extents); }
        public override string ToString() { return "Center: " + m_Center + ", Extents: " + m_Extents; }
    }

    public struct Plane
    {
        private Vector3 m_Normal;
        private float m_Distance;
        public Plane(Vector3 inNormal, float d) { m_Normal = inNormal.normalized; m_Distance = d; }
        public Plane(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }
        public Plane(Vector3 a, Vector3 b, Vector3 c) { m_Normal = Vector3.Cross(b - a, c - a).normalized; m_Distance = -Vector3.Dot(m_Normal, a); }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public float GetDistanceToPoint(Vector3 p) { return Vector3.Dot(m_Normal, p) + m_Distance; }
        public bool Raycast(Ray ray, out float enter)
        {
            float vd = Vector3.Dot(ray.direction, m_Normal), nd = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Math.Abs(vd) < 1e-12f) { enter = 0f; return false; }
            enter = nd / vd;
            return enter > 0f;
        }
        public override string ToString() { return "(normal:" + m_Normal + ", distance:" + m_Distance + ")"; }
    }

    public struct Ray
    {
        private Vector3 m_Origin, m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin { get { return m_Origin; } set { m_Origin = value; } }
        public Vector3 direction { get { return m_Direction; } set { m_Direction = value.normalized; } }
        public override string ToString() { return "Origin: " + m_Origin + ", Dir: " + m_Direction; }
    }

    public static class GeometryUtility
    {
        // Planes of a world-to-clip matrix, normals pointing inward: left, right, bottom, top, near, far.
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            // The array is not checked in this stub: a shorter array throws
            // IndexOutOfRangeException, and a longer one keeps its extra entries untouched. Unity
            // throws ArgumentException for any length but 6.
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            planes[0] = Make(r3 + r0); planes[1] = Make(r3 - r0);
            planes[2] = Make(r3 + r1); planes[3] = Make(r3 - r1);
            planes[4] = Make(r3 + r2); planes[5] = Make(r3 - r2);
        }
        private static Plane Make(Vector4 v)
        {
            float n = ((Vector3)v).magnitude;
            if (n < 1e-20f) n = 1f;
            Plane p = new Plane();
            p.normal = (Vector3)v / n; p.distance = v.w / n;
            return p;
        }
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 m) { Plane[] p = new Plane[6]; CalculateFrustumPlanes(m, p); return p; }
        public static void CalculateFrustumPlanes(Camera cam, Plane[] planes) { CalculateFrustumPlanes(cam.projectionMatrix * cam.worldToCameraMatrix, planes); }
        public static Plane[] CalculateFrustumPlanes(Camera cam) { Plane[] p = new Plane[6]; CalculateFrustumPlanes(cam, p); return p; }
        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 n = planes[i].normal;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (Vector3.Dot(n, c) + planes[i].distance + r < 0f) return false;
            }
            return true;
        }
    }

    // Seeded xorshift128 generator. State holds its four 32-bit words s0..s3 in order (16 bytes, no padding).
    // InitState(seed): s0 = seed, s(i) = s(i-1) * 1812433253 + 1. A draw: t = s0 ^ (s0 << 11); s0..s2 = s1..s3;
    // s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8), result s3 (unsigned shifts). value = (draw & 0x7FFFFF) / 8388607f;
    // Range(float a, b) = a + (b - a) * value (one draw); Range(int a, b) = a == b ? a (no draw) : a + draw % (b - a)
    // (toward a when b < a); insideUnitCircle draws an angle then a radius.
    public static class Random
    {
        [Serializable, StructLayout(LayoutKind.Sequential)]
        public struct State
        {
            [SerializeField] private int s0;
            [SerializeField] private int s1;
            [SerializeField] private int s2;
            [SerializeField] private int s3;
            internal State(uint a, uint b, uint c, uint d) { s0 = (int)a; s1 = (int)b; s2 = (int)c; s3 = (int)d; }
            internal uint W0 { get { return (uint)s0; } }
            internal uint W1 { get { return (uint)s1; } }
            internal uint W2 { get { return (uint)s2; } }
            internal uint W3 { get { return (uint)s3; } }
        }

        private static uint s_0, s_1, s_2, s_3;
        static Random() { InitState((int)DateTime.UtcNow.Ticks); }

        public static State state
        {
            get { return new State(s_0, s_1, s_2, s_3); }
            set { s_0 = value.W0; s_1 = value.W1; s_2 = value.W2; s_3 = value.W3; }
        }

        public static void InitState(int seed)
        {
            s_0 = (uint)seed;
            s_1 = s_0 * 1812433253u + 1u;
            s_2 = s_1 * 1812433253u + 1u;
            s_3 = s_2 * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = s_0 ^ (s_0 << 11);
            s_0 = s_1; s_1 = s_2; s_2 = s_3;
            s_3 = s_3 ^ (s_3 >> 19) ^ t ^ (t >> 8);
            return s_3;
        }

        public static float value { get { return (Next() & 0x7FFFFFu) / 8388607f; } }
        public static float Range(float min, float max) { return min + (max - min) * value; }
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            uint u = Next();
            return max > min ? (int)(min + (long)(u % (uint)((long)max - min))) : (int)(min - (long)(u % (uint)((long)min - max)));
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * 2f * Mathf.PI, r = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(a) * r, (float)Math.Sin(a) * r);
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = value * 2f - 1f, a = value * 2f * Mathf.PI, r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3((float)Math.Cos(a) * r, (float)Math.Sin(a) * r, z);
            }
        }
        public static Quaternion rotation { get { return Quaternion.Euler(value * 360f, value * 360f, value * 360f); } }
    }
}
