// Stand-in for the Unity engine's Camera (real projection/view math, callbacks, kept command buffers), Light (kept settings
// and command buffers, GetLights), LODGroup/LOD (kept data) and their enums. Nothing is drawn; plain code, not the engine.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 256, Reflection = 512 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public enum MonoOrStereoscopicEye { Left, Right, Mono }

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;
        internal static readonly List<Camera> s_all = new List<Camera>();

        private readonly List<KeyValuePair<CameraEvent, CommandBuffer>> m_Buffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();
        private float[] m_LayerCull = new float[32];
        private bool m_CustomProj, m_CustomView, m_CustomAspect;
        private Matrix4x4 m_Proj, m_View;
        private float m_Aspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// UsePlayerSettings always resolves to DeferredShading here; Unity takes the path from the
        /// player and graphics settings.
        /// </summary>
        public RenderingPath actualRenderingPath { get { return renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath; } }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public bool layerCullSpherical { get; set; }
        /// <summary>
        /// The distances are only stored; nothing here culls by them, unlike Unity.
        /// </summary>
        public float[] layerCullDistances { get { return (float[])m_LayerCull.Clone(); } set { m_LayerCull = new float[32]; Array.Copy(value, m_LayerCull, Math.Min(32, value.Length)); } }

        private int TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        private int TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public int pixelWidth { get { return Math.Max(1, (int)Math.Round(rect.width * TargetWidth)); } }
        public int pixelHeight { get { return Math.Max(1, (int)Math.Round(rect.height * TargetHeight)); } }
        public Rect pixelRect { get { return new Rect(rect.x * TargetWidth, rect.y * TargetHeight, pixelWidth, pixelHeight); } }
        public float aspect { get { return m_CustomAspect ? m_Aspect : (float)pixelWidth / pixelHeight; } set { m_Aspect = value; m_CustomAspect = true; } }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_CustomProj) return m_Proj;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            set { m_Proj = value; m_CustomProj = true; }
        }
        // View space looks down -Z: the camera transform's inverse (no scale) with Z flipped.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_CustomView) return m_View;
                Transform t = transform;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            }
            set { m_View = value; m_CustomView = true; }
        }
        public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }
        public Matrix4x4 cullingMatrix { get { return projectionMatrix * worldToCameraMatrix; } }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(p);
            Vector4 c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = c.w != 0f ? c.w : 1e-20f;
            return new Vector3((c.x / w + 1f) * 0.5f, (c.y / w + 1f) * 0.5f, -v.z);
        }

        // View-space point through a viewport position at view depth z (in front of the camera).
        private Vector3 ViewPoint(float vx, float vy, float z)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
            Vector3 pn = inv.MultiplyPoint(new Vector3(nx, ny, -1f)), pf = inv.MultiplyPoint(new Vector3(nx, ny, 1f));
            float t = Math.Abs(pf.z - pn.z) < 1e-20f ? 0f : (-z - pn.z) / (pf.z - pn.z);
            return pn + (pf - pn) * t;
        }
        public Ray ViewportPointToRay(Vector3 v)
        {
            Matrix4x4 c2w = cameraToWorldMatrix;
            Vector3 a = c2w.MultiplyPoint3x4(ViewPoint(v.x, v.y, nearClipPlane)), b = c2w.MultiplyPoint3x4(ViewPoint(v.x, v.y, farClipPlane));
            return new Ray(a, b - a);
        }
        // Corners at distance z in the camera's local space (+Z forward): bottom-left, top-left, top-right, bottom-right.
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            float[] xs = { viewport.xMin, viewport.xMin, viewport.xMax, viewport.xMax }, ys = { viewport.yMin, viewport.yMax, viewport.yMax, viewport.yMin };
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = ViewPoint(xs[i], ys[i], z);
                outCorners[i] = new Vector3(p.x, p.y, -p.z);
            }
        }

        // ----- command buffers -----
        public int commandBufferCount { get { return m_Buffers.Count; } }
        /// <summary>
        /// The event is stored but not used for timing: RenderOne runs every buffer in insertion
        /// order within one pass, whereas Unity runs each at its CameraEvent point in the frame.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { m_Buffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(evt, buffer)); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { m_Buffers.RemoveAll(kv => kv.Key == evt && ReferenceEquals(kv.Value, buffer)); }
        public void RemoveCommandBuffers(CameraEvent evt) { m_Buffers.RemoveAll(kv => kv.Key == evt); }
        public void RemoveAllCommandBuffers() { m_Buffers.Clear(); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            List<CommandBuffer> l = new List<CommandBuffer>();
            foreach (KeyValuePair<CameraEvent, CommandBuffer> kv in m_Buffers) if (kv.Key == evt) l.Add(kv.Value);
            return l.ToArray();
        }

        // ----- the camera list -----
        internal override void OnAttached() { if (!s_all.Contains(this)) s_all.Add(this); }
        internal override void OnDetached() { s_all.Remove(this); }

        public static Camera current { get; private set; }
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in s_all)
                {
                    if (!c.isActiveAndEnabled) continue;
                    // With no enabled camera tagged MainCamera this falls back to the first
                    // enabled camera in list order, whereas Unity returns null.
                    if (c.CompareTag("MainCamera")) return c;
                    if ((object)first == null) first = c;
                }
                return first;
            }
        }
        private static List<Camera> Enabled()
        {
            List<Camera> l = new List<Camera>();
            foreach (Camera c in s_all) if (c.isActiveAndEnabled) l.Add(c);
            return l;
        }

        /// <summary>Runs this camera's callbacks and command buffers once (no drawing).</summary>
        public void Render() { RenderOne(this); }

        // Each enabled camera by depth: onPreCull, onPreRender, its and the lights' command buffers, onPostRender.
        internal static void RenderAll()
        {
            List<Camera> l = Enabled();
            List<Camera> sorted = new List<Camera>(l);
            sorted.Sort((a, b) => { int c = a.depth.CompareTo(b.depth); return c != 0 ? c : l.IndexOf(a).CompareTo(l.IndexOf(b)); });
            foreach (Camera c in sorted) if (!c.m_Destroyed && c.isActiveAndEnabled) RenderOne(c);
        }
        private static void RenderOne(Camera c)
        {
            current = c;
            Raise(onPreCull, c);
            Raise(onPreRender, c);
            foreach (KeyValuePair<CameraEvent, CommandBuffer> kv in c.m_Buffers.ToArray()) Execute(kv.Value);
            // Every enabled light's buffers run for every camera here, whatever their LightEvent,
            // shadow pass mask or the light's reach, unlike Unity, which runs them only in that
            // light's lighting or shadow passes.
            foreach (Light li in Light.s_all.ToArray())
                if (li.isActiveAndEnabled) foreach (CommandBuffer cb in li.AllBuffers()) Execute(cb);
            Raise(onPostRender, c);
            current = null;
        }
        private static void Raise(CameraCallback cb, Camera c)
        {
            if (cb == null) return;
            foreach (CameraCallback d in cb.GetInvocationList())
            {
                try { d(c); } catch (Exception e) { Debug.LogException(e); }
            }
        }
        private static void Execute(CommandBuffer cb)
        {
            if (cb == null) return;
            try { Graphics.ExecuteCommandBuffer(cb); } catch (Exception e) { Debug.LogException(e); }
        }
        // The callbacks stay: a plug-in hooks them once per process, and a new world does not unhook them.
        internal static void ResetStatics() { s_all.Clear(); current = null; }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        internal static readonly List<Light> s_all = new List<Light>();
        private sealed class Buf { public LightEvent Evt; public CommandBuffer Cb; public ShadowMapPass Pass; }
        private readonly List<Buf> m_Buffers = new List<Buf>();

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;

        public int commandBufferCount { get { return m_Buffers.Count; } }
        /// <summary>
        /// ~0 sets every ShadowMapPass bit; the mask is kept but never read when the buffers run.
        /// </summary>
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) { AddCommandBuffer(evt, buffer, (ShadowMapPass)~0); }
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer, ShadowMapPass shadowPassMask) { m_Buffers.Add(new Buf { Evt = evt, Cb = buffer, Pass = shadowPassMask }); }
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { m_Buffers.RemoveAll(b => b.Evt == evt && ReferenceEquals(b.Cb, buffer)); }
        public void RemoveCommandBuffers(LightEvent evt) { m_Buffers.RemoveAll(b => b.Evt == evt); }
        public void RemoveAllCommandBuffers() { m_Buffers.Clear(); }
        public CommandBuffer[] GetCommandBuffers(LightEvent evt)
        {
            List<CommandBuffer> l = new List<CommandBuffer>();
            foreach (Buf b in m_Buffers) if (b.Evt == evt) l.Add(b.Cb);
            return l.ToArray();
        }
        internal List<CommandBuffer> AllBuffers() { List<CommandBuffer> l = new List<CommandBuffer>(); foreach (Buf b in m_Buffers) l.Add(b.Cb); return l; }

        internal override void OnAttached() { if (!s_all.Contains(this)) s_all.Add(this); }
        internal override void OnDetached() { s_all.Remove(this); }

        // Live lights of a type whose culling mask takes the given layer.
        public static Light[] GetLights(LightType type, int layer)
        {
            List<Light> l = new List<Light>();
            foreach (Light li in s_all)
                if (li.type == type && !li.m_Destroyed && (li.cullingMask & (1 << layer)) != 0) l.Add(li);
            return l.ToArray();
        }
        internal static void ResetStatics() { s_all.Clear(); }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public sealed class LODGroup : Component
    {
        /// <summary>
        /// The LODs are only stored: nothing here switches renderers by screen size, whereas Unity
        /// enables one level at a time by distance.
        /// </summary>
        private LOD[] m_LODs = new LOD[0];
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public LOD[] GetLODs() { return (LOD[])m_LODs.Clone(); }
        public void SetLODs(LOD[] lods) { m_LODs = lods != null ? (LOD[])lods.Clone() : new LOD[0]; }
        // Reference point and size from the renderers' world bounds, in this object's local space.
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (LOD l in m_LODs)
                if (l.renderers != null)
                    foreach (Renderer r in l.renderers)
                    {
                        if (r == null) continue;
                        if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                    }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint(b.center);
            Vector3 s = transform.lossyScale;
            float m = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            size = Math.Max(b.size.x, Math.Max(b.size.y, b.size.z)) / (m > 0f ? m : 1f);
        }
    }
}
