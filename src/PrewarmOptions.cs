/*
 * Holds settings as public mutable fields; Default is one shared instance, so changing its fields
 * affects every reader of it.
 */
using System;
using UnityEngine;

namespace BelriNia.EasyBake
{
    internal class PrewarmOptions
    {
        public int PrefabsPerFrame = 24;
        public float FrameBudgetMs = 8f;
        public int MaxTransformCount;
        public float SlowInstantiateThresholdMs = 500f;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string SkipNameContains = string.Empty;
        public bool SkipStatefulComponents = true;
        public Func<GameObject, bool> Eligible;
        public string PersistSlowSkipPath;
        public bool Verbose;
        public static readonly PrewarmOptions Default = new PrewarmOptions();
    }
}
