/*
 * Picks the tall tree-like prefabs out of the game's zone vegetation list and numbers them as far
 * "kinds", up to a limit. For each relevant vegetation entry it records the placement settings and
 * the prefab's blocking colliders, as shapes in prefab-local space. Build is the entry point: it
 * ranks candidates by an estimated placement weight and keeps the heaviest. It then walks the raw
 * list again to make Entry records for the kept kinds and for earlier entries that have colliders,
 * which become blockers. An optional SrcCounts delegate can replace each entry's min/max counts,
 * and the results go into static fields together with a 32-bit hash of the entry settings.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake.Far {
  internal static class FarVegKinds {
    internal const int DefaultMaxKinds = 24;
    internal const float DefaultMinHeight = 4f;
    private static List<KindInfo> s_kinds = new List<KindInfo>();
    private static Dictionary<int, int> s_byHash = new Dictionary<int, int>();
    private static Entry[] s_entries = new Entry[0];
    internal static int Count { get { return s_kinds.Count; } }
    internal static uint ListHash { get; private set; }
    internal static string CountsSay { get; private set; } = "raw list counts";
    /// <summary>
    /// Each accessor copies s_kinds into a local first, so a Build that swaps the list mid-call
    /// cannot mix two lists; an out-of-range kind gives null, false, "?" or 0 rather than throwing.
    /// </summary>
    internal static GameObject Prefab(int k) { List<KindInfo> l = s_kinds; return k >= 0 && k < l.Count ? l[k].Prefab : null; }
    internal static bool Distant(int k) { List<KindInfo> l = s_kinds; return k >= 0 && k < l.Count && l[k].Distant; }
    internal static string Name(int k) { List<KindInfo> l = s_kinds; return k >= 0 && k < l.Count ? l[k].Name : "?"; }
    /// <summary>
    /// Returns -1 for any hash that is not a kept kind, including blocker prefabs.
    /// </summary>
    internal static int KindOfPrefabHash(int hash) { int k; return s_byHash.TryGetValue(hash, out k) ? k : -1; }   // an Entry's blocker carries its prefab's hash
    internal static float Height(int k) { List<KindInfo> l = s_kinds; return k >= 0 && k < l.Count ? l[k].Height : 0f; }
    internal static Entry[] Entries { get { return s_entries; } }

    // Worn onto FAT's FarVegetationCounts: the entry counts it would use, asked per enabled vegetation entry.
    // Absent -> the raw count list.
    internal delegate bool FarCountsFn(ZoneSystem.ZoneVegetation v, out float min, out float max);
    internal static FarCountsFn SrcCounts;

    /// <summary>
    /// Uses the defaults of 24 kinds and 4 m minimum height.
    /// </summary>
    internal static bool Build() { return Build(DefaultMaxKinds, DefaultMinHeight); }
    internal static bool Build(int maxKinds, float minHeight) {
      ZoneSystem zs = ZoneSystem.instance;
      // Returning false here leaves every previously published kind, entry and hash untouched.
      if (zs == null || zs.m_vegetation == null || zs.m_vegetation.Count == 0) return false;
      List<KindInfo> cand = new List<KindInfo>();
      int enabled = 0, tooLow = 0, notTree = 0;
      // Trees only: a "kind" is a prefab that places trees; rocks are left out.
      foreach (ZoneSystem.ZoneVegetation v in zs.m_vegetation) {
        if (v == null || !v.m_enable || v.m_prefab == null) continue;
        enabled++;
        // TreeBase is tested first, so a tree is kept whatever its name; MineRock5 or MineRock
        // excludes the prefab; otherwise only a Destructible that IsRock rejects counts, as a "big
        // plant".
        string what = v.m_prefab.GetComponent<TreeBase>() != null ? "tree"
                    : v.m_prefab.GetComponent<MineRock5>() != null || v.m_prefab.GetComponent<MineRock>() != null ? null
                    : v.m_prefab.GetComponent<Destructible>() != null && !IsRock(v.m_prefab) ? "big plant" : null;
        if (what == null) { notTree++; continue; }
        // A prefab with no renderers measures 0 m and so falls under any positive minHeight.
        float h = PrefabHeight(v.m_prefab);
        if (h < minHeight) { tooLow++; continue; }
        int hash = v.m_prefab.name.GetStableHashCode();
        // Estimated trees per zone: mean group size times either m_max (when below 1) or the mean
        // of m_min and m_max, times the number of biome bits. Example: group 1..3 gives 2, min 2
        // max 4 gives 3, two biome bits give 2, so weight 12.
        float count = ((v.m_groupSizeMin + v.m_groupSizeMax) * 0.5f) *
                      (v.m_max < 1f ? v.m_max : (v.m_min + v.m_max) * 0.5f) * Mathf.Max(1, CountBits((int)v.m_biome));
        // Several list entries can share one prefab: their weights add and their biomes are OR-ed
        // into the first candidate.
        KindInfo ex = cand.Find(delegate(KindInfo k) { return k.Hash == hash; });
        if (ex != null) { ex.Weight += count; ex.Biome |= v.m_biome; }
        else {
          ZNetView zv = v.m_prefab.GetComponent<ZNetView>();
          cand.Add(new KindInfo { Prefab = v.m_prefab, Name = v.m_prefab.name, Hash = hash,
                                  Distant = zv != null && zv.m_distant, Height = h, Weight = count, Biome = v.m_biome,
                                  What = what });
        }
      }
      // Sorted heaviest first, so the trim below drops the lightest kinds and kind 0 is the most
      // common tree.
      cand.Sort(delegate(KindInfo a, KindInfo b) { return b.Weight.CompareTo(a.Weight); });
      // Example: 30 candidates with maxKinds 24 gives cut 6, removing indices 24..29.
      int cut = Math.Max(0, cand.Count - maxKinds);
      if (cut > 0) cand.RemoveRange(maxKinds, cut);
      Dictionary<int, int> byHash = new Dictionary<int, int>();
      // Kind numbers are positions in the sorted, trimmed list.
      for (int i = 0; i < cand.Count; i++) byHash[cand[i].Hash] = i;
      // The blockers are the entries that could have been placed before a kept tree: an entry that comes AFTER
      // every kept entry in the raw list is not recorded as a blocker.
      int lastKept = -1;
      // Finds the raw index of the last enabled entry whose prefab is a kept kind; entries past it
      // are not turned into blockers below.
      for (int i = 0; i < zs.m_vegetation.Count; i++) {
        ZoneSystem.ZoneVegetation v = zs.m_vegetation[i];
        if (v != null && v.m_enable && v.m_prefab != null && byHash.ContainsKey(v.m_prefab.name.GetStableHashCode())) lastKept = i;
      }
      // What a blocker is built from: the prefab's own colliders on these layers, as shapes in its local space.
      int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
      // Read once so every shape in this Build follows the same trigger rule that is logged below.
      bool triggers = Physics.queriesHitTriggers;
      int blockers = 0, blockBoxes = 0, meshBoxes = 0;
      List<Entry> ents = new List<Entry>();
      uint lh = 2166136261u;   // the FNV-1a offset basis
      FarCountsFn counts = SrcCounts;
      int CountsDiffer = 0, CountsNull = 0, CountsCalls = 0;
      string CountsExample = null;
      // Second pass in raw list order: each kept-kind entry becomes an Entry with its kind number,
      // and each other entry becomes a blocker with Kind -1 if it qualifies.
      for (int i = 0; i < zs.m_vegetation.Count; i++) {
        ZoneSystem.ZoneVegetation v = zs.m_vegetation[i];
        if (v == null || !v.m_enable || v.m_prefab == null) continue;
        int hash = v.m_prefab.name.GetStableHashCode();
        float footR;
        Shape[] shapes = BlockShapes(v.m_prefab, mask, triggers, ref meshBoxes, out footR);
        int kind;
        if (!byHash.TryGetValue(hash, out kind)) {
          // A prefab with no collider at all is not a blocker (the grass, the flowers) and not worth a number either.
          if (i > lastKept || shapes.Length == 0) continue;
          kind = -1; blockers++;
        }
        blockBoxes += shapes.Length;
        // Name and AltBiomeParent come from the vegetation entry, not the prefab; Index keeps the
        // raw list position, so entries stay in list order.
        Entry e = new Entry {
          Index = i, Kind = kind, PrefabHash = hash, Name = v.m_name, AltBiomeParent = v.AltBiomeParent,
          HasZNetView = v.m_prefab.GetComponent<ZNetView>() != null,
          LodFadeWords = LodFadeWordsOf(v.m_prefab),
          FixedWords = FixedWordsOf(v.m_prefab),
          Biome = v.m_biome, BiomeArea = v.m_biomeArea,
          Min = v.m_min, Max = v.m_max, ForcePlacement = v.m_forcePlacement,
          ScaleMin = v.m_scaleMin, ScaleMax = v.m_scaleMax, RandTilt = v.m_randTilt,
          ChanceToUseGroundTilt = v.m_chanceToUseGroundTilt, BlockCheck = v.m_blockCheck,
          SnapToStaticSolid = v.m_snapToStaticSolid, MinAltitude = v.m_minAltitude, MaxAltitude = v.m_maxAltitude,
          MinVegetation = v.m_minVegetation, MaxVegetation = v.m_maxVegetation,
          MinOceanDepth = v.m_minOceanDepth, MaxOceanDepth = v.m_maxOceanDepth,
          MinTilt = v.m_minTilt, MaxTilt = v.m_maxTilt,
          TerrainDeltaRadius = v.m_terrainDeltaRadius, MinTerrainDelta = v.m_minTerrainDelta, MaxTerrainDelta = v.m_maxTerrainDelta,
          MinDistanceFromCenter = v.m_minDistanceFromCenter, MaxDistanceFromCenter = v.m_maxDistanceFromCenter,
          InForest = v.m_inForest, ForestMin = v.m_forestTresholdMin, ForestMax = v.m_forestTresholdMax,
          SurroundCheckVegetation = v.m_surroundCheckVegetation, SurroundCheckLayers = v.m_surroundCheckLayers,
          SurroundCheckDistance = v.m_surroundCheckDistance, SurroundBetterThanAverage = v.m_surroundBetterThanAverage,
          SnapToWater = v.m_snapToWater, GroundOffset = v.m_groundOffset,
          GroupSizeMin = v.m_groupSizeMin, GroupSizeMax = v.m_groupSizeMax, GroupRadius = v.m_groupRadius,
          Shapes = shapes, FootR = footR
        };
        // Where FAT answers for an entry, its counts replace the list's own; the hash folds them in.
        if (counts != null) {
          // Counts every enabled entry the delegate is asked about, whether or not it answers.
          ++CountsCalls;
          float fMin, fMax;
          // A false return keeps the list's own Min and Max; a true one overwrites them even when
          // equal.
          if (counts(v, out fMin, out fMax)) {
            if (fMin != e.Min || fMax != e.Max) {
              // Only the first differing entry is kept as the example for the log.
              if (CountsExample == null) CountsExample = v.m_prefab.name + ' ' + e.Min.ToString("0.##") + ".." + e.Max.ToString("0.##") + " -> " + fMin.ToString("0.##") + ".." + fMax.ToString("0.##");
              ++CountsDiffer;
            }
            e.Min = fMin; e.Max = fMax;
          } else ++CountsNull;
        }
        ents.Add(e);
        // The hash is folded in entry order, so reordering the list changes it even with identical
        // settings. Shapes, FootR, LodFadeWords and FixedWords are not folded in.
        lh = Mix(lh, i); lh = Mix(lh, hash); lh = Mix(lh, kind); lh = Mix(lh, (int)e.Biome); lh = Mix(lh, (int)e.BiomeArea);
        // Each float enters as its raw 32-bit pattern, so exact bit equality is what keeps the
        // hash unchanged.
        foreach (float f in new float[] { e.Min, e.Max, e.ScaleMin, e.ScaleMax, e.RandTilt, e.ChanceToUseGroundTilt, e.MinAltitude, e.MaxAltitude,
          e.MinVegetation, e.MaxVegetation, e.MinOceanDepth, e.MaxOceanDepth, e.MinTilt, e.MaxTilt, e.TerrainDeltaRadius, e.MinTerrainDelta, e.MaxTerrainDelta,
          e.MinDistanceFromCenter, e.MaxDistanceFromCenter, e.ForestMin, e.ForestMax, e.SurroundCheckDistance, e.SurroundBetterThanAverage, e.GroundOffset, e.GroupRadius })
          lh = Mix(lh, BitConverter.ToInt32(BitConverter.GetBytes(f), 0));   // bit pattern
        // The seven flags are packed into one int as bits 1, 2, 4 … 64 so they cost one mix step.
        lh = Mix(lh, (e.ForcePlacement ? 1 : 0) | (e.BlockCheck ? 2 : 0) | (e.SnapToStaticSolid ? 4 : 0) | (e.InForest ? 8 : 0) |
                     (e.SurroundCheckVegetation ? 16 : 0) | (e.SnapToWater ? 32 : 0) | (e.HasZNetView ? 64 : 0));
        lh = Mix(lh, e.SurroundCheckLayers); lh = Mix(lh, e.GroupSizeMin); lh = Mix(lh, e.GroupSizeMax);
        // A null name hashes the same as an empty one.
        lh = Mix(lh, (e.Name ?? "").GetStableHashCode()); lh = Mix(lh, (e.AltBiomeParent ?? "").GetStableHashCode());
      }
      // Everything is published only after both passes finish, so readers see the old state or the
      // new, never a partial build.
      s_kinds = cand; s_byHash = byHash; s_entries = ents.ToArray(); ListHash = lh;
      // Replayed entries are all entries minus blockers, which is the kept-kind entries.
      EasyBakeLog.Info("[FarVeg] " + cand.Count + " far kind(s), " + (s_entries.Length - blockers) + " vegetation entr(ies) replayed + " +
        blockers + " blocker entr(ies) (" + blockBoxes + " block collider(s), " + meshBoxes + " mesh collider(s) as their bounds box; triggers " +
        (triggers ? "counted" : "ignored") + "), from " + enabled + " enabled entries " +
        "(" + notTree + " not a tree, " + tooLow + " under " + minHeight.ToString("0.#") + " m, " + cut + " over " + maxKinds + "); list hash " + lh.ToString("X8") + ".");
      // Also stored in CountsSay so the summary can be read after Build.
      CountsSay = counts == null ? "raw list counts" : "FAT's FarVegetationCounts: " + CountsDiffer + " of " + CountsCalls + " entr(ies) scaled" +
        (CountsExample != null ? " (e.g. " + CountsExample + ")" : "") + (CountsNull > 0 ? ", " + CountsNull + " unanswered (raw counts kept)" : "");
      EasyBakeLog.Info("[FarVeg] entry counts: " + CountsSay + ".");
      EasyBakeLog.Info("[FarVeg] far tree kinds kept (trees only, no rocks): " +
        string.Join(", ", cand.ConvertAll(delegate(KindInfo k) { return k.Name + " (" + k.What + ")"; }).ToArray()));
      EasyBakeLog.Debug("[FarVeg] kinds: " + string.Join(", ", cand.ConvertAll(delegate(KindInfo k) {
        return k.Name + " (" + k.What + ", " + k.Height.ToString("0.#") + " m, " + k.Biome + ", w " + k.Weight.ToString("0.#") +
               (k.Distant ? ", distant" : "") + ")"; }).ToArray()));
      return true;
    }
    private static bool IsRock(GameObject prefab) {
      // The object's name tells rock from tree first; otherwise a 'StaticRock' shader on any material.
      if (prefab.name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0) return true;
      // Names with "bush" or "stump" are also treated as rocks here, so such Destructibles never
      // become a "big plant".
      if (prefab.name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0) return true;
      if (prefab.name.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0) return true;
      foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
      foreach (Material m in r.sharedMaterials)
        if (m != null && m.shader != null && m.shader.name.IndexOf("StaticRock", StringComparison.OrdinalIgnoreCase) >= 0)
          return true;
      return false;
    }
    /// <summary>
    /// Each call XORs in a whole 32-bit value, not byte by byte, then multiplies by the 32-bit FNV
    /// prime, wrapping on overflow.
    /// </summary>
    private static uint Mix(uint h, int v) { return unchecked((h ^ (uint)v) * 16777619u); }
    /// <summary>
    /// Counts set bits, one per biome flag; example: 0b101 gives 2.
    /// </summary>
    private static int CountBits(int v) { int n = 0; for (; v != 0; v >>= 1) n += v & 1; return n; }

    // The prefab's enabled, active colliders on the masked layers as shapes (sphere / capsule / box / triangles /
    // convex points), each in the PREFAB's local space, plus a footprint radius about the local origin.
    // A prefab with no collider yields NO shapes.
    private static Shape[] BlockShapes(GameObject prefab, int mask, bool hitTriggers, ref int meshBoxes, out float footR) {
      footR = 0f; List<Shape> shapes = new List<Shape>();
      // m maps collider space into prefab-root space, so the root's own transform drops out of the
      // shapes.
      Matrix4x4 local = prefab.transform.worldToLocalMatrix;
      foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true)) {
        if (col == null || !col.enabled || (mask & (1 << col.gameObject.layer)) == 0) continue;
        // Triggers count only when physics queries hit them.
        if (col.isTrigger && !hitTriggers) continue;
        bool live = true;
        // Any inactive object from the collider up to the root, root included, excludes the
        // collider.
        for (Transform p = col.transform; p != null; p = p.parent) if (!p.gameObject.activeSelf) { live = false; break; }
        if (!live) continue;
        Matrix4x4 m = local * col.transform.localToWorldMatrix;
        // The radius is scaled by the largest per-axis scale, so it bounds every axis.
        float sx = m.GetColumn(0).magnitude, sy = m.GetColumn(1).magnitude, sz = m.GetColumn(2).magnitude;
        Shape s = null;
        SphereCollider sc = col as SphereCollider;
        // Type 0: A is the center and R the radius.
        if (sc != null) s = new Shape { Type = 0, A = m.MultiplyPoint3x4(sc.center), R = sc.radius * Mathf.Max(sx, Mathf.Max(sy, sz)) };
        CapsuleCollider cc = col as CapsuleCollider;
        if (cc != null) {
          Vector3 axis = cc.direction == 0 ? Vector3.right : cc.direction == 1 ? Vector3.up : Vector3.forward;
          // Half the distance between the two end-sphere centers, clamped at 0; example: height 4,
          // radius 0.5 gives 1.5, so A and B sit 1.5 either side of the center along the axis.
          float seg = Mathf.Max(0f, cc.height * 0.5f - cc.radius);
          // The capsule radius is scaled only by the two axes perpendicular to its direction.
          float perp = cc.direction == 0 ? Mathf.Max(sy, sz) : cc.direction == 1 ? Mathf.Max(sx, sz) : Mathf.Max(sx, sy);
          s = new Shape { Type = 1, A = m.MultiplyPoint3x4(cc.center - axis * seg), B = m.MultiplyPoint3x4(cc.center + axis * seg), R = cc.radius * perp };
        }
        BoxCollider bc = col as BoxCollider;
        // Type 2: A is the center and U, V, W are the three half-size axes after transform, so
        // rotation and skew are kept rather than turned into an axis-aligned box.
        if (bc != null) s = new Shape { Type = 2, A = m.MultiplyPoint3x4(bc.center),
          U = m.MultiplyVector(new Vector3(bc.size.x * 0.5f, 0f, 0f)), V = m.MultiplyVector(new Vector3(0f, bc.size.y * 0.5f, 0f)),
          W = m.MultiplyVector(new Vector3(0f, 0f, bc.size.z * 0.5f)) };
        MeshCollider mc = col as MeshCollider;
        if (mc != null) {
          if (mc.sharedMesh != null && mc.sharedMesh.isReadable) {
            Vector3[] pts = mc.sharedMesh.vertices;   // local space
            if (mc.convex) {
              Vector3[] world = new Vector3[pts.Length];
              for (int i = 0; i < pts.Length; i++) world[i] = m.MultiplyPoint3x4(pts[i]);
              // Type 4: the mesh vertices as a point cloud.
              s = new Shape { Type = 4, Pts = world };
            } else {
              // A non-convex mesh collider: its triangles go in individually (type 3), never as a box.
              int[] tris = mc.sharedMesh.triangles;
              // Every three consecutive points in Pts form one triangle.
              Vector3[] wtri = new Vector3[tris.Length];
              for (int i = 0; i < tris.Length; i++) wtri[i] = m.MultiplyPoint3x4(pts[tris[i]]);
              s = new Shape { Type = 3, Pts = wtri };
            }
          } else if (mc.sharedMesh != null) {
            // Each unreadable mesh is counted in meshBoxes for the log.
            Bounds b = mc.sharedMesh.bounds;   // unreadable mesh: its LOCAL-SPACE bounds box
            s = new Shape { Type = 2, A = m.MultiplyPoint3x4(b.center), U = m.MultiplyVector(new Vector3(b.extents.x, 0f, 0f)),
              V = m.MultiplyVector(new Vector3(0f, b.extents.y, 0f)), W = m.MultiplyVector(new Vector3(0f, 0f, b.extents.z)) };
            ++meshBoxes;
          }
          // a MeshCollider without a sharedMesh has no volume
        }
        // Each shape is named after its prefab.
        if (s != null) {
          s.Owner = prefab.name;
          shapes.Add(s);
          // footR: the shape's farthest extent about the local origin.
          float r = 0f; Vector3 c = Vector3.zero;
          // For point shapes c stays zero, so the farthest point's distance from the origin is the
          // radius.
          if (s.Pts != null) {
            foreach (Vector3 vt in s.Pts) r = Mathf.Max(r, vt.magnitude);
          } else {
            c = s.Type == 1 ? (s.A + s.B) * 0.5f : s.A;
            // For a box, the sum of the three half-axis lengths bounds the distance from center to
            // any corner; for a capsule, the half segment is added to its radius.
            r = s.Type == 2 ? s.U.magnitude + s.V.magnitude + s.W.magnitude
              : s.R + (s.Type == 1 ? (s.B - s.A).magnitude * 0.5f : 0f);
          }
          // Example: a box centered at (0,1,0) with half-axes of length 1 gives 1 + 3 = 4 m.
          footR = Mathf.Max(footR, c.magnitude + r);
        }
      }
      return shapes.ToArray();
    }
    private static bool ActiveInPrefab(Component c) {
      // Walks from the component up to the root; any inactive ancestor, the root included, makes
      // it count as inactive.
      for (Transform p = c.transform; p != null; p = p.parent)
        if (!p.gameObject.activeSelf) return false;
      return true;
    }
    // Counts the active MineRock5s, the active respawning Pickables and the active ResourceRoots in the prefab.
    private static int FixedWordsOf(GameObject prefab) {
      int words = 0;
      foreach (MineRock5 c in prefab.GetComponentsInChildren<MineRock5>(true)) {
        if (c != null && ActiveInPrefab(c)) words++;
      }
      foreach (Pickable c in prefab.GetComponentsInChildren<Pickable>(true)) {
        // A Pickable counts only when its respawn time is positive.
        if (c != null && ActiveInPrefab(c) && c.m_respawnTimeMinutes > 0f) words++;
      }
      foreach (ResourceRoot c in prefab.GetComponentsInChildren<ResourceRoot>(true)) {
        if (c != null && ActiveInPrefab(c)) words++;
      }
      return words;
    }
    // Counts the LodFadeInOut components that sit on an object with a LODGroup and are active in the prefab.
    private static int LodFadeWordsOf(GameObject prefab) {
      int n = 0;
      foreach (LodFadeInOut f in prefab.GetComponentsInChildren<LodFadeInOut>(true)) {
        // The LODGroup must be on the same GameObject as the LodFadeInOut; one on a parent does
        // not count.
        if (f == null || f.GetComponent<LODGroup>() == null) continue;
        bool live = true;
        for (Transform p = f.transform; p != null; p = p.parent)
          if (!p.gameObject.activeSelf) { live = false; break; }
        if (live) n++;
      }
      return n;
    }
    /// <summary>
    /// Vertical span of all non-particle renderer bounds; example: lowest bottom 0 and highest top
    /// 12 gives 12 m.
    /// </summary>
    internal static float PrefabHeight(GameObject prefab) {
      float lo = float.MaxValue, hi = float.MinValue;
      foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) {
        if (r is ParticleSystemRenderer) continue;
        Bounds b = r.bounds;
        lo = Mathf.Min(lo, b.min.y); hi = Mathf.Max(hi, b.max.y);
      }
      // With no renderers lo and hi keep their starting extremes, so this gives 0.
      return hi > lo ? hi - lo : 0f;
    }

    /// <summary>
    /// One enabled vegetation entry as recorded by Build: Kind is a kind number, or -1 for a
    /// blocker.
    /// </summary>
    internal sealed class Entry {
      public int Index;
      /// <summary>
      /// An index into the kinds, valid for Prefab, Name and Height, or -1.
      /// </summary>
      public int Kind;
      public int PrefabHash;
      public string Name;
      public string AltBiomeParent;
      public bool HasZNetView;
      public Heightmap.Biome Biome;
      public Heightmap.BiomeArea BiomeArea;
      public float Min;
      public float Max;
      public bool ForcePlacement;
      public float ScaleMin;
      public float ScaleMax;
      public float RandTilt;
      public float ChanceToUseGroundTilt;
      public bool BlockCheck;
      public bool SnapToStaticSolid;
      public float MinAltitude;
      public float MaxAltitude;
      public float MinVegetation;
      public float MaxVegetation;
      public float MinOceanDepth;
      public float MaxOceanDepth;
      public float MinTilt;
      public float MaxTilt;
      public float TerrainDeltaRadius;
      public float MinTerrainDelta;
      public float MaxTerrainDelta;
      public float MinDistanceFromCenter;
      public float MaxDistanceFromCenter;
      public bool InForest;
      public float ForestMin;
      public float ForestMax;
      public bool SurroundCheckVegetation;
      public int SurroundCheckLayers;
      public float SurroundCheckDistance;
      public float SurroundBetterThanAverage;
      public bool SnapToWater;
      public float GroundOffset;
      /// <summary>
      /// These two counts come from LodFadeWordsOf and FixedWordsOf.
      /// </summary>
      public int LodFadeWords;
      public int FixedWords;
      /// <summary>
      /// Radius about the prefab origin that encloses every shape, 0 when there are none.
      /// </summary>
      public float FootR;
      public int GroupSizeMin;
      public int GroupSizeMax;
      public float GroupRadius;
      /// <summary>
      /// Empty, never null, when the prefab has no qualifying collider.
      /// </summary>
      public Shape[] Shapes = new Shape[0];
    }
    /// <summary>
    /// Type is 0 sphere (A, R), 1 capsule (A, B, R), 2 box (A, U, V, W), 3 triangles (Pts) or 4
    /// convex points (Pts), all in prefab-local space.
    /// </summary>
    internal sealed class Shape {
      public byte Type;
      public Vector3 A;
      public Vector3 B;
      public Vector3 U;
      public Vector3 V;
      public Vector3 W;
      public float R;
      public Vector3[] Pts;
      /// <summary>
      /// Set to the name of the prefab the shape came from.
      /// </summary>
      public string Owner;
    }
    /// <summary>
    /// A candidate kind during Build; after trimming, its list position is its kind number.
    /// </summary>
    private sealed class KindInfo {
      public GameObject Prefab;
      public string Name;
      public int Hash;
      public bool Distant;
      public float Height;
      /// <summary>
      /// Summed estimated placements over all list entries that use this prefab; only used for
      /// ranking and logging.
      /// </summary>
      public float Weight;
      public Heightmap.Biome Biome;
      public string What;
    }
  }
}
