            /*
             * Logs rain diagnostics and overrides the per-renderer _Wet shader value so that
             * roofed building pieces draw dry while it rains. ShelterProbe.Tick and
             * WetOverride.Tick limit themselves by Time.time and are meant to be called
             * repeatedly. The probe only reads physics, status-effect and shader state and writes
             * Debug lines at most every 10 s. The override walks nearby WearNTear pieces at most
             * once a second and writes _Wet through MaterialPropertyBlocks, holding the renderers
             * it dried in a set so they can return to the global value when rain stops. The
             * RoofEvent postfix, PushIndoorWetOwner and NoteBaked feed state into WetOverride
             * between ticks, and PerformanceProfile.Load turns a mode string into two scale
             * factors.
             */
            using System;
            using System.Collections.Generic;
            using System.Text;
            using HarmonyLib;
            using UnityEngine;
            
            namespace BelriNia.EasyBake;
            
            // DIAGNOSTIC PROBES. The rain complaint is "walls draw dry in the
            // basement". Nothing gets WET in a bunker, so the probe puts ground truth
            // in the log: cover rays and what they hit, what is overhead, the shelter
            // and wet status, and the wet state of the floor underfoot.
            //
            // The shelter probe only reads state and writes nothing.
            internal static class ShelterProbe
            {
                /// <summary>
                /// Starts as "" rather than null so the first tick always counts as a change of
                /// idle reason, even when that reason is null (active), and the first idle state is
                /// logged.
                /// </summary>
                private static string s_idle = "";
                /// <summary>
                /// Time.time at which the next probe pass may run.
                /// </summary>
                private static float s_next;
                private static bool s_ran;
                /// <summary>
                /// -1 marks the layer mask as not yet built; Log builds it on first use.
                /// </summary>
                private static int s_mask = -1;
                /// <summary>
                /// Copied from Cover's private m_coverRays on first use; while it stays null, Log
                /// tries the read again on each pass and casts no rays.
                /// </summary>
                private static Vector3[] s_rays;
                private static readonly int s_wetId = Shader.PropertyToID("_Wet");
                private static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();
            
                internal static void Tick()
                {
                    if (!s_ran)
                    {
                        s_ran = true;
                        EasyBakeLog.Debug("[EBM] shelter probe executing (first tick): Debug line every 10 s while it rains");
                    }

                    // The 10 s window is consumed before the mode and rain checks, so a tick that
                    // is skipped or idle still waits the full 10 s before the next one.
                    if (Time.time < s_next)
                        return;
                    s_next = Time.time + 10f;

                    // Event-driven mode runs the probe only while Debug logging is on.
                    if (EbmSelfCost.EventDriven && !EasyBakeLog.DebugOn())
                    {
                        // Reports a skipped pass to EbmSelfCost under slot 0; the call with true
                        // below reports a pass that goes on.
                        EbmSelfCost.Sub(0, false);
                        return;
                    }

                    EbmSelfCost.Sub(0, true);

                    var player = Player.m_localPlayer;
                    // Picks the first reason to stay idle, in order: no player, no EnvMan, not
                    // wet. Null means the probe logs this time.
                    string idle = player == null ? "no local player"
                        : EnvMan.instance == null ? "no EnvMan"
                        : !EnvMan.IsWet() ? "not raining here (EnvMan.IsWet false)" : null;
                    // Logs only transitions, so a long dry spell gives one idle line, not one
                    // every 10 s.
                    if (idle != s_idle)
                    {
                        s_idle = idle;
                        if (idle != null)
                            EasyBakeLog.Debug("[EBM] shelter probe idle: " + idle);
                    }

                    if (idle != null)
                        return;

                    // Any exception in the logging pass becomes one Debug line and does not
                    // propagate to the caller.
                    try
                    {
                        Log(player);
                    }
                    catch (Exception e)
                    {
                        EasyBakeLog.Debug("[EBM] shelter probe failed: " + e.Message);
                    }
                }

                private static void Log(Player player)
                {
                    // Layers that count as cover and as floor for every cast in this class.
                    if (s_mask == -1)
                        s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

                    var centre = player.GetCenterPoint();
                    // Supplies the cover fraction and the roofed flag printed in the summary; the
                    // rays below re-cast the same directions to show what each one hit.
                    Cover.GetCoverForPoint(centre, out var cover, out bool roofed, 0.5f);

                    if (s_rays == null)
                        s_rays = Traverse.Create(typeof(Cover)).Field("m_coverRays").GetValue<Vector3[]>();

                    // the cover rays, which ones hit and what they hit (stand-in or live piece,
                    // root name and layer).
                    int hits = 0, standInHits = 0, liveHits = 0;
                    int count = s_rays != null ? s_rays.Length : 0;
                    var mix = new Dictionary<string, int>();
                    for (int i = 0; i < count; i++)
                    {
                        var dir = s_rays[i];
                        // Each ray starts half a ray vector out from the centre and reaches 29.5 m
                        // further, against the same layer mask.
                        if (!Physics.Raycast(centre + dir * 0.5f, dir, out var hit, 29.5f, s_mask))
                            continue;
                        hits++;
                        bool standIn = IsStandIn(hit.collider);
                        if (standIn)
                            standInHits++;
                        else
                            liveHits++;
                        // Groups hits by kind, root object name without "(Clone)" and layer, so
                        // several rays hitting one root on one layer collapse into a single "live
                        // <root> [piece] xN" entry.
                        string key = (standIn ? "stand-in" : "live") + " " + hit.collider.transform.root.name.Replace("(Clone)", "")
                            + " [" + LayerMask.LayerToName(hit.collider.gameObject.layer) + "]";
                        mix[key] = mix.TryGetValue(key, out var c) ? c + 1 : 1;
                    }

                    var hitSummary = new StringBuilder();
                    foreach (var kv in mix)
                    {
                        // Caps the summary near 500 characters; the check runs before appending,
                        // so the last entry can push the text past the cap.
                        if (hitSummary.Length >= 500)
                            break;
                        hitSummary.Append(hitSummary.Length > 0 ? ", " : "").Append(kv.Key).Append(" x").Append(kv.Value);
                    }

                    // what is directly over the head.
                    var up = new StringBuilder();
                    // A 0.1 m sphere cast straight up, reaching up to 100 m, names the first
                    // collider overhead and its distance.
                    if (Physics.SphereCast(centre, 0.1f, Vector3.up, out var roofHit, 100f, s_mask))
                        up.Append(Describe(roofHit.collider)).Append(" at ").Append(roofHit.distance.ToString("0.0")).Append(" m");
                    else
                        up.Append("nothing above");

                    // GetSEMan is tested for null before the wet status effect is looked up.
                    bool wetSe = player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);

                    // Puts the ray count, the roofed flag, Player.InShelter and the wet status
                    // effect side by side, so a mismatch between them shows in one line.
                    EasyBakeLog.Debug($"[EBM] shelter probe: cover {hits}/{count} rays ({cover:0.00}; {liveHits} live piece, {standInHits} EBM stand-in), "
                        + $"roof {(roofed ? "yes" : "no")}, InShelter {(player.InShelter() ? "yes" : "no")}, wet SE {(wetSe ? "yes" : "no")}; up: {up}; ray hits: {(hitSummary.Length > 0 ? hitSummary.ToString() : "none")}");

                    // ShelterRain: its condition snapshot.
                    EasyBakeLog.Debug("[EBM] shelter probe " + ShelterRain.Summary());

                    // what is actually under the feet and how it is drawn.
                    string wet = WetUnderfoot(centre);
                    EasyBakeLog.Debug("[EBM] wet probe: " + wet);
                }

                /// <summary>
                /// Reports the global _Wet, then what a 4 m downward ray from the centre hits:
                /// nothing, an object matched by IsStandIn (reported as drawn baked), a collider
                /// with no renderer, or the renderer's shader, material _Wet and property-block
                /// _Wet.
                /// </summary>
                private static string WetUnderfoot(Vector3 centre)
                {
                    float global = Shader.GetGlobalFloat(s_wetId);
                    if (!Physics.Raycast(centre, Vector3.down, out var hit, 4f, s_mask))
                        return $"global _Wet {global:0.00}; nothing underfoot";
                    if (IsStandIn(hit.collider))
                        return $"global _Wet {global:0.00}; floor is an EBM stand-in ('{hit.collider.transform.root.name}'): drawn baked";
                    // Looks for a renderer up the hit collider's parents first, then anywhere
                    // under its root.
                    var r = hit.collider.GetComponentInParent<Renderer>() ?? hit.collider.transform.root.GetComponentInChildren<Renderer>();
                    if (r == null)
                        return $"global _Wet {global:0.00}; floor '{hit.collider.transform.root.name}' has no renderer";
                    var m = r.sharedMaterial;
                    string mpb = "none";
                    if (r.HasPropertyBlock())
                    {
                        // Copies the renderer's current block into the shared s_block; here it is
                        // only read.
                        r.GetPropertyBlock(s_block);
                        mpb = s_block.HasFloat(s_wetId) ? s_block.GetFloat(s_wetId).ToString("0.00") : "no _Wet";
                    }
                    return $"global _Wet {global:0.00}; floor '{r.transform.root.name}/{r.name}' enabled {r.enabled}, shader '{(m != null && m.shader != null ? m.shader.name : "null")}', "
                        + $"material declares _Wet {(m != null && m.HasProperty(s_wetId) ? "yes " + m.GetFloat(s_wetId).ToString("0.00") : "no")}, MPB {mpb}";
                }

                /// <summary>
                /// True when the collider's transform or any of its ancestors has a name starting
                /// with "StandIn" or "[EasyBake/". This splits hits between EBM's own objects and
                /// live pieces.
                /// </summary>
                private static bool IsStandIn(Collider c)
                {
                    for (var t = c.transform; t != null; t = t.parent)
                    {
                        string n = t.name;
                        if (n.StartsWith("StandIn") || n.StartsWith("[EasyBake/"))
                            return true;
                    }
                    return false;
                }

                /// <summary>
                /// One-line label for a collider: its name, root name and layer, plus markers for
                /// the "leaky" tag and for IsStandIn.
                /// </summary>
                private static string Describe(Collider c)
                {
                    var root = c.transform.root;
                    return $"'{c.name}' on '{root.name}' layer {LayerMask.LayerToName(c.gameObject.layer)}"
                        + (c.CompareTag("leaky") ? " (leaky)" : "") + (IsStandIn(c) ? " [EBM stand-in]" : "");
                }
            }
            
            /// <summary>
            /// While it rains, dries the renderers of nearby pieces (_Wet 0 in their property
            /// block) when the piece's m_haveRoof is set, or when the renderer hangs over a
            /// sheltered player. It hands held renderers back to the global _Wet when they leave
            /// that state or when the rain ends.
            /// </summary>
            internal static class WetOverride
            {
                internal static readonly int WetId = Shader.PropertyToID("_Wet");
                /// <summary>
                /// Direct accessor for WearNTear's private m_haveRoof, read per piece in Tick
                /// without calling HaveRoof.
                /// </summary>
                private static readonly AccessTools.FieldRef<WearNTear, bool> s_haveRoof =
                    AccessTools.FieldRefAccess<WearNTear, bool>("m_haveRoof");
            
                private static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();
                /// <summary>
                /// Per-piece renderer arrays cached by RenderersOf; Prune removes destroyed keys.
                /// </summary>
                private static readonly Dictionary<WearNTear, Renderer[]> s_renderers = new Dictionary<WearNTear, Renderer[]>();
                /// <summary>
                /// Renderers written dry and not yet released; FollowGlobal and the open branch of
                /// Tick give these back the global _Wet.
                /// </summary>
                private static readonly HashSet<Renderer> s_dried = new HashSet<Renderer>();
                /// <summary>
                /// Reused by FollowGlobal so it can write values while it rebuilds s_dried.
                /// </summary>
                private static readonly List<Renderer> s_scratch = new List<Renderer>();
                private static string s_idle = "";
                /// <summary>
                /// Shared by Tick and FollowWhileOff, so together they run their work at most once
                /// a second.
                /// </summary>
                private static float s_next;
                private static float s_nextLog;
                private static bool s_ran;
                /// <summary>
                /// True after a raining pass. Its first false pass marks the end of rain, which
                /// triggers the announce and an unconditional follow.
                /// </summary>
                private static bool s_wasRaining;
                private static int s_bakedDry;
                private static int s_bakedOpen;
                private static int s_liveDry;
                private static int s_liveOpen;
                private static int s_liveVedr;
            
                internal static bool Raining => EnvMan.instance != null && EnvMan.IsWet();

                /// <summary>
                /// Raining, except while VedrIndoorWet hands indoor wet to the owner flag's side.
                /// </summary>
                internal static bool BakedDries => Raining && !VedrIndoorWet;
            
                /// <summary>
                /// Stores baked instance counts that, in this class, appear only in the 10 s status
                /// line.
                /// </summary>
                internal static void NoteBaked(int dry, int open) { s_bakedDry = dry; s_bakedOpen = open; }

                // live pieces within this distance of the player are checked.
                private const float LiveRange = 80f;

                // Hot-path killers. The rain branch walks every live piece at
                // 1 Hz: RoofEvent is a postfix on every HaveRoof call (only raises a flag),
                // and Tick's per-piece walk is skipped when nothing relevant changed.
                private const float WalkMove = 16f;     // the ShelterRain walk rule, distance
                /// <summary>
                /// Even when nothing has changed, the event-driven walk runs again once this many
                /// seconds have passed.
                /// </summary>
                private const float WalkFallbackSeconds = 5f; // a full pass at most this often anyway
                /// <summary>
                /// Bumped on each inside flip, each move of s_insideAt while inside, and each
                /// VedrIndoorWet change; Tick compares it to s_walkGen to see that one of these
                /// happened.
                /// </summary>
                internal static int InsideGeneration { get; private set; } // bumps when Inside flips or the player walks the shift
                internal static bool Inside { get; private set; }
                /// <summary>
                /// Set by RoofEvent and cleared when an event-driven walk starts.
                /// </summary>
                private static bool s_roofChanged;
                private static int s_roofEvents;        // count of flag-change raises (the log line)
                private static bool s_walkVedr;
                private static bool s_followValid;
                private static float s_walkFallback;
                private static float s_followGlobal;
                private static Vector3 s_walkAt;
                /// <summary>
                /// The -1 values never match real state, so the first event-driven pass always
                /// walks.
                /// </summary>
                private static int s_walkGen = -1;
                private static int s_walkPieces = -1;
                private static float s_walkGlobal = -1f;
                private const string VedrPieceShader = "Vedr/Piece";
            
                /// <summary>
                /// Debounces Player.InShelter: inside begins after 1 s of continuous shelter and
                /// ends after 2 s continuously in the open. Example: sheltered from t=10 gives
                /// inside at t=11; stepping out at t=20 keeps inside until t=22, and a return
                /// before then cancels the exit.
                /// </summary>
                private static void UpdateInside(Player player)
                {
                    bool now = player.InShelter();
                    float t = Time.time;
                    if (now) { s_openSince = -1f; if (s_shelterSince < 0f) s_shelterSince = t; }
                    else { s_shelterSince = -1f; if (s_openSince < 0f) s_openSince = t; }
                    // inside after 1 s in shelter; outside after 2 s in the open.
                    bool inside = Inside ? s_openSince < 0f || t - s_openSince < 2f
                        : s_shelterSince >= 0f && t - s_shelterSince >= 1f;
                    var at = player.transform.position;
                    // While inside, moving far enough from the last anchor moves s_insideAt to the
                    // new spot, so Overhead measures from where the player now stands.
                    if (inside != Inside || inside && (at - s_insideAt).sqrMagnitude > WalkMove)
                    {
                        if (inside != Inside)
                            EasyBakeLog.Debug(inside
                                ? $"[EBM] wet override: player inside (InShelter) at {at}: roof undersides overhead within {OverheadReach:0} m draw dry"
                                : "[EBM] wet override: player outside: roof undersides follow the rain again");
                        Inside = inside;
                        s_insideAt = at;
                        InsideGeneration++;
                    }
                }

                // While the player is inside, a renderer whose lowest point lies within
                // OverheadReach (XZ) of the player and at least OverheadAbove over the
                // feet counts as the player's roof and draws dry.
                private const float OverheadReach = 20f;   // XZ distance counted "my roof"
                private const float OverheadAbove = 1.6f;  // the deck's underside is >= this clear of my feet
                /// <summary>
                /// Anchor for Overhead; only UpdateInside changes it.
                /// </summary>
                private static Vector3 s_insideAt;         // the local player's last tracked spot, at the feet
                /// <summary>
                /// Changes only in ReadVedr, which copies the value PushIndoorWetOwner stored.
                /// </summary>
                internal static bool VedrIndoorWet { get; private set; } // pushed by the season mod via EbmApi.SetIndoorWetOwner
                private static bool s_vedrBound;
                private static bool s_pushedIndoorWet;
                private static int s_overheadDried; // renderer-dry decisions by the overhead test this pass
                private static float s_nextPrune;

                /// <summary>
                /// Only stores the flag, logging on the first call; it takes effect at the next 1 s
                /// Tick, when ReadVedr reads it.
                /// </summary>
                internal static void PushIndoorWetOwner(bool seasonModOwns)
                {
                    if (!s_vedrBound)
                    {
                        s_vedrBound = true;
                        EasyBakeLog.Debug("[EBM] wet override: indoor-wet ownership is pushed by the season mod (EbmApi.SetIndoorWetOwner)");
                    }
                    s_pushedIndoorWet = seasonModOwns;
                }

                /// <summary>
                /// Tests an XZ circle and a height against the inside anchor. With the anchor at y
                /// 30, a lowest point 12 m east and 16 m north (12² + 16² = 400 = 20²) at y 31.6
                /// counts, while the same point at y 31.5 does not. Always false while outside.
                /// </summary>
                internal static bool Overhead(Vector3 lowestPoint)
                {
                    if (!Inside)
                        return false;
                    float dx = lowestPoint.x - s_insideAt.x;
                    float dz = lowestPoint.z - s_insideAt.z;
                    return dx * dx + dz * dz <= OverheadReach * OverheadReach && lowestPoint.y >= s_insideAt.y + OverheadAbove;
                }
            
                // Read on change only. The season mod pushes the owner flag;
                // without it the owner stays false.
                private static void ReadVedr()
                {
                    bool a = s_pushedIndoorWet;
                    if (a == VedrIndoorWet)
                        return;
                    VedrIndoorWet = a;
                    // Bumping the generation forces the next event-driven walk, so renderers move
                    // between EBM drying and the owner-flag branch.
                    InsideGeneration++;
                    EasyBakeLog.Debug(!a
                        ? "[EBM] wet override: resumes (VedrApi.IndoorWetActive false): EBM dries roofed pieces again"
                        : "[EBM] wet override: stands down to Vedr (VedrApi.IndoorWetActive true): Vedr/Piece renderers and baked roofed ranges follow Vedr's indoor wet");
                }

                private static readonly List<Material> s_mats = new List<Material>();
                /// <summary>
                /// True when any shared material of the renderer uses the Vedr/Piece shader; s_mats
                /// is refilled on each call and must not be held across calls.
                /// </summary>
                private static bool OnVedrPiece(Renderer r)
                {
                    r.GetSharedMaterials(s_mats);
                    for (int i = 0; i < s_mats.Count; i++)
                    {
                        var m = s_mats[i];
                        if (m != null && m.shader != null && m.shader.name == VedrPieceShader)
                            return true;
                    }
                    return false;
                }

                /// <summary>
                /// -1 means "not currently in that state"; UpdateInside records the start time on
                /// entry.
                /// </summary>
                private static float s_shelterSince = -1f, s_openSince = -1f;

                /// <summary>
                /// At most once a minute, drops destroyed pieces from the cache and destroyed
                /// renderers from the held set. The == null tests rely on Unity's equality for
                /// destroyed objects.
                /// </summary>
                private static void Prune()
                {
                    if (Time.time < s_nextPrune)
                        return;
                    s_nextPrune = Time.time + 60f;
                    s_deadKeys.Clear();
                    foreach (var kv in s_renderers)
                        if (kv.Key == null)
                            s_deadKeys.Add(kv.Key);
                    foreach (var k in s_deadKeys)
                        s_renderers.Remove(k);
                    int held = s_dried.RemoveWhere(r => r == null);
                    if (s_deadKeys.Count > 0 || held > 0)
                        EasyBakeLog.Debug($"[EBM] wet override: pruned {s_deadKeys.Count} destroyed piece(s), {held} destroyed renderer(s); holding {s_renderers.Count} piece(s), {s_dried.Count} renderer(s)");
                }

                private static readonly List<WearNTear> s_deadKeys = new List<WearNTear>();

                internal static void FollowWhileOff()
                {
                    // Override off: drop the inside state and let the held renderers
                    // follow the global _Wet, at most once a second.
                    Inside = false;
                    s_wasRaining = false;
                    // Nothing held means nothing to follow; the shared s_next keeps this to once a
                    // second.
                    if (s_dried.Count == 0 || Time.time < s_next)
                        return;
                    s_next = Time.time + 1f;
                    FollowGlobal(false);
                }

                internal static void Tick()
                {
                    // Always-on execution banner; see AboveGroundLights.Tick for why.
                    if (!s_ran)
                    {
                        s_ran = true;
                        EasyBakeLog.Debug("[EBM] wet override executing (first tick): roofed pieces draw dry (_Wet 0 per renderer) while it rains");
                    }

                    // Runs before the 1 s throttle because it keeps its own 60 s clock.
                    Prune();

                    if (Time.time < s_next)
                        return;
                    s_next = Time.time + 1f;
                    ReadVedr(); // read on change (was per second while raining)

                    var player = Player.m_localPlayer;
                    bool raining = Raining;
                    string idle = player == null ? "no local player" : !raining ? "not raining (EnvMan.IsWet false)" : null;
                    if (idle != s_idle)
                    {
                        s_idle = idle;
                        if (idle != null)
                            EasyBakeLog.Debug("[EBM] wet override idle: " + idle);
                    }

                    bool ev = EbmSelfCost.EventDriven;
                    if (!raining)
                    {
                        // After the rain, follow the global only when some
                        // renderer is held dry and the global moved since the last follow.
                        if (ev && !s_wasRaining)
                        {
                            // Only in event-driven mode, and only after at least one dry pass:
                            // skips when nothing is held, or when the global equals the value last
                            // followed.
                            float gwet = Shader.GetGlobalFloat(WetId);
                            if (s_dried.Count == 0 || (s_followValid && Mathf.Approximately(gwet, s_followGlobal)))
                            {
                                EbmSelfCost.Sub(3, false);
                                return;
                            }
                            s_followGlobal = gwet;
                            s_followValid = true;
                        }

                        if (ev)
                            EbmSelfCost.Sub(3, true);
                        // The first dry pass after rain, with s_wasRaining still true, always
                        // follows and announces. Outside event-driven mode, every later dry pass
                        // follows once a second.
                        FollowGlobal(s_wasRaining);
                        s_wasRaining = false;
                        return;
                    }

                    // A transition forces a walk on the first raining pass.
                    bool transition = !s_wasRaining;
                    s_wasRaining = true;
                    // Invalidates the remembered follow value, so the first event-driven dry pass
                    // after this rain follows whatever the global is.
                    s_followValid = false;
                    if (player == null)
                        return;

                    UpdateInside(player);

                    s_overheadDried = 0;
                    float wet = Shader.GetGlobalFloat(WetId);
                    var origin = player.transform.position;
                    // Event-driven passes scan 96 m instead of 80 m, compared squared below: 9216
                    // against 6400 m².
                    float range = ev ? 96f : LiveRange;  // settle margin rides the new range

                    if (ev)
                    {
                        // Skip the walk when nothing relevant changed since the last
                        // pass: no rain start, roof-flag change, inside/outside flip,
                        // Vedr owner change, piece count change, global _Wet change or
                        // a move beyond WalkMove, and the 5 s fallback not yet due.
                        int pieces = WearNTear.GetAllInstances().Count;
                        // Skips only when every check holds. The global _Wet may drift up to 0.02
                        // and the player up to 16 m from the last walk spot before a walk is
                        // forced.
                        if (!transition && !s_roofChanged && InsideGeneration == s_walkGen
                            && VedrIndoorWet == s_walkVedr && pieces == s_walkPieces
                            && Mathf.Abs(wet - s_walkGlobal) <= 0.02f
                            && (origin - s_walkAt).sqrMagnitude <= WalkMove * WalkMove
                            && Time.time < s_walkFallback)
                        {
                            EbmSelfCost.Sub(2, false);
                            return;
                        }
                        // Snapshot of what this walk saw; the next pass compares against it.
                        s_roofChanged = false;
                        s_walkGen = InsideGeneration;
                        s_walkVedr = VedrIndoorWet;
                        s_walkPieces = pieces;
                        s_walkGlobal = wet;
                        s_walkAt = origin;
                        s_walkFallback = Time.time + WalkFallbackSeconds;
                        EbmSelfCost.Sub(2, true);
                    }

                    s_liveDry = s_liveOpen = s_liveVedr = 0;
                    foreach (var wnt in WearNTear.GetAllInstances())
                    {
                        // Distance is measured from the piece's transform, not from its renderers.
                        if (wnt == null || (wnt.transform.position - origin).sqrMagnitude > range * range)
                            continue;

                        // Reads the stored flag; HaveRoof itself is not called here, so RoofEvent
                        // only fires on calls made elsewhere.
                        bool roof = s_haveRoof(wnt);
                        foreach (var r in RenderersOf(wnt))
                        {
                            if (r == null)
                                continue;
                            // Branch order sets precedence: the owner flag with a Vedr/Piece
                            // material first, then overhead drying for unroofed pieces, then
                            // roofed pieces, else open.
                            if (VedrIndoorWet && OnVedrPiece(r))
                            {
                                // Precedence: Vedr owns the indoor-wet look.
                                // A renderer held dry is released to the global this tick.
                                if (s_dried.Remove(r))
                                    Write(r, wet);
                                s_liveVedr++;
                            }
                            else if (!roof && Overhead(r.bounds.min))
                            {
                                Write(r, 0f);
                                s_dried.Add(r);
                                s_liveDry++;
                                s_overheadDried++;
                            }
                            else if (roof)
                            {
                                Write(r, 0f);
                                s_dried.Add(r);
                                s_liveDry++;
                            }
                            else
                            {
                                // Open renderers still held dry get the global value back, but
                                // they stay in s_dried until FollowGlobal or Prune removes them.
                                s_liveOpen++;
                                if (s_dried.Contains(r))
                                    Write(r, wet);
                            }
                        }
                    }

                    if (Time.time >= s_nextLog)
                    {
                        s_nextLog = Time.time + 10f;
                        EasyBakeLog.Debug($"[EBM] wet override: {s_liveDry} live renderer(s) dry under roof, {s_liveOpen} wet in the open, {s_liveVedr} left to Vedr (within {LiveRange:0} m); "
                            + $"baked: {s_bakedDry} instance(s) dry under roof, {s_bakedOpen} open (last re-split); property _Wet (global {wet:0.00}); roof flag events {s_roofEvents}; roof undersides dried {s_overheadDried} (player {(Inside ? "inside" : "outside")})");
                    }
                }
            
                /// <summary>
                /// Caches each piece's renderers, inactive children included. Past 20000 pieces the
                /// cache is cleared whole, including the entry just added, which is rebuilt on its
                /// next lookup.
                /// </summary>
                private static Renderer[] RenderersOf(WearNTear wnt)
                {
                    if (s_renderers.TryGetValue(wnt, out var r) && r != null)
                        return r;
                    r = wnt.GetComponentsInChildren<Renderer>(true);
                    s_renderers[wnt] = r;
                    if (s_renderers.Count > 20000)
                        s_renderers.Clear();
                    return r;
                }
            
                /// <summary>
                /// Reads the renderer's current block into the shared s_block so other properties
                /// already in it survive. Writes only when _Wet is missing or differs, which saves
                /// a SetPropertyBlock call.
                /// </summary>
                private static void Write(Renderer r, float wet)
                {
                    // Skip the write when the renderer's block already holds this value.
                    r.GetPropertyBlock(s_block);
                    if (s_block.HasFloat(WetId) && Mathf.Approximately(s_block.GetFloat(WetId), wet))
                        return;
                    s_block.SetFloat(WetId, wet);
                    r.SetPropertyBlock(s_block);
                }

                // Rain over: castle renderers return to tracking the global (0 in fine weather,
                // so the baked castle dries at once).
                private static void FollowGlobal(bool announce)
                {
                    float wet = Shader.GetGlobalFloat(WetId);
                    // Copies live renderers out first, so the set can be rebuilt after writing.
                    // Held renderers stay held, so later follows keep tracking the global.
                    s_scratch.Clear();
                    foreach (var r in s_dried)
                        if (r != null)
                            s_scratch.Add(r);
                    foreach (var r in s_scratch)
                        Write(r, wet);

                    // Drop destroyed renderers from the held set.
                    if (s_dried.Count != s_scratch.Count)
                    {
                        s_dried.Clear();
                        foreach (var r in s_scratch)
                            s_dried.Add(r);
                    }
                    if (announce)
                        EasyBakeLog.Debug($"[EBM] wet override: rain over, {s_scratch.Count} renderer(s) follow the global _Wet again");
                }
            
                // Notes every change of a piece's roof flag, so the next Tick walks again.
                [HarmonyPatch]
                internal static class RoofEvent
                {
                    /// <summary>
                    /// Postfix on WearNTear.HaveRoof that receives the result and Harmony's
                    /// injected m_haveRoof field value. When they differ it sets s_roofChanged, so
                    /// the next event-driven Tick walks.
                    /// </summary>
                    [HarmonyPatch(typeof(WearNTear), "HaveRoof")]
                    [HarmonyPostfix]
                    private static void Postfix(bool __result, bool ___m_haveRoof)
                    {
                        // Flag-and-continue only.
                        if (__result != ___m_haveRoof)
                        {
                            s_roofChanged = true;
                            s_roofEvents++;
                        }
                    }
                }
            }

            // Performance profile. One mode switch: Default keeps every setting
            // as configured; LowEnd halves the budgets and scales the far tier and the
            // light/SFX LOD distances by 0.75. A named mode, not magic numbers: a
            // change here is one place.
            internal static class PerformanceProfile
            {
                /// <summary>
                /// Set only by Load; Budget and Distance derive from it.
                /// </summary>
                internal static bool LowEnd { get; private set; }

                // budgets: 0.5 LowEnd.
                internal static float Budget => LowEnd ? 0.5f : 1f;

                // far tier and castle light/SFX LOD distances.
                internal static float Distance => LowEnd ? 0.75f : 1f;

                /// <summary>
                /// Case-insensitive match on "LowEnd", so "lowend" also selects it; any other
                /// value, null included, selects Default, where both factors are 1.
                /// </summary>
                internal static void Load(string value)
                {
                    LowEnd = string.Equals(value, "LowEnd", StringComparison.OrdinalIgnoreCase);
                    EasyBakeLog.Debug(LowEnd
                        ? "[EBM] performance profile executing: LowEnd (per-frame budgets x0.5, create budget x0.5, far tier + light/SFX LOD distances x0.75)"
                        : "[EBM] performance profile executing: Default (configured budgets as they are)");
                }
            }
