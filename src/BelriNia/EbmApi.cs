using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia
{
  /// <summary>
  /// The Easy Bake's public surface for other BepInEx plugins: registration hooks, events and status queries,
  /// all in plain types so a caller needs no compile-time reference beyond this class. While EBM is inert every
  /// call is a no-op and every query answers with its neutral value.
  /// </summary>
  public static class EbmApi
  {
    /// <summary>
    /// Checked by most members: while set, calls return without acting, and queries answer false,
    /// 0, -1 or empty. Members that never read it keep answering from live state.
    /// </summary>
    internal static bool Inert;
    /// <summary>Interface version; bumped for every change to a shared contract.</summary>
    public const int ApiVersion = 1;
    /// <summary>
    /// Each feature contract has its own version constant, so one contract can be bumped without
    /// touching ApiVersion or the others.
    /// </summary>
    public const int PieceSnowShapeVersion = 1;
    public const int PieceCapApiVersion = 1;
    public const int FarPieceSnowShapeVersion = 1;
    public const int FarTerrainSeasonVersion = 1;
    public const int FarOwnerApiVersion = 1;
    public const int FarBakeSourceApiVersion = 1;
    public const int FarForestApiVersion = 1;

    /// <summary>True while EBM's piece shader is what actually applies - not merely "enabled".</summary>
    public static bool PieceShaderActive { get; private set; }

    /// <summary>Raised when <see cref="PieceShaderActive"/> changes.</summary>
    public static event System.Action PieceShaderActiveChanged;

    // stream-mode listener trouble is reported once, not per zone
    private static bool s_streamWarned;

    /// <summary>Raised on the main thread when a zone's stand-ins start appearing (stream mode). Handler
    /// exceptions are contained and reported once.</summary>
    public static event System.Action<Vector2s> ZoneFilling;
    /// <summary>Raised on the main thread the frame a stream-mode zone settles. Same contract as
    /// <see cref="ZoneFilling"/>.</summary>
    public static event System.Action<Vector2s> ZoneSettled;

    /// <summary>
    /// ZoneFilling and ZoneSettled share one warn-once flag. After any handler of either event
    /// throws, later throws from both go unreported.
    /// </summary>
    internal static void RaiseZoneFilling(Vector2s z) { RaiseZone(ZoneFilling, z, "ZoneFilling"); }
    internal static void RaiseZoneSettled(Vector2s z) { RaiseZone(ZoneSettled, z, "ZoneSettled"); }

    /// <summary>
    /// Handlers are called one by one from the invocation list, so a throwing handler does not stop
    /// the rest from hearing about the zone.
    /// </summary>
    private static void RaiseZone(System.Action<Vector2s> ev, Vector2s z, string name)
    {
      if (ev == null) return;
      foreach (System.Delegate d in ev.GetInvocationList())
        try { ((System.Action<Vector2s>)d)(z); }
        catch (Exception e)
        {
          // Past the first report, failures are skipped silently, but the loop still goes on to
          // the next handler.
          if (s_streamWarned) continue;
          s_streamWarned = true;
          EasyBakeLog.Warn("[Stream] a " + name + " handler (" +
            d.Method.DeclaringType?.FullName + "." + d.Method.Name + ") threw (said once): " + e.Message);
        }
    }

    /// <summary>True when EBM currently draws the given vanilla shader.</summary>
    public static bool HandlesShader(string vanillaShaderName)
      => !Inert && !string.IsNullOrEmpty(vanillaShaderName) && (HandledMask() & MaskOf(vanillaShaderName)) != 0;

    /// <summary>True while the stream pacer is active.</summary>
    public static bool StreamingSignalActive => EasyBake.StreamPacer.Active;

    /// <summary>Registers a distant prefab for GPU instances up to the given distance.</summary>
    public static bool RegisterDistantPrefab(string prefabName, float maxDistanceMeters)
      => !Inert && EasyBake.EbmDistantPrefabs.Register(prefabName, maxDistanceMeters);

    /// <summary>Removes one direct prefab registration by exact name.</summary>
    public static bool UnregisterDistantPrefab(string prefabName) => !Inert && EasyBake.EbmDistantPrefabs.Unregister(prefabName);

    /// <summary>Applies the current distant prefab registrations again.</summary>
    public static void RefreshDistantPrefabs() { if (!Inert) EasyBake.EbmDistantPrefabs.Refresh(); }

    /// <summary>Current number of distant prefab registrations.</summary>
    public static int DistantPrefabCount => Inert ? 0 : EasyBake.EbmDistantPrefabs.Count;

    /// <summary>True once the stream pacer is ready; always false on a dedicated server.</summary>
    public static bool StreamPacerReady
      => EasyBake.StreamPacer.Ready && (ZNet.instance == null || !ZNet.instance.IsServer() || !ZNet.instance.IsDedicated());

    /// <summary>True while GPU-drawn fires are active.</summary>
    public static bool GpuFiresActive => EasyBake.GpuFires.ActiveNow;

    /// <summary>True while the light flicker LOD is enabled and its patch has run.</summary>
    public static bool LightFlickerLodActive
      => BelriNiaPlugin.LightFlickerLodEnabled != null && BelriNiaPlugin.LightFlickerLodEnabled.Value &&
         Patches.LightFlicker_CustomUpdate_Patch.Ran;

    /// <summary>Raised on the main thread after a zone's GPU instances have been filled in. Listener exceptions
    /// are logged.</summary>
    public static event System.Action<Vector2i, ZDOID[]> ZoneBaked;

    /// <summary>Raised on the main thread when a built zone is torn down.</summary>
    public static event System.Action<Vector2i> ZoneUnloaded;

    /// <summary>This build accepts per-piece snow values.</summary>
    public static bool AcceptsSnowValues => true;

    /// <summary>Stores snow cover and wet scale for a piece.</summary>
    public static void SetPieceSnow(ZDOID id, float snowCover, float wetScale)
    { if (!Inert) EasyBake.EbmSnowStore.SetPiece(id, snowCover, wetScale); }

    /// <summary>Like <see cref="SetPieceSnow"/>, returning whether the value was accepted.</summary>
    public static bool TrySetPieceSnow(ZDOID id, float snowCover, float wetScale)
      => !Inert && EasyBake.EbmSnowStore.SetPiece(id, snowCover, wetScale);
    /// <summary>Stores a per-piece snow shape code.</summary>
    public static void SetPieceSnowShape(ZDOID id, float encoded)
    { if (!Inert) EasyBake.EbmSnowStore.SetShape(id, encoded); }

    /// <summary>Registers the source of snow shape values at a world point.</summary>
    public static void RegisterPieceSnowShapeSource(System.Func<Vector3, float> shapeAt)
    { if (!Inert) EasyBake.EbmSnowStore.RegisterShapeSource(shapeAt); }

    /// <summary>This build accepts piece caps.</summary>
    public static bool AcceptsPieceCaps => true;

    /// <summary>Sets a piece's cap snow level with edge and neighbour windows. Returns false while inert or when
    /// the value is not accepted.</summary>
    public static bool SetCapSnow(ZDOID id, float level, Vector4 edges, Vector4 neighbours)
    {
      if (Inert) return false;
      // The timestamp is taken before the call so NoteApi can measure it. Each cap entry point
      // passes its own fixed code (0 to 4).
      long t0 = Stopwatch.GetTimestamp();
      bool r = EasyBake.EbmSnowStore.SetCap(id, level, edges, neighbours);
      // NoteApi runs whether or not the value was accepted. It never runs while inert, because the
      // method returned earlier.
      EasyBake.PieceCaps.NoteApi(2, t0);
      return r;
    }

    /// <summary>Registers an owner's cap mesh for a prefab.</summary>
    public static bool SetPieceCapMesh(string owner, string prefab, Mesh mesh, Matrix4x4 capToRoot, Material material, bool castShadows)
    {
      return !Inert && EasyBake.PieceCaps.Set(owner, prefab, mesh, capToRoot, material, castShadows);
    }

    /// <summary>Removes all caps registered by that owner.</summary>
    public static void ClearPieceCaps(string owner)
    { if (!Inert) EasyBake.PieceCaps.Clear(owner); }

    /// <summary>
    /// False while inert, whatever PieceCaps reports.
    /// </summary>
    public static bool PieceCapsActive => !Inert && EasyBake.PieceCaps.PieceCapsActive;
    /// <summary>Number of caps drawn.</summary>
    public static int PieceCapsDrawn => Inert ? 0 : EasyBake.PieceCaps.PieceCapsDrawn;

    /// <summary>True when EBM draws a cap for this piece.</summary>
    public static bool DrawsPieceCap(GameObject piece)
    {
      if (Inert) return false;
      long t0 = Stopwatch.GetTimestamp();
      bool r = EasyBake.PieceCaps.DrawsCap(piece);
      EasyBake.PieceCaps.NoteApi(3, t0);
      return r;
    }

    /// <summary>Stores or replaces one cap variant's mesh for an owner's prefab.</summary>
    public static bool SetPieceCapVariant(string owner, string prefab, int variant, Mesh mesh, Matrix4x4 capToRoot)
    {
      if (Inert) return false;
      long t0 = Stopwatch.GetTimestamp();
      bool r = EasyBake.PieceCaps.SetVariant(owner, prefab, variant, mesh, capToRoot);
      EasyBake.PieceCaps.NoteApi(0, t0);
      return r;
    }

    /// <summary>Sets a piece's cap level; NaN or a negative value clears it.</summary>
    public static bool SetPieceCapLevel(ZDOID id, float encoded)
    {
      // a clear is passed on even when no caps are active; any other value is dropped then
      bool clear = float.IsNaN(encoded) || encoded < 0f;
      // A clear (NaN or negative) still reaches the store when caps are inactive, so stale levels
      // can be removed. Values of 0 or more are rejected then.
      if (Inert || (!EasyBake.PieceCaps.Active && !clear)) return false;
      long t0 = Stopwatch.GetTimestamp();
      bool r = EasyBake.EbmSnowStore.SetCapLevel(id, encoded);
      EasyBake.PieceCaps.NoteApi(4, t0);
      return r;
    }

    /// <summary>True when cap values are kept across variant swaps.</summary>
    public static bool PieceCapValuesKeptAcrossSwaps => !Inert;

    /// <summary>Sets whether an owner's cap for a prefab is kept under the snow layer.</summary>
    public static void SetPieceCapUnderSnowLayer(string owner, string prefab, bool keep)
    { if (!Inert) EasyBake.PieceCaps.SetKeepUnderLayer(owner, prefab, keep); }

    /// <summary>Angle in degrees used for upright cap surfaces.</summary>
    public static float PieceCapUprightDegrees => 25f;

    /// <summary>Stores a per-piece cap variant override.</summary>
    public static bool SetPieceCapOverride(ZDOID id, int variant)
    {
      if (Inert) return false;
      long t0 = Stopwatch.GetTimestamp();
      bool r = EasyBake.EbmSnowStore.SetCapVariant(id, variant);
      EasyBake.PieceCaps.NoteApi(1, t0);
      return r;
    }

    internal static void RaiseZoneBaked(Vector2s zone, ZDOID[] ids)
    {
      // The delegate is copied to a local so the null check and the call see the same list even if
      // someone unsubscribes in between.
      System.Action<Vector2i, ZDOID[]> ev = ZoneBaked;
      if (ev == null) return;
      // A single multicast call: if one listener throws, the listeners after it are not called for
      // this zone. The zone is widened from Vector2s to Vector2i for callers.
      try { ev(new Vector2i(zone.x, zone.y), ids); }
      catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a ZoneBaked listener threw: " + e.Message); }
    }

    internal static void RaiseZoneUnloaded(Vector2s zone)
    {
      System.Action<Vector2i> ev = ZoneUnloaded;
      if (ev == null) return;
      // Same single-call contract as ZoneBaked: a throwing listener ends delivery for the rest.
      try { ev(new Vector2i(zone.x, zone.y)); }
      catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a ZoneUnloaded listener threw: " + e.Message); }
    }

    /// <summary>Whether EBM's far ground tiles are up.</summary>
    public static bool FarGroundOwned => !Inert && BelriNia.EasyBake.Far.FarTerrainTiles.GroundOwned;

    /// <summary>Raised when <see cref="FarGroundOwned"/> changes.</summary>
    public static event System.Action FarGroundOwnedChanged;
    internal static void RaiseFarGroundOwnedChanged()
    { try { FarGroundOwnedChanged?.Invoke(); } catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a FarGroundOwnedChanged listener threw: " + e.Message); } }

    /// <summary>Registers the line-fitting helpers EBM's config window uses to wrap lines.</summary>
    public static void RegisterLineFit(Func<string, int, string> fit, Func<int> consoleColumns,
      Func<string, int> prefixColumnsFor)
    { CoreLink.LineFit = fit; CoreLink.ConsoleColumnsSource = consoleColumns; CoreLink.PrefixColumnsSource = prefixColumnsFor; }

    /// <summary>Registers a predicate that keeps matching objects out of EBM's baked meshes.</summary>
    public static void RegisterBakeExclusion(Func<GameObject, bool> isExcluded)
    { CoreLink.BakeExclusion = isExcluded; }

    /// <summary>Tells EBM the result of <see cref="RegisterBakeExclusion"/> has changed.</summary>
    public static void RaiseBakeExclusionsChanged()
    { CoreLink.RaiseExclusionsChanged(); }

    /// <summary>Adds a veto that keeps a water body visible when it returns true for the body's bounds.</summary>
    public static void RegisterWaterHideVeto(Func<Bounds, bool> keepVisible)
    { BelriNia.EasyBake.WaterHideBuried.AddVeto(keepVisible); }

    /// <summary>Registers the local up direction at a world point.</summary>
    public static void RegisterGravityUp(Func<Vector3, Vector3> up)
    { CoreLink.GravityUp = up; }

    /// <summary>Registers a frame-time recorder and the switch that enables it.</summary>
    public static void RegisterFrameTimer(Action<string, long> record, Func<bool> enabled)
    { CoreLink.FrameTimer = record; CoreLink.FrameTimerOn = enabled; }

    /// <summary>Raised on the main thread when a loaded zone's stand-in count changes. Listener exceptions are
    /// logged.</summary>
    public static event System.Action<Vector2i, int> StandInsChanged;

    internal static void RaiseStandInsChanged(Vector2i zone, int built)
    {
      try { StandInsChanged?.Invoke(zone, built); }
      catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a StandInsChanged listener threw: " + e.Message); }
    }

    /// <summary>The prefab hash behind an EBM stand-in collider, 0 when the collider is not one of EBM's. The
    /// parents are searched too, so child colliders answer as well.</summary>
    public static int StandInPrefab(Collider c)
    {
      // A null collider answers 0 instead of throwing.
      if (c == null) return 0;
      EbmStandIn si = c.GetComponentInParent<EbmStandIn>();
      return si != null ? si.PrefabHash : 0;
    }

    /// <summary>Whether EBM skips this instance.</summary>
    public static bool IsSkipped(ZDOID id)
    {
      if (Inert) return false;
      // Before ZDOMan exists, or when the id has no ZDO, the instance counts as not skipped.
      ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
      return z != null && EasyBake.ZoneTracker.IsSkipped(z);
    }

    /// <summary>Registers an additional debug switch for EBM's logging.</summary>
    public static void RegisterDebugSwitch(Func<bool> debugOn) => EasyBakeLog.SetDebugSwitch(debugOn);

    /// <summary>Registers a trace callback; release with null.</summary>
    public static void RegisterTrace(Action<string, int, string> step)
      => EasyBake.EbmTrace.Registered = step;

    /// <summary>Registers the snow base height at a world point.</summary>
    public static void RegisterSnowBase(Func<Vector3, float> baseAt) { CoreLink.SnowBase = baseAt; }

    /// <summary>The current status line, or an empty string when there is none or it fails.</summary>
    public static string StatusLine()
    {
      // Both a missing provider and one that throws give an empty string, so callers never have to
      // handle an exception here.
      try { return CoreLink.StatusLine?.Invoke() ?? ""; } catch { return ""; }
    }

    /// <summary>EBM's BepInEx config file.</summary>
    public static ConfigFile Config => CoreLink.Config;

    /// <summary>True when the given definition's key is marked advanced; false when unknown or on error.</summary>
    public static bool IsAdvancedKey(ConfigDefinition def)
    { try { return CoreLink.AdvancedKey != null && CoreLink.AdvancedKey(def); } catch { return false; } }

    /// <summary>The registered help sections, in registration order, each rendered to text.</summary>
    public static System.Collections.Generic.List<(string owner, string headline, int rows, bool shown, string body)> HelpSections()
    {
      // Sections are read in CoreLink's order, and each gets its own builder.
      var o = new System.Collections.Generic.List<(string, string, int, bool, string)>();
      foreach (var s in CoreLink.HelpSections)
      {
        var sb = new System.Text.StringBuilder();
        // A section that throws keeps whatever it wrote before the throw, followed by a one-line
        // note naming the exception type.
        try { s.render(new CoreLink.HelpWriter(sb)); }
        catch (Exception e) { sb.AppendLine("(help section threw " + e.GetType().Name + ")"); }
        o.Add((s.owner, s.headline, s.rows, s.shown, sb.ToString()));
      }
      return o;
    }

    /// <summary>Registers the far snow sources: an activity predicate, cover and exposure at a world point, a
    /// revision counter and the world snow amount.</summary>
    public static void RegisterFarSnow(Func<bool> active, Func<Vector3, float> coverAt, Func<Vector3, float> exposureAt, Func<int> revision, Func<float> worldSnow01)
    {
      if (Inert) return;
      BelriNia.EasyBake.Far.FarSnow.Register(active, coverAt, exposureAt, revision, worldSnow01);
    }

    /// <summary>Registers the far snow shape source.</summary>
    public static void RegisterFarPieceSnowShapeSource(Func<Vector3, float> classAt)
    { if (!Inert) BelriNia.EasyBake.Far.FarSnow.RegisterFarShape(classAt); }

    /// <summary>Registers the far terrain snow source.</summary>
    public static void RegisterFarTerrainSnowSource(Func<float,float,Heightmap.Biome,float,float,float> finalG)
    { if (!Inert) BelriNia.EasyBake.Far.FarTerrainTiles.VedrFar.RegisterSnow(finalG); }

    /// <summary>Reuploads the far terrain snow.</summary>
    public static void RaiseFarTerrainSnowChanged() { if (!Inert) BelriNia.EasyBake.Far.FarTerrainTiles.VedrFar.Reupload("snow owner changed"); }

    /// <summary>Registers the biome colour used for far terrain.</summary>
    public static void RegisterFarTrueBiomeColour(System.Func<Heightmap.Biome, UnityEngine.Color32> trueColour)
    { if (!Inert) BelriNia.EasyBake.Far.FarTerrainTiles.VedrFar.RegisterTrueColour(trueColour); }

    /// <summary>Sets the biome mask treated as winter snow for far terrain.</summary>
    public static void SetFarWinterSnowClass(int biomeMask)
    { if (!Inert) BelriNia.EasyBake.Far.FarTerrainTiles.VedrFar.SetClassMask(biomeMask); }

    public static bool SetFarTerrainTexture(string property, Texture tex)
    {
      return !Inert && BelriNia.EasyBake.Far.FarTerrainTiles.VedrFar.SetTexture(property, tex);
    }

    /// <summary>Names the mod that owns the drawn snow layer.</summary>
    public static void SetPieceSnowLayerOwner(string owner, bool drawsTops)
    { if (!Inert) VedrLink.SetSnowLayerOwner(owner, drawsTops); }

    /// <summary>Same as <see cref="RegisterFarSkip"/>.</summary>
    public static void SetDistantDrawn(string prefab, float distance)
      => RegisterFarSkip(prefab, distance);

    /// <summary>Clears the far-skip list.</summary>
    public static void ClearDistantDrawn()
    { if (!Inert) BelriNia.EasyBake.Far.FarBuildingDraw.VaDistantReach.Clear(); }

    /// <summary>Skips one prefab from the far pass up to maxDistance. maxDistance &lt;= 0 removes the request.</summary>
    public static void RegisterFarSkip(string prefabName, float maxDistance)
    {
      // Empty names are ignored, and maxDistance <= 0 removes the entry. The indexer set replaces
      // the distance of an existing entry.
      if (Inert || string.IsNullOrEmpty(prefabName)) return;
      if (maxDistance <= 0f) BelriNia.EasyBake.Far.FarBuildingDraw.VaDistantReach.Remove(prefabName);
      else BelriNia.EasyBake.Far.FarBuildingDraw.VaDistantReach[prefabName] = maxDistance;
      // The reset runs on every accepted call, including removing a name that was not listed.
      BelriNia.EasyBake.NoLodCull.Reset("far-skip list changed ('" + prefabName + "')");
    }

    /// <summary>Whether EBM's far pass is currently active.</summary>
    public static bool FarOwner => !Inert && BelriNia.EasyBake.NoLodCull.Active;

    /// <summary>Whether EBM handles <paramref name="prefab"/>'s far drawing.</summary>
    public static bool HandlesFar(GameObject prefab)
      => !Inert && prefab != null && BelriNia.EasyBake.NoLodCull.Handles(prefab);

    /// <summary><see cref="HandlesFar(GameObject)"/> by prefab name.</summary>
    public static bool HandlesFar(string prefabName)
    {
      // ZNetScene must exist for the prefab lookup, so before the scene is up this answers false.
      if (Inert || string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null) return false;
      return BelriNia.EasyBake.NoLodCull.Handles(
        BelriNia.EasyBake.SafePrefab.Get(prefabName.GetStableHashCode()));
    }

    /// <summary>Registers the meshes and materials a far bake takes for a cache name.</summary>
    public static void RegisterFarBakeSource(Func<string, Mesh[]> meshesByCacheName, Func<string, Material[][]> materialsByCacheName)
    { if (!Inert) BelriNia.EasyBake.Far.FarBakeSources.Register(meshesByCacheName, materialsByCacheName); }

    /// <summary>Tells EBM that the bake source for a cache name is ready.</summary>
    public static void RaiseFarBakeReady(string cacheName)
    { if (!Inert) BelriNia.EasyBake.Far.FarBakeSources.Ready(cacheName); }

    /// <summary>True on a client while the impostor engine is enabled.</summary>
    public static bool FarForestLive
      => BelriNia.EasyBake.Far.FarRunner.Client && BelriNia.EasyBake.Far.ImpostorEngine.Enabled;

    /// <summary>Asks EBM's far buildings to stand down.</summary>
    public static void RequestFarBuildingsStandDown(string owner, string why)
    {
      if (!Inert) BelriNia.EasyBake.Far.FarBuildings.RequestStandDown(owner, why);
    }

    /// <summary>Registers a prefab as an impostor kind for an owner; returns the kind, or -1 while inert.</summary>
    public static int FarForestRegisterKind(string owner, UnityEngine.GameObject prefab, bool distant)
    {
      if (Inert) return -1;
      // Starts from the default options, then forces the authored far LOD as the mid-LOD source
      // and a reach scale of 1, so callers control only Distant.
      BelriNia.EasyBake.Far.KindOptions opt = BelriNia.EasyBake.Far.KindOptions.Default;
      opt.MidLodSource = BelriNia.EasyBake.Far.MidLodSource.AuthoredFarLod;
      opt.Distant = distant; opt.ReachScale = 1f;
      return BelriNia.EasyBake.Far.ImpostorEngine.RegisterKind(owner, prefab, opt);
    }

    /// <summary>Submits one instance cell. Packed layout is (position.xyz, yaw radians, scale, kind) per
    /// item. Null/empty clears.</summary>
    public static void FarForestSetCell(string owner, long cellKey, UnityEngine.Bounds bounds, float[] packed, int count)
    {
      if (Inert) return;
      // A null array or a count of 0 or less clears the owner's cell instead of setting an empty
      // one.
      if (packed == null || count <= 0) { BelriNia.EasyBake.Far.ImpostorEngine.ClearCell(owner, cellKey); return; }
      // count is clamped to the number of whole 6-float records. Example: packed.Length 20 with
      // count 5 gives min(5, 3) = 3 instances, and the trailing 2 floats are ignored.
      count = System.Math.Min(count, packed.Length / 6);
      BelriNia.EasyBake.Far.ImpostorInstance[] xs = new BelriNia.EasyBake.Far.ImpostorInstance[count];
      for (int i = 0, o = 0; i < count; i++, o += 6)
        xs[i] = new BelriNia.EasyBake.Far.ImpostorInstance(new UnityEngine.Vector3(packed[o], packed[o + 1], packed[o + 2]), packed[o + 3], packed[o + 4], (int)packed[o + 5], 0f, 0f);
      BelriNia.EasyBake.Far.ImpostorEngine.SetCell(owner, cellKey, bounds, xs);
    }

    public static void FarForestClearCell(string owner, long cellKey)
    { if (!Inert) BelriNia.EasyBake.Far.ImpostorEngine.ClearCell(owner, cellKey); }

    /// <summary>
    /// Always marks the zone as standing. This entry point never unmarks it.
    /// </summary>
    public static void FarForestMarkZoneStanding(Vector2s zone)
    { if (!Inert) BelriNia.EasyBake.Far.ImpostorEngine.MarkZoneStanding(zone, true); }

    /// <summary>
    /// These four pass straight through and do nothing while inert.
    /// </summary>
    public static void SetSnowBuildingBiomeMask(int mask) { if (!Inert) VedrLink.PushBiomeMask(mask); }
    public static void SetPieceSnowCap(string prefab, int capFor) { if (!Inert) VedrLink.PushCap(prefab, capFor); }
    public static void RaiseVisualsChanged(int season, int stage) { if (!Inert) VedrLink.RaiseVisualsChanged(season, stage); }
    public static void SetIndoorWetOwner(bool seasonModOwnsIndoorWet) { if (!Inert) BelriNia.EasyBake.WetOverride.PushIndoorWetOwner(seasonModOwnsIndoorWet); }

    /// <summary>
    /// Raised with (clone, source) when EBM creates a vegetation material clone. A new subscriber is told about
    /// every clone already alive at once.
    /// </summary>
    public static event System.Action<UnityEngine.Material, UnityEngine.Material> VegetationCloneCreated
    {
      // A new subscriber is first added, then replayed every clone still alive. A throw during the
      // replay is logged per clone and the replay continues.
      add { s_vegCreated += value; foreach (var p in s_vegClones) try { value(p.Key, p.Value); } catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a VegetationCloneCreated listener threw: " + e.Message); } }
      remove { s_vegCreated -= value; }
    }
    public static event System.Action<UnityEngine.Material> VegetationCloneReleased;
    private static System.Action<UnityEngine.Material, UnityEngine.Material> s_vegCreated;
    private static readonly System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material> s_vegClones
      = new System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material>();

    // Stores the pair, then announces it to every listener; a listener that throws is logged and skipped.
    internal static bool AnnounceVegetationClone(UnityEngine.Material clone, UnityEngine.Material source)
    {
      if (clone == null || source == null) return false;
      // The indexer overwrites, so announcing an already-stored clone replaces its source, and
      // listeners hear about it again.
      s_vegClones[clone] = source;
      var ev = s_vegCreated;
      // Listeners are called one by one, so one that throws does not keep the pair from the
      // others.
      if (ev != null) foreach (System.Action<UnityEngine.Material, UnityEngine.Material> d in ev.GetInvocationList())
        try { d(clone, source); } catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a VegetationCloneCreated listener threw: " + e.Message); }
      return true;
    }

    internal static void AnnounceVegetationCloneReleased(UnityEngine.Material clone)
    {
      // Only clones that were stored are announced as released. Unknown or repeated releases pass
      // silently.
      if (clone == null || !s_vegClones.Remove(clone)) return;
      try { VegetationCloneReleased?.Invoke(clone); }
      catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a VegetationCloneReleased listener threw: " + e.Message); }
    }

    /// <summary>
    /// Registers one owner's piece snow source at a priority.
    /// </summary>
    public static void RegisterPieceSnowSource(string owner, int priority,
      Func<bool> active, Func<Vector3, float> coverAt, Func<Vector3, float> exposureAt,
      Func<bool> fieldActive, Func<GameObject, string, int> applyPieceShader)
    { if (!Inert) BelriNia.EasyBake.SnowFeed.Register(owner, priority, active, coverAt, exposureAt, fieldActive, applyPieceShader); }

    /// <summary>Tells EBM a piece snow source's values changed.</summary>
    public static void RaisePieceSnowChanged()
    {
      if (!Inert)
      {
        // The amount push is noted before listeners are told, so they see it already counted.
        BelriNia.EasyBake.EbmSnowStore.NoteAmountPush();
        BelriNia.EasyBake.SnowFeed.RaiseChanged();
      }
    }

    /// <summary>
    /// Drops every stored snow value, announces that they are gone and refreshes the snow feed.
    /// </summary>
    public static void InvalidateSnow(string reason)
    {
      if (Inert) return;
      // Order matters: the push is noted, all stored values are dropped and re-announced, and only
      // then is the feed refreshed with the forcing flag set.
      BelriNia.EasyBake.EbmSnowStore.NoteAmountPush();
      BelriNia.EasyBake.EbmSnowStore.DropAllAndReannounce();
      // An empty or null reason is replaced so the refresh always carries a readable cause.
      BelriNia.EasyBake.SnowFeed.Refresh("InvalidateSnow: " + (string.IsNullOrEmpty(reason) ? "no reason given" : reason), true);
    }

    /// <summary>
    /// Registers the owner's piece snow revision counter.
    /// </summary>
    public static void RegisterPieceSnowRevision(Func<int> revision)
    { if (!Inert) BelriNia.EasyBake.SnowFeed.RegisterPieceRevision(revision); }

    /// <summary>
    /// Tells EBM a piece snow source's values changed inside one area of a zone.
    /// </summary>
    public static void RaisePieceSnowAreaChanged(Vector2s zone, Rect area, bool wholeZone)
    { if (!Inert) { BelriNia.EasyBake.EbmSnowStore.NoteAmountPush(); BelriNia.EasyBake.SnowFeed.RaiseAreaChanged(zone, area, wholeZone); } }

    /// <summary>
    /// Registers an owner's piece shader swap.
    /// </summary>
    public static void RegisterPieceShaderSwap(string owner, string swapShaderName,
      Func<bool> active, Func<Shader> ensureLoaded)
    { if (!Inert) BelriNia.EasyBake.ModdedPrefabGate.RegisterSwap(owner, swapShaderName, active, ensureLoaded); }

    /// <summary>
    /// Registers a lookup from prefab name to the bundle that authors it.
    /// </summary>
    public static void RegisterPrefabSourceLookup(Func<string, string> sourceBundleOf)
    { if (!Inert) BelriNia.EasyBake.ModdedPrefabGate.RegisterSourceLookup(sourceBundleOf); }

    /// <summary>
    /// Registers the zone geometry: an activity switch, zone of a point, position of a zone and zone delta.
    /// </summary>
    public static void RegisterHaloZones(Func<bool> on, Func<Vector3, Vector2s> zoneOf,
      Func<Vector2s, Vector3> zonePos, Func<Vector2s, Vector2s, Vector2s> delta)
    { if (!Inert) BelriNia.EasyBake.EbmZones.Register(on, zoneOf, zonePos, delta); }

    internal static void SetPieceShaderActive(bool on)
    {
      // Only real changes go on, so setting the same value twice raises nothing and logs nothing.
      if (PieceShaderActive == on) return;
      PieceShaderActive = on;
      EasyBakeLog.Info(string.Format("[EbmApi] PieceShaderActive = {0}", on));
      try { PieceShaderActiveChanged?.Invoke(); }
      catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a PieceShaderActiveChanged listener threw: " + e.Message); }
      // The forced recheck skips the one-second throttle, so ShaderOwnershipChanged can follow
      // this change at once.
      RecheckShaderOwnership("PieceShaderActive changed", true);
    }

    /// <summary>Samples the shore wave at a world point.</summary>
    public static bool TrySampleShoreWave(float x, float z, out float wave)
      => BelriNia.EasyBake.EbmFtsGlobals.Shore.TrySampleWave(x, z, out wave);

    /// <summary>Always false in this build.</summary>
    public static bool IsStandingDown(string vanillaShaderName) => false;

    /// <summary>True unless EBM is inert.</summary>
    public static bool MistTunerOwned => !Inert;

    /// <summary>The vanilla shader names EBM can draw.</summary>
    public static string[] HandledShaders() => (string[]) s_handled.Clone();
    /// <summary>
    /// Keep this list in line with MaskOf and the M_ bits. HandledShaders hands out a copy so
    /// callers cannot alter it.
    /// </summary>
    private static readonly string[] s_handled =
      { "Custom/Heightmap", "Custom/Water", "Custom/FlowOpaque", "Custom/Piece", "Lux Lit Particles/ Tess Bumped" };

    /// <summary>Raised when the set of shaders EBM draws changes.</summary>
    public static event System.Action ShaderOwnershipChanged;

    /// <summary>Incremented on each change of the set of shaders EBM draws.</summary>
    public static int ShaderOwnershipRevision { get; private set; }

    /// <summary>
    /// -1 means not yet assessed. Real masks lie in 0..31, so the first check always counts as a
    /// change.
    /// </summary>
    private static int s_lastMask = -1;

    // a caller names the vanilla shaders; they are translated to EBM's masks here
    private static int MaskOf(string n)
    {
      // Names must match exactly, case included. Anything else maps to 0.
      switch (n)
      {
        case "Custom/Heightmap": return M_Terrain;
        case "Custom/Water": return M_Water;
        case "Custom/FlowOpaque": return M_Lava;
        case "Custom/Piece": return M_Piece;
        case "Lux Lit Particles/ Tess Bumped": return M_Mist;
        default: return 0;
      }
    }

    // bits: terrain, water, lava, piece, mist
    private const int M_Terrain = 1, M_Water = 2, M_Lava = 4, M_Piece = 8, M_Mist = 16;
    /// <summary>
    /// Rebuilt from live state on every call, with no caching.
    /// </summary>
    private static int HandledMask()
    {
      int m = 0;
      if (EasyBake.EbmTerrainShader.Active) m |= M_Terrain;
      if (EasyBake.EbmWater.Active) m |= M_Water;
      // lava counts only when the indirect lava variant is switched on and the indirect path is active
      if (BelriNiaPlugin.IndirectLavaVariant != null && BelriNiaPlugin.IndirectLavaVariant.Value
        && EasyBake.Indirect.EbmIndirect.Active) m |= M_Lava;
      if (PieceShaderActive) m |= M_Piece;
      if (EasyBake.EbmMist.Active) m |= M_Mist;
      return m;
    }

    // at most one re-check a second unless forced
    private static float s_nextOwnershipCheck;
    internal static void RecheckShaderOwnership(string why, bool now)
    {
      if (Inert) return;
      float t = UnityEngine.Time.unscaledTime;
      // Unforced checks inside the window return early. Example: a check at t=10.2 s blocks
      // unforced checks until 11.2 s.
      if (!now && t < s_nextOwnershipCheck) return;
      // The window is pushed out even when the mask turns out unchanged.
      s_nextOwnershipCheck = t + 1f;
      int m = HandledMask();
      // An unchanged mask bumps no revision and raises no event.
      if (m == s_lastMask) return;
      bool first = s_lastMask < 0;
      s_lastMask = m;
      // The mask is still recorded here, so a later change from 0 is reported normally.
      if (first && m == 0) return; // first assessment at zero matches the consumer's silent default; nothing to say
      // Bumped before logging and before listeners run, so they read the new revision.
      ShaderOwnershipRevision++;
      EasyBakeLog.Info("[EbmApi] shader ownership (" + why + "): EBM draws " +
        (m == 0 ? "none (other mods / the game draw them)" :
          ((m & M_Terrain) != 0 ? "Custom/Heightmap (all chunks, snow included) " : "") +
          ((m & M_Water) != 0 ? "Custom/Water " : "") +
          ((m & M_Lava) != 0 ? "Custom/FlowOpaque (covered lava) " : "") +
          ((m & M_Piece) != 0 ? "Custom/Piece " : "") +
          ((m & M_Mist) != 0 ? "Lux Lit Particles/ Tess Bumped (the mist)" : "")).TrimEnd() +
        "; revision " + ShaderOwnershipRevision);
      // Unlike the stream events, every throwing listener is logged by name, each time it throws.
      var ev = ShaderOwnershipChanged;
      if (ev == null) return;
      foreach (System.Delegate d in ev.GetInvocationList())
        try { ((System.Action)d)(); }
        catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a ShaderOwnershipChanged listener (" +
          d.Method.DeclaringType?.FullName + "." + d.Method.Name + ") threw: " + e.Message); }
    }

    /// <summary>Registers an owner's per-material callback for the water globals.</summary>
    public static void RegisterWaterGlobalsOwner(string owner, Action<Material> perMaterial)
    { if (!Inert) BelriNia.EasyBake.EbmWater.RegisterOwner(owner, perMaterial); }

    /// <summary>True while EBM's indirect drawing is active.</summary>
    public static bool IndirectActive => BelriNia.EasyBake.Indirect.EbmIndirect.Active;

    /// <summary>True when EBM's stream pacer owns creation.</summary>
    public static bool StreamPacerOwnsCreation => !Inert && BelriNia.EasyBake.StreamPacer.OwnsCreation;

    /// <summary>Queue occupancy of EBM's stream builder; zero while inert.</summary>
    public static int StreamQueueCount => Inert ? 0 : BelriNia.EasyBake.StreamPacer.QueueCount;
  }
}
