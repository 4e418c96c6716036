// Stand-in for the engine's shaders, materials and property blocks: shaders are named placeholders with a
// declared property and pass list, materials and blocks keep every value and keyword set on them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Values kept by property id.</summary>
    internal sealed class PropertyBag
    {
        /// <summary>
        /// Keeps shader, material and property-block state in memory, and nothing reaches a GPU.
        /// PropertyToID hands out ids counting up from 1. Every setter stores its value in a
        /// PropertyBag dictionary keyed by that id, and the getters read it back with a type check,
        /// falling back to zero or default. Shaders made by Create or Find are filed by name in
        /// static tables, alongside global values and keywords, and these persist until
        /// ResetGlobals. A material copy or clone copies the bags entry by entry, so the two never
        /// share tables.
        /// </summary>
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        internal void Set(int id, object v) => Values[id] = v;
        internal T Get<T>(int id, T fallback = default) => Values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        internal bool Has<T>(int id) => Values.TryGetValue(id, out var v) && v is T;
        internal float GetFloat(int id) => Values.TryGetValue(id, out var v) ? v switch { float f => f, int i => i, _ => 0f } : 0f;
        internal bool HasFloat(int id) => Values.TryGetValue(id, out var v) && (v is float || v is int);
    }

    public struct LocalKeyword
    {
        public string name { get; }
        public bool isValid { get; }
        public LocalKeyword(Shader shader, string name) { this.name = name; isValid = shader != null && !string.IsNullOrEmpty(name); }
        public override string ToString() => name;
    }

    public struct LocalKeywordSpace
    {
        readonly Shader m_Shader;
        internal LocalKeywordSpace(Shader shader) { m_Shader = shader; }
        /// <summary>A placeholder shader accepts every keyword.</summary>
        public LocalKeyword FindKeyword(string name) => new LocalKeyword(m_Shader, name);
        /// <summary>
        /// Always empty here, whereas Unity lists the keywords the shader declares.
        /// </summary>
        public LocalKeyword[] keywords => new LocalKeyword[0];
    }

    /// <summary>A shader: a name, a declared property and pass list, and support everywhere. Global shader
    /// values are kept in static dictionaries.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly PropertyBag s_Globals = new PropertyBag();
        static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();

        readonly List<(string name, ShaderPropertyType type)> m_Props = new List<(string, ShaderPropertyType)>();
        readonly List<string> m_Passes = new List<string>();

        /// <summary>
        /// Always true here; in Unity it is false when the shader cannot run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Settable here, with a default of 2000 for every shader; in Unity it is read-only and
        /// comes from the shader's own Queue tag.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public int passCount => m_Passes.Count;
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(this);

        Shader(string name) { this.name = name; }

        /// <summary>Makes a shader with these passes and properties and files it under its name for Find
        /// (the host uses it to give game shaders their properties). Null passes give FORWARD and ShadowCaster.</summary>
        public static Shader Create(string name, string[] passes, params (string name, ShaderPropertyType type)[] properties)
        {
            var s = new Shader(name);
            s.m_Passes.AddRange(passes ?? new[] { "FORWARD", "ShadowCaster" });
            s.m_Props.AddRange(properties);
            s_Found[name] = s;
            return s;
        }
        /// <summary>The shader of that name; an unknown name gives a blank placeholder (kept for the next Find).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // An unknown name makes and files a blank shader with FORWARD and ShadowCaster passes
            // and no properties, so this never gives null for a non-null name; Unity's Shader.Find
            // gives null when no shader of that name exists.
            return s_Found.TryGetValue(name, out var s) && s != null ? s : Create(name, null);
        }

        public static int PropertyToID(string name)
        {
            name ??= "";
            if (!s_Ids.TryGetValue(name, out int id)) { id = s_Names.Count + 1; s_Ids[name] = id; s_Names.Add(name); }
            return id;
        }
        internal static string IdToName(int id) => id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : null;

        public int GetPropertyCount() => m_Props.Count;
        public string GetPropertyName(int index) => m_Props[index].name;
        public int GetPropertyNameId(int index) => PropertyToID(m_Props[index].name);
        public ShaderPropertyType GetPropertyType(int index) => m_Props[index].type;
        public int FindPropertyIndex(string name) => m_Props.FindIndex(p => p.name == name);
        internal int FindPass(string pass) => m_Passes.FindIndex(p => string.Equals(p, pass, StringComparison.OrdinalIgnoreCase));
        internal bool Declares(int id) { string n = IdToName(id); return n != null && FindPropertyIndex(n) >= 0; }

        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => s_Globals.Set(nameID, value);
        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => s_Globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => SetGlobalMatrix(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, GraphicsBuffer value) => s_Globals.Set(nameID, value);
        public static void SetGlobalBuffer(string name, GraphicsBuffer value) => SetGlobalBuffer(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => s_Globals.Set(nameID, value);
        public static float GetGlobalFloat(int nameID) => s_Globals.GetFloat(nameID);
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static int GetGlobalInt(int nameID) => (int)s_Globals.GetFloat(nameID);
        public static int GetGlobalInt(string name) => GetGlobalInt(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.Get<Vector4>(nameID);
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => s_Globals.Get<Color>(nameID);
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => s_Globals.Get<Texture>(nameID);
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
        public static Matrix4x4 GetGlobalMatrix(int nameID) => s_Globals.Get<Matrix4x4>(nameID);
        public static Matrix4x4 GetGlobalMatrix(string name) => GetGlobalMatrix(PropertyToID(name));
        public static void EnableKeyword(string keyword) => s_GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_GlobalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => s_GlobalKeywords.Contains(keyword);
        /// <summary>Forgets found shaders, global values and keywords (tests use it between worlds).</summary>
        public static void ResetGlobals() { s_Found.Clear(); s_Globals.Values.Clear(); s_GlobalKeywords.Clear(); }
    }

    /// <summary>A material: its shader, keywords and every property value set on it.</summary>
    public class Material : Object
    {
        internal PropertyBag m_Props = new PropertyBag();
        Dictionary<int, (Vector2 offset, Vector2 scale)> m_TexST = new Dictionary<int, (Vector2, Vector2)>();
        readonly List<string> m_Keywords = new List<string>();
        int m_Queue = -1;
        static readonly int s_Color = Shader.PropertyToID("_Color"), s_MainTex = Shader.PropertyToID("_MainTex");

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public int passCount => shader != null ? shader.passCount : 0;
        /// <summary>The queue set on the material, else the shader's.</summary>
        public int renderQueue { get => m_Queue >= 0 ? m_Queue : shader != null ? shader.renderQueue : 2000; set => m_Queue = value; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; enableInstancing = source.enableInstancing;
            m_Queue = source.m_Queue; doubleSidedGI = source.doubleSidedGI;
            CopyPropertiesFromMaterial(source);
        }

        internal override void OnInstantiated(Object source)
        {
            // a clone gets its own value tables
            m_Props = new PropertyBag(); m_TexST = new Dictionary<int, (Vector2, Vector2)>();
            CopyPropertiesFromMaterial((Material)source);
        }

        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(s_MainTex); set => SetTextureOffset(s_MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(s_MainTex); set => SetTextureScale(s_MainTex, value); }

        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); if (value != null) foreach (var k in value) EnableKeyword(k); } }
        public LocalKeyword[] enabledKeywords { get => m_Keywords.Select(k => new LocalKeyword(shader, k)).ToArray(); set => shaderKeywords = value?.Select(k => k.name).ToArray(); }
        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void EnableKeyword(in LocalKeyword keyword) => EnableKeyword(keyword.name);
        public void DisableKeyword(in LocalKeyword keyword) => DisableKeyword(keyword.name);
        public bool IsKeywordEnabled(in LocalKeyword keyword) => IsKeywordEnabled(keyword.name);

        /// <summary>True when the shader declares the property or a value was set for it.</summary>
        public bool HasProperty(int nameID) => m_Props.Values.ContainsKey(nameID) || m_TexST.ContainsKey(nameID) || (shader != null && shader.Declares(nameID));
        /// <summary>
        /// Unity answers HasProperty from the shader's declared properties only, so an id that is
        /// set on the material but not declared gives false there and true here.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasFloat(string name) => m_Props.HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => m_Props.HasFloat(nameID);
        public bool HasInt(string name) => m_Props.HasFloat(Shader.PropertyToID(name));
        public bool HasColor(string name) => m_Props.Has<Color>(Shader.PropertyToID(name));
        public bool HasVector(string name) => m_Props.Has<Vector4>(Shader.PropertyToID(name));
        public bool HasTexture(string name) => m_Props.Has<Texture>(Shader.PropertyToID(name));
        public bool HasMatrix(string name) => m_Props.Has<Matrix4x4>(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => m_Props.Set(nameID, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => m_Props.Set(nameID, value);
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => m_Props.Set(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Props.Set(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public void SetFloatArray(int nameID, float[] values) => m_Props.Set(nameID, (float[])values.Clone());
        public void SetFloatArray(string name, float[] values) => SetFloatArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, Vector4[] values) => m_Props.Set(nameID, (Vector4[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => m_Props.Set(nameID, (Matrix4x4[])values.Clone());

        public float GetFloat(int nameID) => m_Props.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)m_Props.GetFloat(nameID);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => (int)m_Props.GetFloat(nameID);
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Props.Values.TryGetValue(nameID, out var v) && v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : m_Props.Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Props.Values.TryGetValue(nameID, out var v) && v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : m_Props.Get<Vector4>(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int nameID) => m_Props.Get<Matrix4x4>(nameID);
        public Matrix4x4 GetMatrix(string name) => GetMatrix(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public float[] GetFloatArray(string name) => m_Props.Get<float[]>(Shader.PropertyToID(name));

        public void SetTextureOffset(int nameID, Vector2 value) => m_TexST[nameID] = (value, GetTextureScale(nameID));
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) => m_TexST[nameID] = (GetTextureOffset(nameID), value);
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public Vector2 GetTextureOffset(int nameID) => m_TexST.TryGetValue(nameID, out var st) ? st.offset : new Vector2(0f, 0f);
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => m_TexST.TryGetValue(nameID, out var st) ? st.scale : new Vector2(1f, 1f);
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));

        /// <summary>Ids of the texture properties: declared by the shader or set on the material.</summary>
        public int[] GetTexturePropertyNameIDs()
        {
            var ids = new List<int>();
            if (shader != null) for (int i = 0; i < shader.GetPropertyCount(); i++) if (shader.GetPropertyType(i) == ShaderPropertyType.Texture) ids.Add(shader.GetPropertyNameId(i));
            // Unity lists only the shader's texture properties; this loop also adds ids that
            // merely hold a Texture on the material.
            foreach (var kv in m_Props.Values) if (kv.Value is Texture && !ids.Contains(kv.Key)) ids.Add(kv.Key);
            return ids.ToArray();
        }
        public void GetTexturePropertyNameIDs(List<int> outNames) { outNames.Clear(); outNames.AddRange(GetTexturePropertyNameIDs()); }
        public string[] GetTexturePropertyNames() => GetTexturePropertyNameIDs().Select(Shader.IdToName).ToArray();
        public void GetTexturePropertyNames(List<string> outNames) { outNames.Clear(); outNames.AddRange(GetTexturePropertyNames()); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.m_Props.Values) m_Props.Values[kv.Key] = kv.Value;
            foreach (var kv in mat.m_TexST) m_TexST[kv.Key] = kv.Value;
            shaderKeywords = mat.shaderKeywords;
        }
        public int FindPass(string passName) => shader != null ? shader.FindPass(passName) : -1;
        /// <summary>
        /// Only checks that the index is in range; Unity's SetPass also activates that pass for
        /// immediate drawing, which never happens here.
        /// </summary>
        public bool SetPass(int pass) => pass >= 0 && pass < passCount;
    }

    /// <summary>Per-draw property overrides: keeps what is set.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyBag m_Props = new PropertyBag();
        public void Clear() => m_Props.Values.Clear();

        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => m_Props.Set(nameID, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => m_Props.Set(nameID, value);
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => m_Props.Set(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Props.Set(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => SetBuffer(Shader.PropertyToID(name), value);
        public void SetFloatArray(int nameID, float[] values) => m_Props.Set(nameID, (float[])values.Clone());
        public void SetFloatArray(string name, float[] values) => SetFloatArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(int nameID, List<float> values) => m_Props.Set(nameID, values.ToArray());
        public void SetVectorArray(int nameID, Vector4[] values) => m_Props.Set(nameID, (Vector4[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, List<Vector4> values) => m_Props.Set(nameID, values.ToArray());
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => m_Props.Set(nameID, (Matrix4x4[])values.Clone());
        public void SetMatrixArray(string name, Matrix4x4[] values) => SetMatrixArray(Shader.PropertyToID(name), values);

        public float GetFloat(int nameID) => m_Props.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)m_Props.GetFloat(nameID);
        public int GetInteger(int nameID) => (int)m_Props.GetFloat(nameID);
        public Color GetColor(int nameID) => m_Props.Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Props.Get<Vector4>(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int nameID) => m_Props.Get<Matrix4x4>(nameID);
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public float[] GetFloatArray(int nameID) => m_Props.Get<float[]>(nameID);
        /// <summary>The buffer set under the id (GraphicsBuffer or ComputeBuffer), or null.</summary>
        public object GetBuffer(int nameID) => m_Props.Values.TryGetValue(nameID, out var v) && (v is GraphicsBuffer || v is ComputeBuffer) ? v : null;

        public bool HasProperty(int nameID) => m_Props.Values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => m_Props.HasFloat(nameID);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasInt(int nameID) => m_Props.HasFloat(nameID);
        public bool HasColor(int nameID) => m_Props.Has<Color>(nameID);
        public bool HasVector(int nameID) => m_Props.Has<Vector4>(nameID);
        public bool HasVector(string name) => HasVector(Shader.PropertyToID(name));
        public bool HasMatrix(int nameID) => m_Props.Has<Matrix4x4>(nameID);
        public bool HasTexture(int nameID) => m_Props.Has<Texture>(nameID);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));
        public bool HasBuffer(int nameID) => GetBuffer(nameID) != null;
        public bool HasBuffer(string name) => HasBuffer(Shader.PropertyToID(name));
    }
}
