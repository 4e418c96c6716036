using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake {
    // The flame and the smoke of burning fires, shared.
    //
    // Every burning fire runs particle systems of its own, and the frame pays for each
    // of them. Everything else a fire does stays what the game does per fire: lights,
    // the heat, the fuel and the sound.
    //
    // What is shared is the simulation. For each kind of emitter a few templates run
    // here, each at a different phase of the same cycle. Every fire beyond a few metres
    // is drawn as a translation matrix on whichever template it was given, with a mesh
    // baked from that template this frame.
    //
    // A fire that is tilted, scaled, on something that moves or inside a dungeon stays
    // the game's, as does an emitter with anything the template cannot carry (see
    // Disqualified). Each group of matrices goes out in instanced draws (1023 to a draw)
    // on a copy of the material with instancing switched on; a material whose instanced
    // draw fails keeps one draw per fire, while the simulation stays shared either way.
    internal static class GpuFires {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> NearM;
        internal static ConfigEntry<int> Phases;
        internal static ConfigEntry<string> Exclude;

        // The frame loop keeps the running fires in hand, kept current by the Fireplace
        // patches that register them and follow their UpdateState().
        private static readonly Dictionary<string, Kind> s_kinds = new Dictionary<string, Kind>();
        private static readonly List<Inst> s_insts = new List<Inst>();
        private static readonly List<Inst> s_burning = new List<Inst>();
        private static readonly List<Kind> s_drawnKinds = new List<Kind>();
        private static readonly List<Kind> s_buildQueue = new List<Kind>();
        private static readonly Dictionary<Fireplace, List<Inst>> s_byFire = new Dictionary<Fireplace, List<Inst>>();
        // The verdict per emitter key, and the prefabs already reported once.
        private static readonly Dictionary<string, string> s_verdicts = new Dictionary<string, string>();
        private static readonly HashSet<string> s_censusSaid = new HashSet<string>();
        // Scratch lists, reused every call.
        private static readonly List<ParticleSystem> s_psScratch = new List<ParticleSystem>(16);
        private static readonly List<ParticleSystemVertexStream> s_streams = new List<ParticleSystemVertexStream>(8);
        // The matrices of one instanced draw.
        private static readonly Matrix4x4[] s_chunk = new Matrix4x4[1023];
        // A fire's three burning objects, scratch for Register.
        private static readonly GameObject[] s_roots = new GameObject[3];
        private static readonly Plane[] s_planes = new Plane[6];
        private static readonly List<Fireplace> s_deadFires = new List<Fireplace>();
        private static readonly HashSet<Fireplace> s_countScratch = new HashSet<Fireplace>();
        private static GameObject s_templateRoot;
        private static int s_phaseSeed;
        private static double s_buildWorstMs;
        private static double w_buildWorstMs;
        private static string s_buildWorstKind;
        private static bool s_buildToldInfo;                     // the first slow phase: one Info line
        private static int w_phasesBuilt;
        private static bool s_hooked;
        private const float IdlePauseSeconds = 10f;              // a kind not drawn for this long: templates paused
        private static float s_pauseCheckAt;
        private static int c_paused;                             // own, for the 30 s Debug line
        private static int c_resumed;

        // For the 30 s Debug line.
        private static int w_frames;
        private static int w_idleFrames;
        private static int w_drawn;
        private static int w_near;
        private static int w_waiting;
        private static int w_bakes;
        private static int w_draws;
        private static int w_fallbackDraws;
        private static int w_burningSum;
        private static double w_ms;
        private static bool s_wasOn;
        private static float s_sayAt;
        private static float s_sweepAt;
        private static int w_sweepOff;
        private static int w_sweepOffHidden;
        private static int w_sweeps;
        private static int s_lastBurning = -1;
        private static int s_lastShared = -1;
        // Set while the toggle is off (the Awake patch registers nothing then), so the
        // first frame back on walks the loaded fires once and registers what it finds.
        private static bool s_missedFires;

        internal static void Bind(ConfigFile config) {
            On = EbmConfigMove.Bind(config, "21 - Performance - Lights, Fires And Sound",
                "GpuFires", true,
                "Torch and fire flames and smoke beyond GpuFiresNearM share a few running copies drawn on the graphics card, instead of each fire running its own. Lights, heat, fuel and sound stay the game's. Off = as before.");
            NearM = EbmConfigMove.Bind(config, "21 - Performance - Lights, Fires And Sound",
                "GpuFiresNearM", 12f,
                new ConfigDescription("Fires closer than this many metres keep their own flames (the game's exact look up close).",
                    new AcceptableValueRange<float>(0f, 100f)));
            Phases = EbmConfigMove.Bind(config, "21 - Performance - Lights, Fires And Sound",
                "GpuFiresPhases", 8,
                new ConfigDescription("How many differently-timed copies each kind of flame runs (more = less alike, a little more cost). Takes effect for fires loaded after the change.",
                    new AcceptableValueRange<int>(1, 16)));
            Exclude = EbmConfigMove.Bind(config, "21 - Performance - Lights, Fires And Sound",
                "GpuFiresExclude", "", "Prefab names (comma separated) whose fires always stay the game's own.");
        }

        private static bool Wanted => On != null && On.Value && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        internal static bool ActiveNow => Wanted;
        private static float Near => NearM == null ? 12f : NearM.Value;

        private sealed class Kind {
            public string Name;
            public int Phases;
            public ParticleSystem[] Templates;
            public ParticleSystemRenderer[] TemplateRenderers;
            public Mesh[] Baked;
            public readonly List<Matrix4x4>[] ByPhase = new List<Matrix4x4>[16];
            public Material[] Materials;
            public int Layer;
            public bool Broken;           // a template that failed to build
            public float LastNeeded;      // Time.unscaledTime of the last frame this kind was drawn
            public bool Paused;           // its templates are paused while no fire uses this kind
            public int Built;             // templates built so far (0..Phases)
            public ParticleSystem Src;    // a fire's running system the next template is cloned from
            public Quaternion RelRot;     // the source emitter's rotation relative to its fire root
            public Vector3 Scale;         // the source emitter's scale
            public bool Queued;
            public bool Ready => Built >= Phases;
            public bool Drawn;            // drawn at least once this frame
            public bool Instanced = true; // group this kind's matrices into instanced draws
        }

        private sealed class Inst {
            public Fireplace Fire;
            public ParticleSystem Ps;
            public ParticleSystemRenderer Renderer;
            public Kind Kind;
            public int Phase;             // which template this fire has been told to run
            public bool Covered;          // drawn by us; the game's copy is off
            public bool InBurning;
        }

        private static void AddBurning(Inst i) {
            i.InBurning = true;
            s_burning.Add(i);
        }

        // Register: every particle system under the fire's burning objects, each as a candidate.

        private static void Register(Fireplace fire) {
            if (s_byFire.ContainsKey(fire)) return;
            if (fire.GetComponentInParent<DungeonGenerator>() != null) return; // dungeon
            var prefab = Utils.GetPrefabName(fire.gameObject);
            if (Excluded(prefab)) { Say(prefab, "excluded by GpuFiresExclude"); return; }
            var fireRoot = fire.transform;
            // Each shared fire is drawn as a plain translation over templates that carry
            // the emitter's rotation relative to the fire root, so only upright, unscaled
            // fires that stand still are taken.
            if (Vector3.Dot(fireRoot.up, Vector3.up) < 0.98f) { Say(prefab + " (tilted)", "this placed fire is tilted: stays vanilla"); return; }
            var ls = fireRoot.lossyScale;
            // Each axis may differ from 1 by 5 %; a lossy scale of (1.04, 1, 1) is taken, (1.06,
            // 1, 1) is not.
            if (Mathf.Abs(ls.x - 1f) > 0.05f || Mathf.Abs(ls.y - 1f) > 0.05f || Mathf.Abs(ls.z - 1f) > 0.05f) { Say(prefab + " (scaled)", "this placed fire is scaled: stays vanilla"); return; }
            var rb = fire.GetComponentInParent<Rigidbody>();
            if ((rb != null && !rb.isKinematic) || fire.GetComponentInParent<Ship>() != null || fire.GetComponentInParent<Vagon>() != null) { Say(prefab + " (moving)", "on something that moves: stays vanilla"); return; }
            List<Inst> list = null;
            // Only the first fire of each prefab builds a report; Say also drops any later line
            // for a prefab already reported.
            var report = s_censusSaid.Contains(prefab) ? null : new StringBuilder();
            var idx = 0;
            s_roots[0] = fire.m_enabledObject;
            s_roots[1] = fire.m_enabledObjectLow;
            s_roots[2] = fire.m_enabledObjectHigh;
            for (var r = 0; r < 3; r++) {
                var root = s_roots[r];
                if (root == null) continue;
                s_psScratch.Clear();
                root.GetComponentsInChildren(true, s_psScratch);
                foreach (var ps in s_psScratch) {
                    var i = idx++;
                    // idx is not reset per root, so the key numbers emitters across all three
                    // burning objects; fires of one prefab share a kind only while their
                    // hierarchies list emitters in the same order.
                    var key = prefab + "#" + root.name + "/" + i;
                    var renderer = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
                    // The verdict is cached per key, so Disqualified runs once per emitter
                    // position and not once per placed fire.
                    if (!s_verdicts.TryGetValue(key, out var reason)) { reason = Disqualified(ps, renderer); s_verdicts[key] = reason; }
                    if (report != null && report.Length < 900) report.Append(ps != null ? ps.name : "?").Append(reason == null ? " yes" : " no (" + reason + ")").Append("; ");
                    if (reason != null) continue;
                    var kind = KindFor(key, ps, fireRoot);
                    // Null when the 96-kind cap is reached; such an emitter stays the game's.
                    if (kind == null || kind.Broken) continue;
                    list ??= new List<Inst>();
                    // Fires are dealt round robin over the templates; masking the sign bit keeps
                    // the modulo non-negative after the counter wraps. With 8 phases a seed of 13
                    // gives phase 5.
                    list.Add(new Inst { Fire = fire, Ps = ps, Renderer = renderer, Kind = kind, Phase = (s_phaseSeed++ & int.MaxValue) % kind.Phases });
                }
            }
            // Cleared so the scratch array holds no scene objects between calls.
            s_roots[0] = s_roots[1] = s_roots[2] = null;
            if (report != null) Say(prefab, report.Length > 0 ? report.ToString() : "no particle systems under its burning objects");
            if (list == null) return;
            s_byFire[fire] = list;
            s_insts.AddRange(list);
            // Only systems active now enter the frame loop; the rest are added later by Sweep or
            // the UpdateState patch.
            foreach (var i in list) if (i.Ps.gameObject.activeInHierarchy) AddBurning(i);
        }

        private static bool Excluded(string prefab) {
            var list = Exclude != null ? Exclude.Value : "";
            if (string.IsNullOrEmpty(list)) return false;
            // Names are trimmed and matched without case; empty entries between commas are
            // skipped.
            foreach (var part in list.Split(',')) if (part.Trim().Length > 0 && string.Equals(part.Trim(), prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static void Say(string prefab, string text) {
            if (!s_censusSaid.Add(prefab)) return;
            EasyBakeLog.Debug("[GpuFires] " + prefab + ": " + text);
        }

        // Why an emitter cannot be shared, or null: it must loop, billboard facing the
        // view or draw meshes, have a material, and use no module or vertex stream the
        // template cannot carry.
        private static string Disqualified(ParticleSystem ps, ParticleSystemRenderer r) {
            if (ps == null || r == null) return "no renderer";
            var main = ps.main;
            // A template loops forever, so a one-shot burst could not be matched by it.
            if (!main.loop) return "not looping (a burst)";
            if (main.simulationSpace == ParticleSystemSimulationSpace.Custom) return "simulates in a custom space";
            if (r.renderMode == ParticleSystemRenderMode.Billboard) {
                if (r.alignment != ParticleSystemRenderSpace.View) return "billboards aligned to " + r.alignment;
            } else if (r.renderMode != ParticleSystemRenderMode.Mesh) return "render mode " + r.renderMode;
            if (r.sharedMaterials == null || r.sharedMaterials.Length == 0 || r.sharedMaterial == null) return "no material";
            if (ps.subEmitters.enabled) return "sub-emitters";
            if (ps.collision.enabled) return "collision";
            if (ps.lights.enabled) return "lights module";
            if (ps.trails.enabled) return "trails";
            if (ps.externalForces.enabled) return "external forces";
            if (ps.trigger.enabled) return "trigger";
            s_streams.Clear();
            r.GetActiveVertexStreams(s_streams);
            // A baked mesh carries only position, normal, colour and UV, so any other stream would
            // be lost in the shared draw.
            foreach (var vs in s_streams)
                if (vs != ParticleSystemVertexStream.Position && vs != ParticleSystemVertexStream.Normal && vs != ParticleSystemVertexStream.Color && vs != ParticleSystemVertexStream.UV)
                    return "custom vertex stream " + vs;
            return null;
        }

        private static Kind KindFor(string key, ParticleSystem src, Transform fireRoot) {
            if (s_kinds.TryGetValue(key, out var kind)) return kind;
            // The cap bounds the template count at 96 kinds times at most 16 phases, so 1536
            // systems.
            if (s_kinds.Count >= 96) return null;
            // The phase count is fixed per kind when the kind is made; existing kinds keep theirs
            // after the option changes.
            var phases = Mathf.Clamp(Phases != null ? Phases.Value : 8, 1, 16);
            var renderer = src.GetComponent<ParticleSystemRenderer>();
            kind = new Kind {
                Name = key, Phases = phases,
                Templates = new ParticleSystem[phases], TemplateRenderers = new ParticleSystemRenderer[phases],
                Baked = new Mesh[phases],
                Materials = renderer.sharedMaterials,
                Layer = src.gameObject.layer, Src = src,
                RelRot = Quaternion.Inverse(fireRoot.rotation) * src.transform.rotation,
                Scale = src.transform.lossyScale,
            };
            s_kinds[key] = kind;
            return kind;
        }

        private static void Need(Kind k, ParticleSystem from) {
            if (k.Queued || k.Ready || k.Broken) return;
            // Refreshes the source from a live fire when the first one has been destroyed before
            // phase 0 was built.
            if (k.Src == null) k.Src = from;
            k.Queued = true;
            s_buildQueue.Add(k);
        }

        // One template phase per frame, so a busy frame with several unseen kinds
        // spreads the work over the following frames.
        private static void BuildStep() {
            while (s_buildQueue.Count > 0) {
                var k = s_buildQueue[0];
                if (k.Ready || k.Broken) { k.Queued = false; s_buildQueue.RemoveAt(0); continue; }
                // Nothing to clone from: dropped, and queued again by the next Need that passes a
                // live system.
                if (k.Built == 0 && k.Src == null) { k.Queued = false; s_buildQueue.RemoveAt(0); continue; }
                var t0 = Stopwatch.GetTimestamp();
                BuildPhase(k);
                var ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                w_phasesBuilt++;
                if (ms > w_buildWorstMs) w_buildWorstMs = ms;
                if (ms > s_buildWorstMs) { s_buildWorstMs = ms; s_buildWorstKind = k.Name; }
                if (!s_buildToldInfo && ms > 8.0) {
                    s_buildToldInfo = true;
                    EasyBakeLog.Info($"[GpuFires] one template phase of {k.Name} took {ms:0.0} ms to build (one phase per frame; the slowest is kept in the 30 s Debug line)");
                }
                if (k.Ready || k.Broken) { k.Queued = false; s_buildQueue.RemoveAt(0); }
                // One phase per call, even when the queue holds more.
                return;
            }
        }

        private static void BuildPhase(Kind k) {
            // Kept across scene loads so built templates are not destroyed with the scene.
            if (s_templateRoot == null) { s_templateRoot = new GameObject("EBM GpuFires templates"); UnityEngine.Object.DontDestroyOnLoad(s_templateRoot); }
            int i = k.Built;
            try {
                GameObject go;
                if (i == 0) {
                    // Copy of the whole live emitter: own transform and materials, then stripped
                    // to its one particle system (no light, sound or collider components).
                    go = UnityEngine.Object.Instantiate(k.Src.gameObject, s_templateRoot.transform, false);
                    foreach (var c in go.GetComponentsInChildren<Component>(true)) {
                        // Destroying a child object also destroys its components that come later
                        // in this array; those now compare equal to null.
                        if (c == null || c is Transform) continue;
                        if (c.gameObject == go && (c is ParticleSystem || c is ParticleSystemRenderer)) continue;
                        // A nested particle system is removed with its whole object; it is an
                        // emitter of its own with its own key and kind.
                        UnityEngine.Object.DestroyImmediate((c is ParticleSystemRenderer || c is ParticleSystem) ? (UnityEngine.Object)c.gameObject : c);
                    }
                    // Walked from the end because each DestroyImmediate shortens childCount at
                    // once.
                    for (var ci = go.transform.childCount - 1; ci >= 0; ci--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(ci).gameObject);
                } else {
                    // Later phases copy the already stripped phase 0, so only phase 0 needs the
                    // live source.
                    go = UnityEngine.Object.Instantiate(k.Templates[0].gameObject, s_templateRoot.transform, false);
                }
                go.name = "tpl " + k.Name + " p" + i;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = k.RelRot;
                go.transform.localScale = k.Scale;
                var ps = go.GetComponent<ParticleSystem>();
                var renderer = go.GetComponent<ParticleSystemRenderer>();
                if (ps == null || renderer == null) { k.Broken = true; UnityEngine.Object.Destroy(go); return; }
                var main = ps.main;
                // The template renderer is switched off below, so under a visibility-based culling
                // mode the simulation could stop.
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate; // never culled
                main.playOnAwake = false;
                renderer.enabled = false;
                // Phase i starts i/Phases into one duration. With a 5 s duration and 8 phases,
                // phase 3 starts 1.875 s in. The 0.1 s floor keeps a zero duration from giving
                // every phase the same start.
                var phase = Mathf.Max(0.1f, main.duration);
                ps.Simulate(phase * i / k.Phases, true, true);
                ps.Play(true);
                // A kind paused while still building gets new templates paused too, so all its
                // phases stay in step.
                if (k.Paused) ps.Pause(true);
                k.Templates[i] = ps;
                k.TemplateRenderers[i] = renderer;
                k.Baked[i] = new Mesh { name = "EBM GpuFires " + k.Name + " p" + i };
                k.Baked[i].MarkDynamic();
                k.ByPhase[i] = new List<Matrix4x4>(64);
                k.Built = i + 1;
                k.LastNeeded = Time.unscaledTime;
                // Drops the reference to the fire's emitter so a destroyed fire is not kept as the
                // clone source.
                if (k.Ready) k.Src = null;           // the source emitter is no longer needed
            } catch (Exception e) {
                k.Broken = true;
                EasyBakeLog.Debug("[GpuFires] " + k.Name + ": template not made (" + e.Message + "); stays vanilla");
            }
        }

        // While shared, the fire's own system is stopped and cleared and its renderer
        // switched off, while the game keeps deciding when it is burning.

        private static void Hide(Inst i) {
            if (i.Ps == null) return;
            // Cleared as well as stopped, so Show later restarts from an empty system instead of
            // old particles.
            if (i.Ps.isPlaying || i.Ps.particleCount > 0) i.Ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (i.Renderer != null && i.Renderer.enabled) i.Renderer.enabled = false;
            i.Covered = true;
        }

        private static void Show(Inst i) {
            i.Covered = false;
            if (i.Ps == null) return;
            if (i.Renderer != null) i.Renderer.enabled = true;
            if (i.Ps.gameObject.activeInHierarchy && !i.Ps.isPlaying) i.Ps.Play(true);
        }

        internal static void Hook() {
            if (s_hooked) return;
            s_hooked = true;
            // onPreCull fires for every camera; PreCull filters for the main one.
            Camera.onPreCull += PreCull;
        }

        private static void PreCull(Camera cam) {
            if (cam == null || cam != Utils.GetMainCamera()) return;
            // Set on every frame while off, so turning back on always walks the loaded fires once.
            if (!Wanted) s_missedFires = true;
            if (!Wanted) { if (s_wasOn) RestoreAll("GpuFires off"); return; }
            if (s_missedFires) { s_missedFires = false; RegisterLoaded(); }
            s_wasOn = true;
            w_frames++;
            // The drawn-kinds check lets the frame after the last fire goes out still clear the
            // previous frame's groups.
            if (s_burning.Count == 0 && s_drawnKinds.Count == 0) { w_idleFrames++; return; } // nothing lit
            var t0 = Stopwatch.GetTimestamp();
            try {
                // Reset last frame's groups.
                for (var k = 0; k < s_drawnKinds.Count; k++) {
                    var kind = s_drawnKinds[k];
                    kind.Drawn = false;
                    for (var p = 0; p < kind.Phases; p++) kind.ByPhase[p]?.Clear();
                }
                s_drawnKinds.Clear();
                w_burningSum += s_burning.Count;
                var camPos = cam.transform.position;
                // Two metres of hysteresis: with 12 m, a shared fire goes back to the game's own
                // within 12 m (144 squared), while a game fire becomes shared only beyond 14 m
                // (196).
                var near = Near; var nearSq = near * near; var nearHys = (near + 2f) * (near + 2f);
                GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
                for (var i = s_burning.Count - 1; i >= 0; i--) {
                    var inst = s_burning[i];
                    // Swap-remove; walking from the end means the element swapped in has already
                    // been visited.
                    if (inst.Ps == null || inst.Fire == null || !inst.Ps.gameObject.activeInHierarchy) { inst.InBurning = false; s_burning[i] = s_burning[s_burning.Count - 1]; s_burning.RemoveAt(s_burning.Count - 1); continue; }
                    var t = inst.Ps.transform;
                    var pos = t.position;
                    var dsq = (pos - camPos).sqrMagnitude;
                    // Near keeps the game's own system; hysteresis keeps a camera walking the
                    // boundary from toggling a fire every couple of frames (each toggle is a Play/Stop burst).
                    if (inst.Covered ? dsq <= nearSq : dsq <= nearHys) { if (inst.Covered) Show(inst); w_near++; continue; }
                    var k = inst.Kind;
                    if (k.Broken) { if (inst.Covered) Show(inst); continue; }
                    // Until every phase is built the game keeps drawing the fire, and its kind is
                    // queued for building.
                    if (!k.Ready) { Need(k, inst.Ps); if (inst.Covered) Show(inst); w_waiting++; continue; }
                    if (!inst.Covered) Hide(inst);        // now far: the shared draw carries it
                    else if (inst.Ps.isPlaying) Hide(inst); // drawn shared; tidy the emitter
                    // The test cube is at least 2 m on a side, and 4 m for an emitter with a lossy
                    // y scale of 1.
                    var half = Mathf.Max(1f, t.lossyScale.y * 2f);
                    if (!GeometryUtility.TestPlanesAABB(s_planes, new Bounds(pos, Vector3.one * half * 2f)))
                        continue; // off screen: the simulation keeps running, there is nothing to draw
                    // Only a translation: rotation and scale come from the template itself, which
                    // is why Register takes only upright, unscaled fires.
                    k.ByPhase[inst.Phase % k.Phases].Add(Matrix4x4.Translate(pos));
                    if (!k.Drawn) { k.Drawn = true; s_drawnKinds.Add(k); }
                    w_drawn++;
                }
                // Baked after all fires are grouped, so each phase is baked at most once a frame
                // however many fires use it.
                for (var k = 0; k < s_drawnKinds.Count; k++) {
                    var kind = s_drawnKinds[k];
                    kind.LastNeeded = Time.unscaledTime;
                    // A paused kind is resumed before its bake.
                    if (kind.Paused) Resume(kind);
                    for (var p = 0; p < kind.Phases; p++) {
                        var list = kind.ByPhase[p];
                        if (list == null || list.Count == 0 || kind.Templates[p] == null) continue;
                        // Bake from the template renderer for this camera, only for the
                        // phases some fire on screen uses.
                        kind.TemplateRenderers[p].BakeMesh(kind.Baked[p], cam, true);
                        w_bakes++;
                        if (kind.Baked[p].vertexCount == 0) continue; // nothing baked this frame
                        Draw(kind, kind.Baked[p], list, cam);
                    }
                }
            } catch (Exception e) { EasyBakeLog.Debug("[GpuFires] frame skipped: " + e.Message); }
            finally { w_ms += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency; }
        }

        // One group per submesh material: while Kind.Instanced the whole group goes out as
        // Graphics.RenderMeshInstanced in chunks of 1023 on a copy of the material with
        // instancing on; otherwise one RenderMesh per matrix.
        // Union bounds over the group's fires keep the backend's culling honest.
        private static void Draw(Kind k, Mesh mesh, List<Matrix4x4> list, Camera cam) {
            var lb = mesh.bounds;
            // list is never empty here (callers skip empty phases), so list[0] is always there.
            var u = new Bounds(list[0].MultiplyPoint3x4(lb.center), Vector3.zero);
            // The margin is twice the mesh's half-diagonal: extents of (1, 2, 2) give a 6 m cube
            // around each fire.
            var half = lb.extents.magnitude * 2f;
            for (var i = 0; i < list.Count; i++) u.Encapsulate(new Bounds(list[i].MultiplyPoint3x4(lb.center), Vector3.one * half));
            // The smaller count, so a mesh and material array of different lengths never index
            // past either.
            var subs = Mathf.Min(mesh.subMeshCount, k.Materials.Length);
            for (var si = 0; si < subs; si++) {
                if (k.Materials[si] == null) continue;
                if (k.Instanced) {
                    try {
                        var mat = k.Materials[si];
                        // The copy is stored back into the kind, so it is made once; the game's
                        // own material is never changed.
                        if (!mat.enableInstancing) { mat = new Material(mat) { enableInstancing = true, name = k.Materials[si].name + " (EBM GpuFires)" }; k.Materials[si] = mat; }
                        var rp = new RenderParams(mat) { motionVectorMode = MotionVectorGenerationMode.ForceNoMotion, camera = cam, layer = k.Layer, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, worldBounds = u };
                        // 2500 matrices go out as 1023, 1023 and 454.
                        for (var off = 0; off < list.Count; off += s_chunk.Length) {
                            var n = Mathf.Min(s_chunk.Length, list.Count - off);
                            list.CopyTo(off, s_chunk, 0, n);
                            Graphics.RenderMeshInstanced(rp, mesh, si, s_chunk, n, 0);
                            w_draws++;
                        }
                        continue;
                    } catch (Exception e) { k.Instanced = false; EasyBakeLog.Debug("[GpuFires] " + k.Name + ": its material cannot draw instanced (" + e.Message + "); one draw per fire from now on (the simulations are still shared)"); }
                }
                var rpm = new RenderParams(k.Materials[si]) { motionVectorMode = MotionVectorGenerationMode.ForceNoMotion, camera = cam, layer = k.Layer, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, worldBounds = u };
                foreach (var m in list) { Graphics.RenderMesh(rpm, mesh, si, m); w_fallbackDraws++; }
            }
        }

        private static void RegisterLoaded() {
            var before = s_byFire.Count; var walked = 0;
            foreach (var fire in UnityEngine.Object.FindObjectsOfType<Fireplace>()) {
                walked++;
                try { Register(fire); } catch (Exception e) { EasyBakeLog.Debug("[GpuFires] register skipped: " + e.Message); }
            }
            EasyBakeLog.Info($"[GpuFires] turned on mid-run: walked {walked} loaded fire(s), acted on {s_byFire.Count - before} (share their flames now), " + $"{s_byFire.Count} fire(s) with {s_insts.Count} particle system(s) shared in all" + (s_byFire.Count == 0 ? "; no targets in this scene" : ""));
        }

        private static void RestoreAll(string why) {
            var n = 0;
            // Fires stay registered, so turning the toggle on again shares them without a new
            // walk.
            foreach (var inst in s_insts) if (inst.Covered) { Show(inst); n++; }
            s_wasOn = false;
            if (n > 0) EasyBakeLog.Debug($"[GpuFires] {why}: {n} fire system(s) given back to the game");
        }

        private static void PauseIdleKinds(float now) {
            // Checked at most once a second. It runs before the toggle check, so templates also
            // pause after GpuFires is turned off.
            if (now < s_pauseCheckAt) return;
            s_pauseCheckAt = now + 1f;
            foreach (var k in s_kinds.Values) {
                if (k.Broken || k.Paused || k.Built == 0) continue;
                if (now - k.LastNeeded < IdlePauseSeconds) continue;
                for (var p = 0; p < k.Built; p++) if (k.Templates[p] != null) k.Templates[p].Pause(true);
                k.Paused = true;
                c_paused++;
            }
        }

        private static void Resume(Kind k) {
            for (var p = 0; p < k.Built; p++) if (k.Templates[p] != null) k.Templates[p].Play(true);
            k.Paused = false;
            c_resumed++;
        }

        internal static void Tick() {
            Hook();
            var now = Time.unscaledTime;
            PauseIdleKinds(now);
            if (!Wanted) return;
            // Template building happens here, one phase per Tick, never inside the camera
            // callback.
            if (s_buildQueue.Count > 0) BuildStep();
            if (now >= s_sweepAt) Sweep(now);
            if (now < s_sayAt) return;
            SayBurning();
            s_deadFires.Clear();
            // Gathered first because a dictionary cannot lose keys while it is being enumerated;
            // destroyed Unity objects compare equal to null.
            foreach (var f in s_byFire.Keys) if (f == null) s_deadFires.Add(f);
            foreach (var f in s_deadFires) s_byFire.Remove(f);
            // s_sayAt is 0 only on the first pass, so the first Debug line covers a full 30 s of
            // counters.
            if (s_sayAt > 0f && EasyBakeLog.DebugOn() && (w_frames > 0 || s_insts.Count > 0)) {
                var built = 0; var broken = 0; var interp = 0; var ready = 0;
                foreach (var k in s_kinds.Values) { if (k.Broken) broken++; else { built += k.Built; if (k.Ready) ready++; } if (!k.Instanced) interp++; }
                var f = (float)Mathf.Max(1, w_frames);
                var fb = (float)Mathf.Max(1, w_frames - w_idleFrames);
                var fs = (float)Mathf.Max(1, w_sweeps);
                EasyBakeLog.Debug($"[GpuFires] 30 s: {s_kinds.Count} kind(s) known, {ready} with templates ({built} template phase(s) running; {broken} left vanilla, {interp} drawn one per fire), {s_insts.Count} fire system(s) known, "
                    + $"{w_burningSum / fb:0} burning on the frame loop; idle frames (nothing burning) {w_idleFrames} of {w_frames}; per busy frame {w_drawn / fb:0} drawn shared, {w_near / fb:0} near (vanilla), {w_waiting / fb:0} waiting for templates; "
                    + $"not burning at the 2 s sweep {w_sweepOff / fs:0} (out of fuel / wet) + {w_sweepOffHidden / fs:0} (whole fire object inactive); template phases built {w_phasesBuilt} (slowest {w_buildWorstMs:0.0} ms; session slowest {s_buildWorstMs:0.0} ms, {s_buildWorstKind ?? "-"}); "
                    + $"paused {c_paused} / resumed {c_resumed}; {w_bakes / fb:0.0} bakes + {(w_draws + w_fallbackDraws) / fb:0.0} draws a busy frame, {w_ms / f:0.000} ms a frame");
            }
            s_sayAt = now + 30f;
            w_burningSum = w_fallbackDraws = w_draws = w_bakes = w_waiting = w_near = w_drawn = w_idleFrames = w_frames = 0; w_ms = 0;
            w_phasesBuilt = w_sweeps = w_sweepOffHidden = w_sweepOff = 0;
            w_buildWorstMs = 0; c_paused = c_resumed = 0;
        }

        private static void SayBurning() {
            s_countScratch.Clear(); var shared = 0;
            // Counted once per fire, not per particle system, through the scratch set.
            for (var i = 0; i < s_burning.Count; i++) { var inst = s_burning[i]; if (inst.Fire == null || inst.Ps == null || !inst.Ps.gameObject.activeInHierarchy) continue; if (s_countScratch.Add(inst.Fire) && inst.Covered) shared++; }
            var burning = s_countScratch.Count;
            s_countScratch.Clear();
            // Logged only when either count changes.
            if (burning == s_lastBurning && shared == s_lastShared) return;
            s_lastBurning = burning; s_lastShared = shared;
            EasyBakeLog.InfoFirst("gpufires-burning", $"[GpuFires] {burning} burning fire(s) known: {shared} drawn shared beyond {Near:0} m, {burning - shared} by the game (near the camera, or their kind's templates not built yet)");
        }

        private static void Sweep(float now) {
            s_sweepAt = now + 2f;
            w_sweeps++;
            for (var i = s_insts.Count - 1; i >= 0; i--) {
                var inst = s_insts[i];
                // A dead system also leaves s_burning, so the frame loop never holds an entry
                // Sweep has dropped.
                if (inst.Ps == null || inst.Fire == null) { s_insts[i] = s_insts[s_insts.Count - 1]; s_insts.RemoveAt(s_insts.Count - 1); if (inst.InBurning) { inst.InBurning = false; s_burning.Remove(inst); } continue; }
                if (inst.InBurning) continue;
                if (inst.Ps.gameObject.activeInHierarchy) AddBurning(inst);
                else if (inst.Fire.gameObject.activeInHierarchy) w_sweepOff++;   // ran out of fuel or went wet: the fire object is active
                else w_sweepOffHidden++;                                         // the whole fire object is off
            }
        }

        // Hooks.

        [HarmonyPatch(typeof(Fireplace), "Awake")]
        private static class FireAwake {
            private static void Postfix(Fireplace __instance) {
                // Nothing is registered while off; PreCull catches those fires with RegisterLoaded
                // when the toggle comes back on.
                try { if (Wanted && __instance != null) Register(__instance); } catch (Exception e) { EasyBakeLog.Debug("[GpuFires] register skipped: " + e.Message); }
            }
        }

        // Keeps shared fires' own systems off and catches the fires that UpdateState switches on later.
        [HarmonyPatch(typeof(Fireplace), "UpdateState")]
        private static class FireState {
            private static void Postfix(Fireplace __instance) {
                try {
                    if (__instance == null || !s_byFire.TryGetValue(__instance, out var list)) return;
                    foreach (var inst in list) {
                        // UpdateState can switch the game's system back on, so shared ones are
                        // hidden again after it.
                        if (inst.Covered) Hide(inst);            // keep ours off while the game runs the fire
                        if (!inst.InBurning && inst.Ps != null && inst.Ps.gameObject.activeInHierarchy) AddBurning(inst);
                    }
                } catch { }
            }
        }
    }
}
