// Stand-in for the engine's asset bundles: a bundle loaded from a file or bytes hands out blank placeholder
// shaders, compute shaders, materials and textures named after the asset asked for. A bundle file is plain text
// listing the assets it holds, one a line: `Type name` (e.g. `Shader EBM/Piece`, `ComputeShader EbmCull`).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<(Type, string), Object> m_Loaded = new Dictionary<(Type, string), Object>();
        static readonly List<AssetBundle> s_Open = new List<AssetBundle>();

        // (type name, asset name) of a file's assets; null for a bundle from bytes, which holds whatever is asked
        readonly List<(string Type, string Name)> m_Listed;

        AssetBundle(string name, List<(string, string)> listed = null) { this.name = name; m_Listed = listed; s_Open.Add(this); }

        /// <summary>A bundle for an existing file (null when the file is missing, as a failed load gives).</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var listed = new List<(string, string)>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 2) listed.Add((f[0], f[1].Trim()));
            }
            return new AssetBundle(Path.GetFileName(path), listed);
        }
        public static AssetBundle LoadFromMemory(byte[] binary) => binary != null && binary.Length > 0 ? new AssetBundle("memory bundle") : null;
        internal static bool Keeps(Object o) => s_Open.Exists(b => b == (object)o || b.m_Loaded.ContainsValue(o));

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        /// <summary>The same placeholder each time for a type and name.</summary>
        public Object LoadAsset(string name, Type type)
        {
            if (string.IsNullOrEmpty(name) || m_Listed != null && !m_Listed.Exists(a => a.Name == name && (type == typeof(Object) || a.Type == type.Name))) return null;
            if (m_Loaded.TryGetValue((type, name), out var o) && o != null) return o;
            o = type == typeof(ComputeShader) ? new ComputeShader(name)
                : type == typeof(Material) ? new Material(Shader.Find(name)) { name = name }
                : type == typeof(Texture2D) || type == typeof(Texture) ? new Texture2D(4, 4) { name = name }
                : type == typeof(Shader) || type == typeof(Object) ? Shader.Find(name)
                : null;
            if (o != null) m_Loaded[(type, name)] = o;
            return o;
        }
        /// <summary>The listed assets of that type (a bundle from bytes lists none).</summary>
        public T[] LoadAllAssets<T>() where T : Object
            => (m_Listed ?? new List<(string Type, string Name)>()).FindAll(a => a.Type == typeof(T).Name).ConvertAll(a => LoadAsset<T>(a.Name)).ToArray();
        public Object[] LoadAllAssets() => new Object[0];
        public bool Contains(string name) => m_Listed != null && m_Listed.Exists(a => a.Name == name);
        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Open.Remove(this);
            if (unloadAllLoadedObjects) foreach (var o in m_Loaded.Values) Object.DestroyImmediate(o);
            m_Loaded.Clear();
            Object.DestroyImmediate(this);
        }
    }
}
