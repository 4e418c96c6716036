using UnityEngine;

namespace BelriNia.EasyBake;

/// <summary>
/// EBM/Heightmap's standalone-vs-with-Vedr tint: with Vedr installed the heightmap shows Vedr's own
/// terrain look, without it the heightmap draws the ground as the game's terrain shader does. The
/// choice reaches the shader as the global `_EbmVedrOn`.
/// </summary>
internal static class EbmVedrDefaults
{
/// <summary>
/// Set before scanning, so the probe runs once per process; assemblies loaded later are never seen.
/// </summary>
private static int s_vedr = -1;  // 0/1, probed ONCE ever

internal static bool VedrPresent
{
get
{
if (s_vedr < 0)
{
s_vedr = 0;
// Vedr is detected by its public API type in any loaded assembly.
foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
{
System.Type t = null;
// An exception from one assembly is ignored so the probe goes on.
try{ t = a.GetType("Vedr.VedrApi", throwOnError: false); }catch{}
if (t != null){ s_vedr = 1; break; }
}
EasyBakeLog.Info(s_vedr == 1
   ? "[Terrain] Vedr is installed: EBM/Heightmap shows Vedr's terrain look from Vedr's own globals (_EbmVedrOn = 1)"
   : "[Terrain] Vedr is not installed: EBM/Heightmap draws the ground exactly as the game's terrain shader (_EbmVedrOn = 0)");
}
return s_vedr == 1;
}
}

private static readonly int P_On = UnityEngine.Shader.PropertyToID("_EbmVedrOn");

private static ZNetScene s_pushedFor;  // the scene instance we last pushed to
private static bool s_pushedOnce;

/// <summary>Pushes the global once, and again whenever the scene instance changes.</summary>
internal static void Tick()
{
ZNetScene scene = ZNetScene.instance;
// The first call pushes even with no scene; later calls push only on a new instance.
if (s_pushedOnce && scene == s_pushedFor) return;
s_pushedOnce = true;
s_pushedFor = scene;
UnityEngine.Shader.SetGlobalFloat(P_On, VedrPresent ? 1f : 0f);
}
}
