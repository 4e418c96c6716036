using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake;

/// <summary>
/// The Mistlands mist drawn with EBM/MistLux: every loaded particle material whose shader is the game's
/// own mist shader and whose name contains "mist" is swapped onto EBM/MistLux (keeping its render
/// queue), and swapped back when the MistShader option is turned off. EBM pushes the scene's fog values
/// as one shader global while any material is swapped. The two in-game knobs scale the live
/// ParticleMist's emission and start-colour alpha.
/// </summary>
internal static class EbmMist
{
internal const string Vanilla = "Lux Lit Particles/ Tess Bumped"; // the game's own, the swap's FROM side

// The two in-game mist knobs: how opaque the puffs are, and how many the Mistlands mist emits. Both are
// a SHARE applied to the game's own values, so the game's full strength = 1 and these only ever go DOWN.
internal static ConfigEntry<bool>  On;
internal static ConfigEntry<float> Count;
internal static ConfigEntry<float> Opacity;

internal static void Bind(ConfigFile config)
{
On = EbmConfigMove.Bind(config, "40 - Shaders", "MistShader", true,
   "EBM draws the Mistlands mist with its own lighter shader (no tessellation; same colours, fog and fades). " +
   "Off = EBM stands down; BelbeVan's mist shader, or the game's, takes over. Applies live.");
Count   = EbmConfigMove.Bind(config, "40 - Shaders", "MistParticleCount", 1.0f,
   new ConfigDescription("How many mist puffs the Mistlands mist emits, as a share of the game's own " +
   "amount. Lower = thinner mist and higher fps (the wall of mist around a Wisplight thins too). " +
   "1 = the game's amount. Range 0.1 to 1. Default 1. Applies live.",
   new AcceptableValueRange<float>(0.1f, 1f)));
Opacity = EbmConfigMove.Bind(config, "40 - Shaders", "MistOpacity", 1.0f,
   new ConfigDescription("How opaque each mist puff is, as a share of the game's own. Lower = more " +
   "see-through mist. 1 = the game's look. Range 0.1 to 1. Default 1. Applies live.",
   new AcceptableValueRange<float>(0.1f, 1f)));
On.SettingChanged += delegate
{
// Turning on only asks for a scan, which the next Tick carries out; turning off puts every swapped
// material back at once.
if (Wanted) { EbmApi.RecheckShaderOwnership(On.Definition.Key + " key", true); s_scanAsked = true; }
else { Release("[40 - Shaders] MistShader off"); EbmApi.RecheckShaderOwnership(On.Definition.Key + " key", true); }
};
Count.SettingChanged   += delegate { Tune(); };
Opacity.SettingChanged += delegate { Tune(); };
}
// No swapping without a graphics device.
private static bool HasGraphics
{ get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; } }

// Whether the swap is WANTED right now: MistShader is on and a display exists.
private static bool Wanted
{ get { return On != null && On.Value && HasGraphics; } }

// Whether the swap is wanted and the EBM/MistLux shader is available.
internal static bool Active
{
get { string _; return Wanted && BelriNia.EasyBake.Indirect.EbmIndirectAssets.Mist(out _) != null; }
}

internal static void Tick()
{
if (On == null) return;
if (!HasGraphics) return;
ParticleMist now = ParticleMist.instance;
if (!ReferenceEquals(now, s_inst))
{
s_inst = now;                   // new mist instance: scan for its particle materials
// Clearing these makes Tune capture the new instance's own vanilla values instead of scaling the
// old instance's.
s_tuned = null; s_orig = null; s_ps = null; // and re-tune its particle system
if (now != null) { s_scanAsked = true; Tune(); }
}
// The request is used up even when the swap is not wanted.
if (s_scanAsked) { s_scanAsked = false; if (Wanted) Scan(); }
if (s_swapped.Count == 0) return;   // the fog global is only needed by EBM-made mist materials
// Density goes out as 0 with fog off, while start and end still carry the scene's values.
UnityEngine.Vector4 fog = new UnityEngine.Vector4(
   RenderSettings.fog ? RenderSettings.fogDensity : 0f,
   RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, 0f);
if (fog == s_fog) return;
s_fog = fog;
Shader.SetGlobalVector(IdFog, fog);
}

// the mist family by name: only materials with "mist" in the name are swapped; every other effect on
// the game's particle shader keeps it.
private static bool IsMist(Material mat)
{ return mat.name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0; }

private static readonly Dictionary<Material, Orig> s_swapped = new Dictionary<Material, Orig>();
private static readonly List<Material> s_dead = new List<Material>();
private struct Orig { public Shader shader; public int queue; }
private static readonly int IdFog = Shader.PropertyToID("_EbmMistFog"); // fog density/start/end, pushed when they change
private static UnityEngine.Vector4 s_fog = new UnityEngine.Vector4(-1f, -1f, -1f, 0f); // nothing pushed yet

private static void Scan()
{
Shader mlux = Indirect.EbmIndirectAssets.Mist(out string mistWhy);
if (mlux == null)
{ Say("[Mist] Lux mist: vanilla; [40 - Shaders] MistShader is on but EBM/MistLux is not available: " + mistWhy); return; }
// Destroyed materials are gathered first and removed afterwards, as the dictionary cannot change
// while it is enumerated.
foreach (KeyValuePair<Material, Orig> kv in s_swapped)
if (kv.Key == null) s_dead.Add(kv.Key);
foreach (Material d in s_dead) s_swapped.Remove(d);
s_dead.Clear();
foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
{
// Already swapped materials are skipped, so the stored original is always the vanilla shader,
// never EBM/MistLux.
if (mat == null || s_swapped.ContainsKey(mat)) continue;
Shader sh = mat.shader;
if (sh == null || sh.name != Vanilla || !IsMist(mat)) continue;
// The entry is stored before the shader changes so Release can undo it; the queue is written back
// because assigning a shader can reset it.
try { int q = mat.renderQueue; s_swapped[mat] = new Orig { shader = sh, queue = q }; mat.shader = mlux; mat.renderQueue = q; }
catch (Exception e) { s_swapped.Remove(mat); EasyBakeLog.Warn("[Mist] swap failed on '" + mat.name + "': " + e.Message); }
}
s_fog = new UnityEngine.Vector4(-1f, -1f, -1f, 0f); // force a re-push after the swap
List<string> names = new List<string>();
foreach (KeyValuePair<Material, Orig> kv in s_swapped) if (kv.Key != null) names.Add(kv.Key.name);
names.Sort(StringComparer.Ordinal);
Say("[Mist] Lux mist: EBM shader, " + names.Count + " material(s) on EBM/MistLux"
   + (names.Count > 0 ? ": " + string.Join(", ", names) : " (none loaded in this scene)"));
}

private static string s_said;
private static ParticleMist s_inst;
private static bool s_scanAsked;    // a scan is waiting for the next Tick

// ---- the two in-game knobs ---------------------------------------------------------------------
// Count scales the live ParticleMist's emission fields and its particle system's maxParticles;
// Opacity scales the particle system's start-colour alpha. Both are worked out from the vanilla
// values captured once per instance, never compounded.
private class TuneOrig
{
public int localEmission, localPerUnit, maxParticles;
public float emissionMax, emissionPerUnit, distantMax;
public UnityEngine.ParticleSystem.MinMaxGradient startColor;
}
private static ParticleMist s_tuned;                 // the instance the last tune was worked out for
private static UnityEngine.ParticleSystem s_ps;      // its particle system (for the pool cap)
private static TuneOrig s_orig;                      // vanilla values, captured once per instance
private static float s_appliedOpacity = 1f, s_appliedCount = 1f;

private static void Tune()
{
try
{
if (Count == null || Opacity == null || !HasGraphics) return;
ParticleMist mist = ParticleMist.instance;
if (mist == null) return;
if (!ReferenceEquals(s_tuned, mist))
{ s_tuned = mist; s_ps = null; s_orig = null; s_appliedOpacity = 1f; s_appliedCount = 1f; }
float op = Mathf.Clamp(Opacity.Value, 0.1f, 1f), ct = Mathf.Clamp(Count.Value, 0.1f, 1f);
// Applied values start at 1, so default settings on a fresh instance touch nothing and capture no
// vanilla values.
if (Mathf.Approximately(op, s_appliedOpacity) && Mathf.Approximately(ct, s_appliedCount)) return;
if (s_ps == null) s_ps = mist.GetComponent<UnityEngine.ParticleSystem>();
// Returning before the applied values are recorded lets a later Tune try again.
if (s_ps == null) return; // no particle system yet
// main is a struct, but its property setters write straight to the particle system.
var main = s_ps.main;
// Captured only once per instance and never from scaled values: count 0.5 and then 0.5 again stays
// at half the vanilla amount, not a quarter.
if (s_orig == null) // first touch on this instance: vanilla, before any sharing
s_orig = new TuneOrig { localEmission = mist.m_localEmission, localPerUnit = mist.m_localEmissionPerUnit,
   emissionMax = mist.m_emissionMax, emissionPerUnit = mist.m_emissionPerUnit, distantMax = mist.m_distantEmissionMax,
   maxParticles = main.maxParticles, startColor = main.startColor };
TuneOrig o = s_orig;
// Every field scales from vanilla, e.g. a vanilla 40 at count 0.5 gives 20.
mist.m_localEmission        = Mathf.RoundToInt(o.localEmission * ct);
// Per-unit emission and the pool cap stay at 1 or more; plain local emission can round down to 0.
mist.m_localEmissionPerUnit = Mathf.Max(1, Mathf.RoundToInt(o.localPerUnit * ct));
mist.m_emissionMax          = o.emissionMax * ct;
mist.m_emissionPerUnit      = o.emissionPerUnit * ct;
mist.m_distantEmissionMax   = o.distantMax * ct;
main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(o.maxParticles * ct));
// The start colour is the particle's own colour multiplier, the puff's alpha included. Alpha-only
// from the stored vanilla gradient (never a compounding reapply): a two-colour gradient keeps both
// colours, only ever losing alpha. Other gradient modes are left at vanilla.
string note;
UnityEngine.ParticleSystem.MinMaxGradient sc = o.startColor;
// Near 1 counts as full, and the stored vanilla gradient goes back exactly.
if (op >= 0.999f) { main.startColor = sc; note = "start colour vanilla"; }
else if (sc.mode == UnityEngine.ParticleSystemGradientMode.Color)
{
// e.g. alpha 0.60 at opacity 0.50 becomes 0.30.
UnityEngine.Color col = sc.color; col.a *= op; main.startColor = col;
note = "start alpha " + sc.color.a.ToString("0.00") + "->" + col.a.ToString("0.00");
}
else if (sc.mode == UnityEngine.ParticleSystemGradientMode.TwoColors)
{
UnityEngine.Color a = sc.colorMin; a.a *= op; UnityEngine.Color b = sc.colorMax; b.a *= op;
main.startColor = new UnityEngine.ParticleSystem.MinMaxGradient(a, b);
note = "start alpha (two colours) x" + op.ToString("0.00");
}
else { main.startColor = sc; note = "start colour mode " + sc.mode + ": opacity NOT applied"; }
// Recorded only after every write succeeded; a throw above leaves them unchanged so the next call
// redoes the work.
s_appliedOpacity = op; s_appliedCount = ct;
EasyBakeLog.Info(op >= 0.999f && ct >= 0.999f
   ? string.Format("[Mist] tune: opacity 1.00, count 1.00 -> ParticleMist '{0}': vanilla values restored (maxParticles {1})", mist.name, main.maxParticles)
   : string.Format("[Mist] tune: opacity {0:0.00}, count {1:0.00} -> ParticleMist '{2}' maxParticles {3}->{4}, local {5}->{6}, localPerUnit {7}->{8}, demisterMax {9:0.###}->{10:0.###}, demisterPerUnit {11:0.#}->{12:0.#}, distantMax {13:0.###}->{14:0.###}, {15}",
      op, ct, mist.name, o.maxParticles, main.maxParticles, o.localEmission, mist.m_localEmission, o.localPerUnit, mist.m_localEmissionPerUnit,
      o.emissionMax, mist.m_emissionMax, o.emissionPerUnit, mist.m_emissionPerUnit, o.distantMax, mist.m_distantEmissionMax, note));
}
catch (Exception e) { EasyBakeLog.Warn("[Mist] tune failed: " + e.Message); }
}

/// <summary>
/// Repeats of the last line are dropped, so rescans with the same result log nothing.
/// </summary>
private static void Say(string line) { if (line == s_said) return; s_said = line; EasyBakeLog.Info(line); }

private static void Release(string why)
{
int back = 0;
foreach (KeyValuePair<Material, Orig> kv in s_swapped)
if (kv.Key != null) { try { kv.Key.shader = kv.Value.shader; kv.Key.renderQueue = kv.Value.queue; back++; } catch {} }
s_swapped.Clear();
Say("[Mist] Lux mist: vanilla (" + why + "), " + back + " material(s) back on " + Vanilla);
}
}
