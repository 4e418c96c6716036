using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>One part of a far source: its mesh data, materials and local placement.</summary>
    internal sealed class FarPart
    {
        public Matrix4x4 Local;
        public Material[] Mats;
        public Vector3[] Pos;
        public Vector3[] Nrm;
        public Vector4[] Tan;
        public Vector2[] Uv;
        public int[][] Sub;
        /// <summary>
        /// Ready and Failed are separate flags, so a part can be neither yet.
        /// </summary>
        public bool Ready;
        public bool Failed;
        public bool IsCap;
    }

    /// <summary>A far-drawn building source and its parts.</summary>
    internal sealed class FarSource
    {
        public int Prefab;
        public string Name;
        public bool Ready;
        public bool Failed;
        public int Vertices;
        public bool Closed;
        public Bounds LocalBounds;
        /// <summary>
        /// Bounds is a struct with a zero default, so this flag tells whether LocalBounds holds a
        /// real value.
        /// </summary>
        public bool HasBounds;
        public float LastUsed;
        public List<FarPart> Parts = new List<FarPart>();
    }
}
