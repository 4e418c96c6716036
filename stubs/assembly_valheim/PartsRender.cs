// Stand-in for the game's look components (assembly_valheim): instanced grass, light flicker and LOD, material fading,
// per-object material values and variations, the sky depth camera, mist, water volumes and LOD fades. Plain: they keep
// their data and call the engine stand-in the way the plug-in's patches expect; nothing is really drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Draws one mesh many times (grass): keeps the instance matrices and sits on its update list while enabled.
public class InstanceRenderer : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
    public ShadowCastingMode m_shadowCasting = ShadowCastingMode.Off;
    public bool m_useLod;
    public bool m_useXZLodDistance = true;
    public float m_lodMinDistance = 5f;
    public float m_lodMaxDistance = 20f;

    private Matrix4x4[] m_instances = new Matrix4x4[1024];
    private int m_instanceCount;
    private float m_lodCount;
    private bool m_firstFrame = true;
    private bool m_dirtyBounds = true;
    private Bounds m_bounds;

    private void OnEnable() { Instances.Add(this); }

    private void OnDisable() { Instances.Remove(this); }

    public void CustomFixedUpdate(float deltaTime) { }

    public void CustomLateUpdate(float deltaTime) { }

    public void CustomUpdate(float deltaTime, float time)
    {
        if (m_instanceCount == 0 || m_mesh == null || m_material == null) return;
        if (m_dirtyBounds) UpdateBounds();
        int count = m_instanceCount;
        Camera cam = Utils.GetMainCamera();
        if (m_useLod && cam != null)
        {
            Vector3 c = cam.transform.position, p = transform.position;
            float d = m_useXZLodDistance ? Utils.DistanceXZ(c, p) : Vector3.Distance(c, p);
            float target = Mathf.Min((int)((1f - Utils.LerpStep(m_lodMinDistance, m_lodMaxDistance, d)) * m_instanceCount), m_instanceCount);
            m_lodCount = m_firstFrame ? target : Mathf.MoveTowards(m_lodCount, target, deltaTime * m_instanceCount);
            m_firstFrame = false;
            count = (int)m_lodCount;
        }
        if (count <= 0) return;
        RenderParams rp = new RenderParams(m_material) { shadowCastingMode = m_shadowCasting, worldBounds = m_bounds, layer = gameObject.layer };
        Graphics.RenderMeshInstanced(rp, m_mesh, 0, m_instances, count, 0);
    }

    private void UpdateBounds()
    {
        m_dirtyBounds = false;
        Vector3 e = m_mesh.bounds.extents;
        float r = Mathf.Max(e.x, Mathf.Max(e.y, e.z)) * Mathf.Max(m_scale.x, Mathf.Max(m_scale.y, m_scale.z));
        m_bounds = new Bounds(m_instances[0].GetColumn(3), Vector3.zero);
        for (int i = 0; i < m_instanceCount; i++) m_bounds.Encapsulate(m_instances[i].GetColumn(3));
        m_bounds.Expand(r * 2f);
    }

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        if (m_instanceCount >= m_instances.Length) return;
        m_instances[m_instanceCount++] = Matrix4x4.TRS(pos, rot, m_scale * scale);
        m_dirtyBounds = true;
    }

    public void AddInstance(Vector3 pos, Quaternion rot) { AddInstance(pos, rot, 1f); }

    public void SetInstance(int index, Vector3 position, Quaternion rotation, float scale)
    {
        m_instances[index] = Matrix4x4.TRS(position, rotation, m_scale * scale);
        m_dirtyBounds = true;
    }

    public void SetInstances(List<Transform> objects, bool faceCamera = false)
    {
        m_instanceCount = Mathf.Min(objects.Count, m_instances.Length);
        for (int i = 0; i < m_instanceCount; i++)
            m_instances[i] = Matrix4x4.TRS(objects[i].position, objects[i].rotation, Vector3.Scale(objects[i].lossyScale, m_scale));
        m_dirtyBounds = true;
    }

    // Points as xyz + scale in w, upright.
    public void SetInstancesBillboard(List<Vector4> points)
    {
        m_instanceCount = Mathf.Min(points.Count, m_instances.Length);
        for (int i = 0; i < m_instanceCount; i++)
            m_instances[i] = Matrix4x4.TRS(new Vector3(points[i].x, points[i].y, points[i].z), Quaternion.identity, m_scale * points[i].w);
        m_dirtyBounds = true;
    }

    public void Clear()
    {
        m_instanceCount = 0;
        m_firstFrame = true;
        m_dirtyBounds = true;
    }
}

// Moves a light's intensity and position a little each update; sits on its update list while enabled.
public class LightFlicker : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_fadeInDuration;

    private Light m_light;
    private float m_baseIntensity = 1f;
    private Vector3 m_basePosition;
    private float m_time;
    private float m_flicker;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
        m_basePosition = transform.localPosition;
    }

    private void OnEnable()
    {
        m_time = 0f;
        if (m_light == null) return;
        GraphicsSettingsManager.GraphicsSettingsChanged += ApplySettings;
        ApplySettings();
        Instances.Add(this);
    }

    private void OnDisable()
    {
        GraphicsSettingsManager.GraphicsSettingsChanged -= ApplySettings;
        Instances.Remove(this);
    }

    // Flashing lights can be turned down in the settings.
    private void ApplySettings() { m_flicker = Settings.ReduceFlashingLights ? 0f : m_flickerIntensity; }

    public void CustomFixedUpdate(float deltaTime) { }

    public void CustomLateUpdate(float deltaTime) { }

    public void CustomUpdate(float deltaTime, float time)
    {
        if (m_light == null) return;
        m_time += deltaTime;
        float fade = m_fadeInDuration > 0f ? Mathf.Clamp01(m_time / m_fadeInDuration) : 1f;
        float wave = Mathf.Sin(time * m_flickerSpeed) * 0.5f + Mathf.Sin(time * m_flickerSpeed * 2.3f) * 0.5f;
        m_light.intensity = m_baseIntensity * fade * (1f + wave * m_flicker);
        if (m_flicker > 0f) transform.localPosition = m_basePosition + new Vector3(Mathf.Sin(time * 3.1f), Mathf.Sin(time * 2.3f), Mathf.Sin(time * 1.7f)) * m_movement;
    }
}

// Turns a light off far away and gives shadows to the nearest few.
public class LightLod : MonoBehaviour
{
    public static int m_shadowLimit = 4;
    private static HashSet<LightLod> m_lights = new HashSet<LightLod>();
    private static int s_shadowFrame = -1;
    private static int s_shadowCount;

    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;

    private Light m_light;
    private LightShadows m_baseShadows;
    private float m_next;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseShadows = m_light.shadows;
        m_lights.Add(this);
    }

    private void OnDestroy() { m_lights.Remove(this); }

    private void Update()
    {
        if (m_light == null || Time.time < m_next) return;
        m_next = Time.time + 0.5f;
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        if (s_shadowFrame != Time.frameCount) { s_shadowFrame = Time.frameCount; s_shadowCount = 0; }
        float d = Vector3.Distance(cam.transform.position, transform.position);
        if (m_lightLod) m_light.enabled = d < m_lightDistance;
        if (m_shadowLod)
        {
            bool shadow = d < m_shadowDistance && (m_shadowLimit < 0 || s_shadowCount < m_shadowLimit);
            if (shadow) s_shadowCount++;
            m_light.shadows = shadow ? m_baseShadows : LightShadows.None;
        }
    }
}

// Fades shader values on its renderers once triggered; each property finishes on its own.
public class MaterialFader : MonoBehaviour
{
    public class FadeProperty
    {
        public string m_propertyName = "";
        public float m_startValue;
        public float m_endValue = 1f;
        public float m_duration = 1f;
        private float m_time;
        private bool m_finished;

        internal bool Step(float dt, out float value)
        {
            m_time += dt;
            m_finished = m_time >= m_duration;
            value = Mathf.Lerp(m_startValue, m_endValue, m_duration > 0f ? m_time / m_duration : 1f);
            return m_finished;
        }

        internal void Restart() { m_time = 0f; m_finished = false; }
    }

    public List<Renderer> m_renderers = new List<Renderer>();
    public List<FadeProperty> m_fadeProperties = new List<FadeProperty>();
    public bool m_triggerOnStart = true;
    private bool m_started;

    private void Start() { if (m_triggerOnStart) Trigger(); }

    public void Trigger()
    {
        m_started = true;
        foreach (FadeProperty p in m_fadeProperties) p.Restart();
    }

    private void Update()
    {
        if (!m_started) return;
        foreach (FadeProperty p in m_fadeProperties)
        {
            p.Step(Time.deltaTime, out float value);
            MaterialMan.instance.SetValue(gameObject, Shader.PropertyToID(p.m_propertyName), value);
        }
    }
}

// Per-object shader values: one property block per object, set on all its renderers.
public class MaterialMan
{
    private class PropertyContainer
    {
        public List<Renderer> m_assignedRenderers = new List<Renderer>();
        public Dictionary<int, object> m_shaderProperties = new Dictionary<int, object>();
        private readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();

        public PropertyContainer(GameObject go) { go.GetComponentsInChildren<Renderer>(true, m_assignedRenderers); }

        public void UpdateBlock()
        {
            m_block.Clear();
            foreach (KeyValuePair<int, object> kv in m_shaderProperties)
            {
                if (kv.Value is float f) m_block.SetFloat(kv.Key, f);
                else if (kv.Value is Color c) m_block.SetColor(kv.Key, c);
                else if (kv.Value is Vector4 v) m_block.SetVector(kv.Key, v);
            }
            foreach (Renderer r in m_assignedRenderers) if (r != null) r.SetPropertyBlock(m_block);
        }
    }

    private static MaterialMan s_instance;
    public static MaterialMan instance => s_instance ??= new MaterialMan();

    private Dictionary<int, PropertyContainer> m_blocks = new Dictionary<int, PropertyContainer>();

    public void SetValue(GameObject go, int nameID, float value) { Set(go, nameID, value); }

    public void SetValue(GameObject go, int nameID, Color value) { Set(go, nameID, value); }

    public void SetValue(GameObject go, int nameID, Vector4 value) { Set(go, nameID, value); }

    private void Set(GameObject go, int nameID, object value)
    {
        int id = go.GetInstanceID();
        if (!m_blocks.TryGetValue(id, out PropertyContainer c)) m_blocks[id] = c = new PropertyContainer(go);
        c.m_shaderProperties[nameID] = value;
        c.UpdateBlock();
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_blocks.TryGetValue(go.GetInstanceID(), out PropertyContainer c) && c.m_shaderProperties.Remove(nameID)) c.UpdateBlock();
    }
}

// A piece's material picked once from its list (by the piece's place, so it stays the same each load).
public class MaterialVariation : MonoBehaviour
{
    public class MaterialEntry
    {
        public Material m_material;
    }

    public int m_materialIndex;
    public List<MaterialEntry> m_materials = new List<MaterialEntry>();
    private bool m_isSet;
    private int m_checks;

    private void Update()
    {
        if (m_isSet || m_checks >= 5) return;
        m_checks++;
        Renderer r = GetComponent<Renderer>();
        if (r == null || m_materials.Count == 0) return;
        Vector3 p = transform.position;
        int pick = Mathf.Abs(Mathf.FloorToInt(p.x * 7f + p.z * 13f)) % m_materials.Count;
        Material[] mats = r.sharedMaterials;
        if (m_materialIndex >= mats.Length) return;
        mats[m_materialIndex] = m_materials[pick].m_material;
        r.sharedMaterials = mats;
        m_isSet = true;
    }
}

public class MaterialVariationSettings
{
    public Material[] m_materials;
}

// World objects take one variation set, slot by slot, then switch themselves off.
public class MaterialVariationWorld : MonoBehaviour
{
    public List<MaterialVariationSettings> m_variations = new List<MaterialVariationSettings>();

    private void Update()
    {
        enabled = false;
        if (m_variations.Count == 0) return;
        Vector3 p = transform.position;
        MaterialVariationSettings s = m_variations[Mathf.Abs(Mathf.FloorToInt(p.x * 7f + p.z * 13f)) % m_variations.Count];
        if (s.m_materials == null) return;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length && i < s.m_materials.Length; i++) if (s.m_materials[i] != null) mats[i] = s.m_materials[i];
            r.sharedMaterials = mats;
        }
    }
}

// A camera above the player that renders the sky's depth into a texture every few seconds.
public class DepthCamera : MonoBehaviour
{
    public float m_offset = 50f;
    public float m_updateInterval = 1f;
    public int m_textureSize = 256;
    public RenderTexture m_texture;
    private Camera m_camera;
    private float m_next;

    private void Awake()
    {
        m_camera = GetComponent<Camera>();
        m_texture = new RenderTexture(m_textureSize, m_textureSize, 24, RenderTextureFormat.ARGB32);
    }

    private void Update()
    {
        if (Time.time < m_next) return;
        m_next = Time.time + m_updateInterval;
        RenderDepth();
    }

    public void RenderDepth()
    {
        Camera main = Utils.GetMainCamera();
        Vector3 anchor = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : main != null ? main.transform.position : Vector3.zero;
        transform.position = anchor + Vector3.up * m_offset;
        Shader.SetGlobalTexture(Shader.PropertyToID("_SkyAlphaTexture"), m_texture);
    }
}

// The weather's mist: one live instance and its emission numbers.
public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    public int m_localEmission = 40;
    public int m_localEmissionPerUnit = 4;
    public float m_emissionMax = 2f;
    public float m_emissionPerUnit = 0.2f;
    public float m_distantEmissionMax = 4f;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }
}

// A water surface: its level, depth and waves.
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new List<WaterVolume>();

    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public float m_surfaceOffset;

    private void Awake() { Instances.Add(this); }

    private void OnDestroy() { Instances.Remove(this); }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        // m_heightmap is never read in this stub, and a negative m_forceDepth gives a fixed depth
        // of 1. The game's WaterVolume takes the depth from the terrain height under the point.
        float depth = m_forceDepth >= 0f ? m_forceDepth : 1f;
        float wave = (Mathf.Sin(point.x * 0.1f + Time.time) + Mathf.Sin(point.z * 0.13f + Time.time * 0.7f)) * 0.5f * depth * waveFactor;
        return transform.position.y + m_surfaceOffset + wave;
    }
}

// A new LOD group starts parked at a far reference point and comes back on its first update.
public class LodFadeInOut : MonoBehaviour
{
    private Vector3 m_originalLocalRef;
    private LODGroup m_lodGroup;

    private void Awake()
    {
        m_lodGroup = GetComponent<LODGroup>();
        if (m_lodGroup == null) return;
        m_originalLocalRef = m_lodGroup.localReferencePoint;
        m_lodGroup.localReferencePoint = new Vector3(999999f, 999999f, 999999f);
    }

    private void Update()
    {
        if (m_lodGroup != null) m_lodGroup.localReferencePoint = m_originalLocalRef;
        enabled = false;
    }
}

// Random tint values for an object's renderers.
public class RandomMaterialValues : MonoBehaviour
{
    public string m_property = "_Color";
    public Color m_min = new Color(1f, 1f, 1f, 1f);
    public Color m_max = new Color(1f, 1f, 1f, 1f);

    private void Start()
    {
        MaterialMan.instance.SetValue(gameObject, Shader.PropertyToID(m_property), Color.Lerp(m_min, m_max, UnityEngine.Random.value));
    }
}
