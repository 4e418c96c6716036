// Stand-in for the engine's asset bundles: a bundle loaded from a file or bytes hands out blank placeholder
// shaders, compute shaders, materials and textures named after the asset asked for.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<(Type, string), Object> m_Loaded = new Dictionary<(Type, string), Object>();
        static readonly List<AssetBundle> s_Open = new List<AssetBundle>();

        AssetBundle(string name) { this.name = name; s_Open.Add(this); }

        /// <summary>A bundle for an existing file (null when the file is missing, as a failed load gives).</summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle(Path.GetFileName(path)) : null;
        public static AssetBundle LoadFromMemory(byte[] binary) => binary != null && binary.Length > 0 ? new AssetBundle("memory bundle") : null;
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Open.ToArray();

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        /// <summary>The same placeholder each time for a type and name.</summary>
        public Object LoadAsset(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_Loaded.TryGetValue((type, name), out var o) && o != null) return o;
            o = type == typeof(ComputeShader) ? new ComputeShader(name)
                : type == typeof(Material) ? new Material(Shader.Find(name)) { name = name }
                : type == typeof(Texture2D) || type == typeof(Texture) ? new Texture2D(4, 4) { name = name }
                : type == typeof(Shader) || type == typeof(Object) ? Shader.Find(name)
                : null;
            if (o != null) m_Loaded[(type, name)] = o;
            return o;
        }
        /// <summary>A placeholder bundle lists no assets.</summary>
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public Object[] LoadAllAssets() => new Object[0];
        public string[] GetAllAssetNames() => new string[0];
        public bool Contains(string name) => false;
        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Open.Remove(this);
            if (unloadAllLoadedObjects) foreach (var o in m_Loaded.Values) Object.DestroyImmediate(o);
            m_Loaded.Clear();
            Object.DestroyImmediate(this);
        }
    }
}
