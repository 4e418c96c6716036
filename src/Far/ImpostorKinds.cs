using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using BelriNia.EasyBake.Indirect.Coverage;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// The registered pieces: the prefabs other plugins handed us with
    /// RegisterForFar. Each kind is staged once (parts, bounds, mid-LOD
    /// parts), keyed by a material signature that is re-checked every couple
    /// of seconds, and re-queued for a bake when its look changes. One kind is
    /// one bake and one render slice.
    /// </summary>
    internal static class ImpostorKinds
    {
        /// <summary>
        /// Queued, then Baking, then Ready. Ready goes back to Queued when the look changes, and
        /// Baking goes back to Queued on MarkAllDirty. Refused is final: nothing in this class
        /// moves a kind out of it.
        /// </summary>
        internal enum State { Queued, Baking, Ready, Refused }

        internal sealed class Part
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Matrix4x4 ToRoot;      // local to the registered root's pivot
        }

        /// <summary>
        /// A mid-LOD part: its mesh and submesh, a copy of the mid material
        /// carrying the source's texture, and the transform of the part in the
        /// root's local space.
        /// </summary>
        internal sealed class MidPart
        {
            public Mesh Mesh;
            public int SubMesh;
            public Material Material;
            public Matrix4x4 ToRoot;

            // The source material and the values last copied from it.
            public Material Source;
            public Texture CopiedTex;
            public Color CopiedColor;
            // -1 until a source with a cutoff has been copied.
            public float CopiedCutoff = -1f;

            // The source has no live texture: the part is not drawn.
            public bool Off;
        }

        internal sealed class Kind
        {
            public int Id;
            public string Owner;
            public string Name;
            public GameObject Prefab;
            public KindOptions Options;
            public List<Part> Parts = new List<Part>();
            public List<MidPart> Mid = new List<MidPart>();
            public Bounds Bounds;
            public float Radius;              // 3D bounding radius, metres
            public string Signature;

            public State State;
            public string Why;
            public bool HasSlice;
            public bool Dirty;                // looks changed: re-bake with the same slot
            public float[] Areas;             // silhouette area per yaw sample
            /// <summary>
            /// One cutoff per yaw view, so the array needs Views entries. DefaultCutoffs returns 8.
            /// </summary>
            public float[] Cutoffs = ImpostorKinds.DefaultCutoffs();

            // Distance the kind was last drawn at, for bake priority.
            public float NeedDistance = float.MaxValue;
        }

        /// <summary>
        /// Yaw views per bake. DefaultCutoffs and Areas are indexed by view.
        /// </summary>
        internal const int Views = 8;

        internal static int LookRevision;

        internal static int Count { get { return s_kinds.Count; } }
        internal static Kind Get(int id)
        {
            // An out-of-range id, including the -1 that Register returns on refusal, gives null.
            return id >= 0 && id < s_kinds.Count ? s_kinds[id] : null;
        }
        internal static IReadOnlyList<Kind> All { get { return s_kinds; } }

        /// <summary>
        /// Returns a new array on each call, so one kind's cutoffs can change without touching
        /// another's.
        /// </summary>
        internal static float[] DefaultCutoffs() => new float[] { 0.5f, 0.5f, 0.45f, 0.4f, 0.35f, 0.3f, 0.3f, 0.3f };

        // Registration. Returns -1 when the piece cannot become an impostor
        // (a character, transparent parts, no renderers in its first LOD).
        internal static int Register(string owner, GameObject prefab,
                                     KindOptions options)
        {
            if (prefab == null) { EasyBakeLog.Debug($"[FarImpostors] kind refused for {owner}: no prefab"); return -1; }
            // The same prefab always gets the same id, even after Forget has refused it. A prefab
            // refused at registration is not recorded, so registering it again stages it again.
            if (s_byPrefab.TryGetValue(prefab, out int existing)) return existing;
            if (prefab.GetComponentInChildren<Character>(true) != null)
            { EasyBakeLog.Debug($"[FarImpostors] kind {prefab.name} refused: a character"); return -1; }
            // Keeps ids in 0..254.
            if (s_kinds.Count >= 255)
            { EasyBakeLog.Debug($"[FarImpostors] kind {prefab.name} refused: 255 kinds already"); return -1; }

            // The id is the list index. The list only grows (Forget keeps the entry), so Get can
            // index directly. Ids restart at 0 only after Clear.
            var kind = new Kind
            {
                Id = s_kinds.Count,
                Owner = owner ?? "?",
                Name = prefab.name,
                Prefab = prefab,
                Options = options,
            };
            // Only a negative scale is replaced. Zero is kept.
            if (kind.Options.ReachScale < 0f) kind.Options.ReachScale = 1f;

            string reason = Stage(kind);
            if (reason != null)
            { EasyBakeLog.Debug($"[FarImpostors] kind {prefab.name} refused: {reason}"); return -1; }

            // Taken after Stage, because the signature is built from the staged parts.
            kind.Signature = SignatureOf(kind);
            kind.State = State.Queued;
            s_kinds.Add(kind);
            s_byPrefab[prefab] = kind.Id;
            ImpostorDraw.KindsChanged();
            EasyBakeLog.Debug($"[FarImpostors] " +
                $"kind {kind.Id} {kind.Name} from {kind.Owner}: {kind.Parts.Count} part(s), " +
                $"radius {kind.Radius:0.0} m, mid parts {kind.Mid.Count}, queued to bake");
            return kind.Id;
        }

        internal static void Forget(int id)
        {
            Kind kind = Get(id);
            if (kind == null) return;
            // The entry stays in the list so other kinds' ids do not shift.
            kind.State = State.Refused;
            kind.Why = "forgotten";
            kind.HasSlice = false;
            ImpostorDraw.KindsChanged();
        }

        internal static KindInfo Info(int id)
        {
            Kind kind = Get(id);
            // An unknown id gives a default KindInfo, not null.
            if (kind == null) return default;
            return new KindInfo
            {
                Baked = kind.HasSlice,
                Prefab = kind.Name,
                Bounds = kind.Bounds,
                Reach = ReachOf(kind),
                SilhouetteArea = kind.Areas,
            };
        }

        /// <summary>
        /// A MaxDistance of zero or less means the engine distance. For example, MaxDistance 300
        /// with engine distance 500 gives a reach of 300.
        /// </summary>
        internal static float ReachOf(Kind k) =>
            k.Options.MaxDistance > 0f
                ? Mathf.Min(k.Options.MaxDistance, ImpostorEngine.Distance)
                : ImpostorEngine.Distance;

        /// <summary>
        /// Reads the prefab once at registration: bounds in the root's pivot
        /// space, parts with their materials, the mid-LOD parts. Returns a
        /// reason the kind cannot be baked, or null.
        /// </summary>
        private static string Stage(Kind k)
        {
            // Part transforms are taken relative to the root's pivot, so a prefab whose root is
            // not at the origin still stages in its own space.
            Matrix4x4 rootInverse = k.Prefab.transform.worldToLocalMatrix;
            var lod = k.Prefab.GetComponentInChildren<LODGroup>(true);
            Renderer[] first = null, last = null;
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                if (lods.Length != 0) first = lods[0].renderers;
                // The last LOD is kept only when there are two or more LODs. A single-LOD prefab
                // gets no mid parts.
                if (lods.Length > 1) last = lods[lods.Length - 1].renderers;
            }
            if (first == null || first.Length == 0)
                first = k.Prefab.GetComponentsInChildren<MeshRenderer>();

            // A building piece keeps the renderers under its snow cap out of
            // the bake.
            var buildingPiece = k.Prefab.GetComponent<WearNTear>();

            bool boundsSet = false;
            foreach (Renderer r in first)
            {
                // Only MeshRenderers are baked. Skinned and other renderers are skipped.
                if (r == null || !(r is MeshRenderer)) continue;
                // A disabled renderer is kept only when coverage is what hid it, so it still
                // belongs to the look.
                if (!r.enabled && !CoveredObject.HiddenByCoverage(r)) continue;
                if (buildingPiece != null && FarBuildingSources.UnderCap(r.transform, buildingPiece))
                { NoteCapSkip(k); continue; }
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Material[] mats = r.sharedMaterials;
                // Transparent parts are out: a card behind a clear part is
                // the wrong answer.
                foreach (Material m in mats)
                {
                    // Queue 2500 and above counts as transparent here. One such material refuses
                    // the whole kind, and the half-filled Parts are dropped with it.
                    if (m != null && m.renderQueue >= 2500)
                        return $"material {m.name} is transparent (queue {m.renderQueue})";
                }
                var part = new Part
                {
                    Mesh = mf.sharedMesh,
                    Materials = mats,
                    ToRoot = rootInverse * r.transform.localToWorldMatrix,
                };
                k.Parts.Add(part);
                // Bounds from the mesh box corners through the transform, so a
                // part's own extent is counted.
                Bounds bounds = mf.sharedMesh.bounds;
                // Bit 0 of c picks the x sign, bit 1 the y sign and bit 2 the z sign. For example,
                // c = 5 (binary 101) is the corner (+x, -y, +z).
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = part.ToRoot.MultiplyPoint3x4(corner);
                    // The first corner seeds the box, so the pivot is not pulled into the bounds.
                    if (!boundsSet) { k.Bounds = new Bounds(p, Vector3.zero); boundsSet = true; }
                    else k.Bounds.Encapsulate(p);
                }
            }
            if (!boundsSet) return "no mesh renderers in its first LOD";
            // Anything under half a metre tall is refused.
            if (k.Bounds.size.y < 0.5f)
                return $"too flat ({k.Bounds.size.y:0.00} m)";
            // The half-diagonal of the box. Extents of (2, 3, 6) give a radius of 7 m.
            k.Radius = k.Bounds.extents.magnitude;

            // Mid parts need the option set, a separate last LOD and a loaded mid material. The
            // Object cast makes a destroyed asset count as null.
            if (k.Options.MidLodSource != MidLodSource.None && last != null
                && ImpostorAssets.Mid != null)
            {
                foreach (Renderer r in last)
                {
                    if (r == null || !(r is MeshRenderer)) continue;
                    if (buildingPiece != null && FarBuildingSources.UnderCap(r.transform, buildingPiece))
                    { NoteCapSkip(k); continue; }
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    Material[] mats = r.sharedMaterials;
                    // One mid part per submesh. Submeshes with no material, and materials with no
                    // submesh, are skipped.
                    for (int sub = 0; sub < mf.sharedMesh.subMeshCount && sub < mats.Length; sub++)
                    {
                        if (mats[sub] == null) continue;
                        // The copy keeps the source material's name on it.
                        var copy = new Material(ImpostorAssets.Mid)
                        {
                            name = "FarMid_" + mats[sub].name,
                            hideFlags = HideFlags.HideAndDontSave,
                        };
                        var part = new MidPart
                        {
                            Mesh = mf.sharedMesh,
                            SubMesh = sub,
                            Material = copy,
                            ToRoot = rootInverse * r.transform.localToWorldMatrix,
                            Source = mats[sub],
                        };
                        // The "registered" reason always raises CountsChanged.
                        CopyMid(k, part, "registered");
                        k.Mid.Add(part);
                    }
                }
            }
            return null;
        }

        private static bool s_saidCap;

        private static void NoteCapSkip(Kind k)
        {
            // Every skip is counted, but the log line is written once per session.
            CapsSkipped++;
            if (s_saidCap) return;
            s_saidCap = true;
            EasyBakeLog.Info(
                $"[Impostors] a snow cap renderer of {k.Name} was left out of its " +
                "impostor card (a building-type kind reached the impostor bake; " +
                "1.2.262)");
        }

        /// <summary>
        /// What a bake and its slice are keyed on: the prefab's name and, per
        /// part, the mesh and the look of each material (shader, texture, tint,
        /// season look). Anything that changes the look changes this string.
        /// </summary>
        internal static string SignatureOf(Kind k)
        {
            var sb = new StringBuilder(k.Name);
            foreach (Part p in k.Parts)
            {
                // The mesh name alone cannot tell two meshes apart, so the vertex count goes in as
                // well.
                sb.Append('|').Append(p.Mesh.name).Append(':').Append(p.Mesh.vertexCount);
                foreach (Material m in p.Materials)
                {
                    if (m == null) { sb.Append("|-"); continue; }
                    sb.Append('|').Append(m.shader != null ? m.shader.name : "?");
                    Texture tex = m.mainTexture;
                    // The instance ID is included, so a texture reloaded under the same name still
                    // changes the signature and causes a re-bake.
                    sb.Append(':').Append(tex != null ? tex.name + "#" + tex.GetInstanceID() : "-");
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.GetColor("_Color");
                        // The tint is rounded to 0..255 per channel, so float drift under half a
                        // step does not cause a re-bake. The alpha of _Color is not keyed.
                        sb.Append(':').Append(Mathf.RoundToInt(c.r * 255))
                          .Append(',').Append(Mathf.RoundToInt(c.g * 255))
                          .Append(',').Append(Mathf.RoundToInt(c.b * 255));
                    }
                    // A null disk kind keys the moss texture by instance ID, the same way as the
                    // main texture above.
                    AppendSeasonLook(sb, m, null);
                }
            }
            return sb.ToString();
        }

        private static UnityEngine.Texture MossTexOf(UnityEngine.Material m)
            => m != null && m.HasProperty(MossTexId)
                ? m.GetTexture(MossTexId)
                : null;

        private static readonly int MossTexId = Shader.PropertyToID("_MossTex");
        private static readonly int MossColorId = Shader.PropertyToID("_MossColor");
        private static readonly int AddSnowId = Shader.PropertyToID("_AddSnow");
        private static readonly List<string> s_kw = new List<string>();

        /// <summary>
        /// Appends the season look of a material: the moss texture, the moss
        /// tint, the snow amount and the snow keywords. With a disk kind, the
        /// moss texture is keyed like the disk key's textures.
        /// </summary>
        private static void AppendSeasonLook(StringBuilder sb, Material m, string diskKind)
        {
            if (m.HasProperty(MossTexId))
            {
                Texture moss = m.GetTexture(MossTexId);
                sb.Append(":moss=");
                if (moss == null) sb.Append('-');
                else if (diskKind == null)
                    sb.Append(moss.name).Append('#').Append(moss.GetInstanceID());
                else
                    sb.Append(moss.GetInstanceID() >= 0 ? TextureIdentity(moss, diskKind)
                        : $"rt:{moss.name}#{moss.width}x{moss.height}:{rtHash[moss.GetInstanceID()]}");   // RuntimeHashState filled it
            }
            if (m.HasProperty(MossColorId))
            {
                Color c = m.GetColor(MossColorId);
                sb.Append(":mc=").Append(Mathf.RoundToInt(c.r * 255))
                  .Append(',').Append(Mathf.RoundToInt(c.g * 255))
                  .Append(',').Append(Mathf.RoundToInt(c.b * 255))
                  .Append(',').Append(Mathf.RoundToInt(c.a * 255));
            }
            // Checked by property type rather than HasProperty, so GetFloat is only called on a
            // Float or Range property.
            if (IsFloatProperty(m.shader, "_AddSnow"))
                sb.Append(":snow=").Append(Mathf.RoundToInt(m.GetFloat(AddSnowId) * 100f));
            // s_kw is one shared list, so this method cannot run on two threads at once.
            s_kw.Clear();
            foreach (string kw in m.shaderKeywords)
                if (kw.IndexOf("SNOW", StringComparison.OrdinalIgnoreCase) >= 0) s_kw.Add(kw);
            if (s_kw.Count != 0)
            {
                // Sorted, so a different keyword order produces the same string.
                s_kw.Sort(StringComparer.Ordinal);
                sb.Append(":kw=").Append(string.Join(",", s_kw.ToArray()));
            }
        }

        private static bool IsFloatProperty(Shader shader, string name)
        {
            if (shader == null) return false;
            int i = shader.FindPropertyIndex(name);
            if (i < 0) return false;
            ShaderPropertyType t = shader.GetPropertyType(i);
            return t == ShaderPropertyType.Float || t == ShaderPropertyType.Range;
        }

        /// <summary>
        /// What the on-disk cache is keyed on: like SignatureOf, but when
        /// runtime-made textures have negative instance IDs, a texture with a
        /// non-negative ID is keyed by its name, size, format and mip count,
        /// and a runtime texture by a content hash. Returns null when the key
        /// cannot be made yet (a hash pending) or at all.
        /// </summary>
        internal static string DiskSignatureOf(Kind k, out bool pending)
        {
            pending = false;
            // When runtime IDs are positive, the disk key is the same as the in-session signature.
            if (!RuntimeIdsNegative) return SignatureOf(k);
            bool nameUnstable = false;
            foreach (Part p in k.Parts)
                foreach (Material m in p.Materials)
                {
                    Texture moss = MossTexOf(m);
                    // A kind whose moss is the built-in white texture gets no disk key.
                    if (moss != null && moss == UnityEngine.Texture2D.whiteTexture) return null;
                    // A fully transparent moss tint gets no disk key either.
                    if (m != null && m.HasProperty(MossTexId) && m.HasProperty(MossColorId)
                        && Mathf.RoundToInt(m.GetColor(MossColorId).a * 255f) == 0) return null;
                    foreach (Texture t in new[] { m != null ? m.mainTexture : null, moss })
                        if (t != null && t.GetInstanceID() < 0)
                        {
                            int h = RuntimeHashState(t);
                            // The loop keeps going, so every pending texture is asked for in the
                            // same pass.
                            if (h == 0) { pending = true; continue; }
                            if (h < 0) { nameUnstable = true; }      // not readable / no GPU readback
                        }
                }
            // A texture that can never be hashed decides the result before a pending one does.
            // Either way there is no key.
            if (nameUnstable) return null;
            if (pending) return null;
            var sb = new StringBuilder(k.Name);
            foreach (Part p in k.Parts)
            {
                sb.Append('|').Append(p.Mesh.name).Append(':').Append(p.Mesh.vertexCount);
                foreach (Material m in p.Materials)
                {
                    if (m == null) { sb.Append("|-"); continue; }
                    sb.Append('|').Append(m.shader != null ? m.shader.name : "?");
                    Texture tex = m.mainTexture;
                    sb.Append(':').Append(tex == null ? "-"
                        : tex.GetInstanceID() >= 0 ? TextureIdentity(tex, k.Name)
                        : $"rt:{tex.name}#{tex.width}x{tex.height}:{rtHash[tex.GetInstanceID()]}");   // RuntimeHashState filled it
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.GetColor("_Color");
                        sb.Append(':').Append(Mathf.RoundToInt(c.r * 255))
                          .Append(',').Append(Mathf.RoundToInt(c.g * 255))
                          .Append(',').Append(Mathf.RoundToInt(c.b * 255));
                    }
                    AppendSeasonLook(sb, m, k.Name);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Texture ID to a 16-digit hex hash, or to null when hashing failed. A null entry is never
        /// retried this session.
        /// </summary>
        private static readonly Dictionary<int, string> rtHash = new Dictionary<int, string>();
        private static readonly HashSet<int> rtPending = new HashSet<int>();
        private static readonly Dictionary<int, int> rtAskedAt = new Dictionary<int, int>();
        /// <summary>
        /// Identity string to the first instance ID seen, or int.MinValue once a second instance
        /// has collided with it.
        /// </summary>
        private static readonly Dictionary<string, int> texIdentity = new Dictionary<string, int>();
        private const int RtHashSize = 64;
        private const int RtGiveUpFrames = 300;          // a readback that has not answered in 300 frames is not coming

        /// <summary>
        /// Asks for the content hashes of every queued kind's runtime textures
        /// ahead of the bake work, so they are usually answered by the time
        /// the disk key needs them.
        /// </summary>
        internal static void RequestQueuedRuntimeHashes()
        {
            if (!RuntimeIdsNegative) return;
            foreach (Kind kind in s_kinds)
            {
                // Only queued kinds are asked for, since those are the ones about to need a disk
                // key.
                if (kind.State != State.Queued) continue;
                foreach (Part p in kind.Parts)
                    foreach (Material m in p.Materials)
                    {
                        Texture tex = m != null ? m.mainTexture : null;
                        if (tex != null && tex.GetInstanceID() < 0) RuntimeHashState(tex);
                        Texture moss = MossTexOf(m);
                        if (moss != null && moss != Texture2D.whiteTexture && moss.GetInstanceID() < 0) RuntimeHashState(moss);
                    }
            }
        }

        /// <summary>
        /// 1 = hashed (rtHash has the key), 0 = asked and still answering,
        /// -1 = cannot be hashed (the kind gets no disk key).
        /// </summary>
        private static int RuntimeHashState(Texture t)
        {
            int id = t.GetInstanceID();
            // A stored answer is final, whether it is a hash or a failure.
            if (rtHash.TryGetValue(id, out string h)) return h != null ? 1 : -1;
            if (rtPending.Contains(id))
            {
                // After 300 frames without an answer, the texture is recorded as failed.
                if (rtAskedAt.TryGetValue(id, out int at) && Time.frameCount - at > RtGiveUpFrames)
                { rtPending.Remove(id); rtAskedAt.Remove(id); rtHash[id] = null; RtFailed++; return -1; }
                return 0;
            }
            // Without asynchronous readback, the texture is recorded as failed and no request is
            // made.
            if (!SystemInfo.supportsAsyncGPUReadback)
            { rtHash[id] = null; RtFailed++; return -1; }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // The texture is scaled to 64x64 RGBA, so the hash always covers 64 * 64 * 4 = 16384
            // bytes whatever the source size. Two textures that are equal at this size hash the
            // same.
            RenderTexture rt = RenderTexture.GetTemporary(
                RtHashSize, RtHashSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            try
            {
                RenderTexture old = RenderTexture.active;
                Graphics.Blit(t, rt);
                // Blit changes the active render texture, so the previous one is put back.
                RenderTexture.active = old;
                // Marked pending before the request, so a second call in the meantime returns 0
                // instead of asking again.
                rtPending.Add(id);
                rtAskedAt[id] = Time.frameCount;
                // An asynchronous readback, never a forced one.
                AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
                {
                    rtPending.Remove(id);
                    if (req.hasError) { rtHash[id] = null; RtFailed++; }
                    else
                    {
                        Unity.Collections.NativeArray<byte> data = req.GetData<byte>(0);
                        ulong fnv = 14695981039346656037UL;
                        // A 64-bit FNV-1a fold over every byte of the readback.
                        for (int i = 0; i < data.Length; i++) { fnv = (fnv ^ data[i]) * 1099511628211UL; }
                        rtHash[id] = fnv.ToString("X16");
                        RtHashed++;
                    }
                    if (rtAskedAt.TryGetValue(id, out int at))
                    { RtWorstFrames = Math.Max(RtWorstFrames, Time.frameCount - at); rtAskedAt.Remove(id); }
                    // The temporary texture is released only in the callback, because the readback
                    // needs it until it answers.
                    RenderTexture.ReleaseTemporary(rt);
                });
            }
            catch (Exception e)
            {
                // A failure here is also final for this texture. The temporary texture is released
                // here, because no callback will run.
                rtPending.Remove(id); rtHash[id] = null; RtFailed++;
                RenderTexture.ReleaseTemporary(rt);
                EasyBakeLog.Debug($"[FarImpostors] runtime texture {t.name}: content hash failed ({e.GetType().Name}: {e.Message}); its kinds are not disk-cached");
                return -1;
            }
            // This adds only the time spent issuing the request, not the wait for the answer.
            RtStartMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            return 0;
        }

        internal static int RtHashed, RtFailed;
        internal static double RtStartMs;
        internal static double RtWorstFrames;

        private static int s_runtimeIdSign;   // 0 unmeasured, 1 negative, -1 positive
        internal static bool RuntimeIdsNegative
        {
            get
            {
                if (s_runtimeIdSign == 0)
                {
                    // One 1x1 texture is made to measure the ID sign. The result is cached for the
                    // session.
                    var probe = new Texture2D(1, 1);
                    int id = probe.GetInstanceID();
                    UnityEngine.Object.Destroy(probe);
                    s_runtimeIdSign = id < 0 ? 1 : -1;
                    EasyBakeLog.Info("[FarImpostors] " + (id < 0
                        ? "disk key (1.2.478): runtime-made textures have negative instance IDs here; they are keyed by a content hash (64x64 GPU readback, once per texture), every other texture by name / size / format / mips"
                        : $"disk key (1.2.478): a runtime-made texture got instance ID {id} (not negative): every kind keeps the 1.2.477 key (instance IDs)"));
                }
                return s_runtimeIdSign == 1;
            }
        }

        internal static int DiskCollisions;       // same identity, different texture instances
        internal static int DiskTextures { get { return texIdentity.Count; } }

        /// <summary>
        /// A texture's name, size, format and mip count. The first instance
        /// seen owns the identity; a second, different instance with the same
        /// identity is counted as a collision and logged (the first ten).
        /// </summary>
        private static string TextureIdentity(Texture t, string kind)
        {
            // For example, "Wood#512x512:R8G8B8A8_SRGB:10".
            string ident = $"{t.name}#{t.width}x{t.height}:{t.graphicsFormat}:{t.mipmapCount}";
            int id = t.GetInstanceID();
            if (!texIdentity.TryGetValue(ident, out int first)) texIdentity[ident] = id;
            else if (first != id && first != int.MinValue)
            {
                // Marking the identity as collided stops it being counted again. The same string
                // is still returned, so the colliding textures share one key.
                texIdentity[ident] = int.MinValue;
                DiskCollisions++;
                if (DiskCollisions <= 10)
                    EasyBakeLog.Info($"[FarImpostors] disk key: two different textures share the identity {ident} (kind {kind}); their kinds share one cache file (1.2.478)");
            }
            return ident;
        }

        internal static int CapsSkipped;
        internal static int MidRecopies;

        internal static int MidOffEver;            // parts that switched off this session
        private static bool s_midOffSaid;

        /// <summary>Mid parts drawing with their texture off right now.</summary>
        internal static int MidOffNow
        {
            get
            {
                int n = 0;
                foreach (Kind k in s_kinds)
                    foreach (MidPart p in k.Mid)
                        if (p.Off) n++;
                return n;
            }
        }

        private static void CopyMid(Kind k, MidPart p, string why)
        {
            Material source = p.Source, dest = p.Material;
            Texture tex = source != null ? source.mainTexture : null;
            bool wasOff = p.Off;
            Texture previous = p.CopiedTex;
            // The previous copy's texture has been destroyed since.
            bool prevDestroyed = !(previous is null) && previous == null;

            // Without a live source texture the part is not drawn.
            p.Off = source == null || dest == null || tex == null;
            // Colour and cutoff are recorded even when the part is off, so MidStale compares
            // against the current values.
            if (source != null && source.HasProperty("_Color")) p.CopiedColor = source.GetColor("_Color");
            if (source != null && source.HasProperty("_Cutoff")) p.CopiedCutoff = source.GetFloat("_Cutoff");

            if (!p.Off)
            {
                dest.mainTexture = tex;
                dest.mainTextureScale = source.mainTextureScale;
                dest.mainTextureOffset = source.mainTextureOffset;
                // Re-stamped at every copy, not once.
                if (source.HasProperty("_Color")) dest.SetColor("_Color", p.CopiedColor);
                if (source.HasProperty("_Cutoff")) dest.SetFloat("_Cutoff", p.CopiedCutoff);
            }
            // Stored even when null, so MidStale sees an unchanged null as not stale.
            p.CopiedTex = tex;

            // Draw counts change only when the part switches on or off, or at registration.
            if (p.Off != wasOff || why == "registered")
            {
                ImpostorPool.CountsChanged = true;
                if (p.Off && !wasOff)
                {
                    MidOffEver++;
                    if (!s_midOffSaid)
                    {
                        s_midOffSaid = true;
                        EasyBakeLog.Info($"[FarImpostors] mid-LOD part {k.Name}/{(source != null ? source.name : "?")} has no live texture, so it is drawn as the impostor card instead of white (once per session; please report)");
                    }
                }
            }
            if (EasyBakeLog.DebugOn())
                EasyBakeLog.Debug($"[FarImpostors] mid part {k.Name}/{(source != null ? source.name : "?")} {why}: texture " +
                                  $"{(tex != null ? tex.name + " #" + tex.GetInstanceID() : "NONE")} " +
                                  $"(previous copy {(previous is null ? "none" : prevDestroyed ? "a DESTROYED texture (drew white)" : previous.name + " #" + previous.GetInstanceID())})," +
                                  $" colour {p.CopiedColor}, cutoff {p.CopiedCutoff:0.##}" +
                                  (p.Off ? "; NOT DRAWN (no live source texture): this band shows the impostor card" : ""));
        }

        /// <summary>
        /// Is the cached copy out of date? A source texture that is gone now
        /// counts too.
        /// </summary>
        private static bool MidStale(MidPart p)
        {
            Material source = p.Source;
            // With the source gone, the part is stale only while it is still drawn.
            if (source == null) return !p.Off;
            Texture tex = source.mainTexture;
            if (tex != p.CopiedTex || (tex == null) != p.Off) return true;
            // The copied texture has been destroyed since.
            if (!(p.CopiedTex is null) && p.CopiedTex == null) return true;
            if (source.HasProperty("_Color") && source.GetColor("_Color") != p.CopiedColor) return true;
            // Approximately keeps float noise from triggering a recopy.
            if (source.HasProperty("_Cutoff") && !Mathf.Approximately(source.GetFloat("_Cutoff"), p.CopiedCutoff)) return true;
            return false;
        }

        // A season change makes the next poll run at once.
        private static bool s_seasonHooked;

        private static float s_nextSig;

        /// <summary>
        /// Every couple of seconds: stale mid copies first (a cheap property
        /// compare each), then per ready kind the material signature; a kind
        /// whose look changed is queued for a re-bake.
        /// </summary>
        internal static void PollSignatures()
        {
            if (!s_seasonHooked)
            {
                s_seasonHooked = true;
                // Hooked once. The callback clears the timer, so the next poll after a season
                // change runs at once.
                VedrLink.OnVisualsChanged((season, stage) => { s_nextSig = 0f; });
            }
            if (Time.unscaledTime < s_nextSig) return;
            // Unscaled time, so pausing or changing the time scale does not stretch the interval.
            s_nextSig = Time.unscaledTime + 2f;
            // Mid copies are refreshed for every kind, whatever its state.
            foreach (Kind kind in s_kinds)
                foreach (MidPart p in kind.Mid)
                    if (MidStale(p)) { CopyMid(kind, p, "source changed"); MidRecopies++; }
            foreach (Kind kind in s_kinds)
            {
                // Only Ready kinds are re-signed. Queued and Baking kinds keep their last
                // signature.
                if (kind.State != State.Ready) continue;
                string now = SignatureOf(kind);
                if (now == kind.Signature) continue;
                kind.Signature = now;
                // Dirty keeps the slice slot, so the old look draws until the re-bake finishes.
                kind.Dirty = true;
                kind.State = State.Queued;
                EasyBakeLog.Debug($"[FarImpostors] kind {kind.Name}: its look changed (material signature), re-baking in the background; the old look draws until then");
            }
        }

        /// <summary>The queued kind with the smallest recorded draw distance.</summary>
        internal static Kind NextToBake()
        {
            Kind best = null;
            foreach (Kind kind in s_kinds)
            {
                if (kind.State != State.Queued) continue;
                // The comparison is strict, so on a tie the lower id wins.
                if (best == null || kind.NeedDistance < best.NeedDistance) best = kind;
            }
            return best;
        }

        internal static void MarkAllDirty(string why)
        {
            int n = 0;
            foreach (Kind kind in s_kinds)
            {
                // Refused kinds and kinds already queued are left alone. A kind that is baking is
                // sent back to the queue.
                if (kind.State != State.Ready && kind.State != State.Baking) continue;
                kind.Dirty = true;
                kind.State = State.Queued;
                n++;
            }
            if (n > 0)
                EasyBakeLog.Debug($"[FarImpostors] {n} kind(s) re-bake: {why}");
        }

        internal static void Clear()
        {
            foreach (Kind k in s_kinds)
                foreach (MidPart p in k.Mid)
                    if (p.Material != null) UnityEngine.Object.Destroy(p.Material);
            s_kinds.Clear();
            s_byPrefab.Clear();
        }

        internal static string StatusText()
        {
            int ready = 0, todo = 0, dropped = 0;
            foreach (Kind k in s_kinds)
            {
                // A dirty kind that still has its slice is counted both as baked and as to bake.
                if (k.HasSlice) ready++;
                if (k.State == State.Queued || k.State == State.Baking) todo++;
                if (k.State == State.Refused) dropped++;
            }
            return $"kinds {s_kinds.Count} ({ready} baked, {todo} to bake" +
                   $"{(dropped > 0 ? ", " + dropped + " off" : "")})";
        }

        private static readonly List<Kind> s_kinds = new List<Kind>();
        private static readonly Dictionary<GameObject, int> s_byPrefab =
            new Dictionary<GameObject, int>();
    }
}
