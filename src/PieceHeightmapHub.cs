using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // ---- pieces grouped per terrain tile ------------------------------------
    // A loaded piece subscribes to the per heightmap event that tells it the
    // ground under it may have moved (m_clearConnectedWearNTearCache), so a
    // terrain change runs one handler per piece on that heightmap.
    //
    // The swap concentrates that onto one terrain callback per heightmap:
    // WearNTear.Start and OnDestroy are transpiled so their add/remove calls
    // go through Subscribe/Unsubscribe. A ClearCachedSupport handler of a
    // WearNTear is registered to a group owned by the piece's Heightmap; on
    // fire, the group runs every registered piece's own ClearCachedSupport
    // directly. Anything else passes through to the vanilla add/remove.
    //
    // When FiresFixes is installed and its grouping is active it owns the
    // grouping: the swap is not applied, and subscriptions already taken keep
    // going to vanilla.
    internal static class PieceHeightmapHub
    {
        private static System.Func<bool> s_ffActive;
        private static bool s_ffLooked;

        // A live read, not a snapshot.
        private static bool KeyOn =>
            BelriNiaPlugin.PiecesGroupedPerTile != null && BelriNiaPlugin.PiecesGroupedPerTile.Value;

        // Probed rather than assumed: the getter is looked up once by
        // reflection and read on every call; an absent property (FiresFixes
        // not installed, or a version without it) reads as not active.
        private static bool FfActive()
        {
            // The probe runs only once per session. A type that loads after the first call is
            // never seen, and from then on a null delegate reads as not active.
            if (!s_ffLooked)
            {
                s_ffLooked = true;
                const string KTypeName = "FiresFixes.Api.FixesApi, FiresFixes";
                PropertyInfo g = Type.GetType(KTypeName)
                    ?.GetProperty("PiecesGroupedPerTileActive", BindingFlags.Static | BindingFlags.Public);
                if (g != null)
                {
                    // Binding the getter to a Func<bool> turns each later read into a plain
                    // delegate call instead of a reflection invoke.
                    s_ffActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), g.GetGetMethod());
                }
            }

            // A getter that throws counts as not active, and grouping goes ahead in that case.
            try { return s_ffActive != null && s_ffActive.Invoke(); }
            catch { return false; }
        }

        // Heightmap -> its group. A dead heightmap drops the whole
        // ConditionalWeakTable entry along with the group.
        private static readonly ConditionalWeakTable<Heightmap, Group> s_groups = new ConditionalWeakTable<Heightmap, Group>();

        // WearNTear.ClearCachedSupport, delegated once.
        private static readonly Action<WearNTear> s_clear =
            AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(typeof(WearNTear), "ClearCachedSupport"));

        private static readonly MethodInfo s_add = AccessTools.Method(typeof(Heightmap), "add_m_clearConnectedWearNTearCache");
        private static readonly MethodInfo s_remove = AccessTools.Method(typeof(Heightmap), "remove_m_clearConnectedWearNTearCache");
        private static readonly Action<Heightmap, Action> s_addD = AccessTools.MethodDelegate<Action<Heightmap, Action>>(s_add);
        private static readonly Action<Heightmap, Action> s_removeD = AccessTools.MethodDelegate<Action<Heightmap, Action>>(s_remove);

        private sealed class Group
        {
            public readonly Action Forward;                         // the one callback subscribed to the heightmap per group
            public readonly HashSet<WearNTear> Pieces = new HashSet<WearNTear>();
            /// <summary>
            /// Fire is bound once here, so each heightmap holds exactly one delegate per group,
            /// added when the group is created.
            /// </summary>
            public Group() { Forward = Fire; }

            private void Fire()
            {
                // Handlers run over a copy of the set, so Pieces may change while they run without
                // breaking the loop.
                s_scratch.Clear();
                s_scratch.AddRange(Pieces);
                for (int i = 0; i < s_scratch.Count; i++)
                {
                    WearNTear wnt = s_scratch[i];
                    // Unity's overloaded null check: a destroyed WearNTear still in the set
                    // compares equal to null and is skipped.
                    if (wnt == null) continue;
                    // A piece that throws is logged, and the rest of the group still runs.
                    try { s_clear(wnt); }
                    catch (Exception e) { EasyBakeLog.Debug("[PieceHub] ClearCachedSupport threw: " + e.Message); }
                }
                s_scratch.Clear();
            }
        }

        private static readonly List<WearNTear> s_scratch = new List<WearNTear>(256);

        private static int c_grouped, c_passed;
        private static int c_swapsStart, c_swapsDestroy;
        private static bool s_said;
        private static bool s_installed;

        // add/remove run straight out of the patched Start/OnDestroy (the
        // transpiler replaces the call), so the group decision is here: a
        // WearNTear target whose method is ClearCachedSupport is registered
        // to its heightmap's group; anything else steps through vanilla
        // add/remove untouched.
        public static void Subscribe(Heightmap hm, Action a)
        {
            if (hm == null) return;
            // Both switches are read live on every call. Pieces grouped earlier stay in their
            // groups if either switch flips later.
            if (!KeyOn || FfActive())
                { s_addD(hm, a); c_passed++; return; }
            // Only a WearNTear's own ClearCachedSupport is grouped. A null delegate or any other
            // handler is added unchanged.
            if (!(a?.Target is WearNTear wnt) || a.Method.Name != "ClearCachedSupport")
                { s_addD(hm, a); c_passed++; return; }
            // The first grouped piece on a heightmap creates the group and subscribes its one
            // Forward. Later pieces only join the set.
            if (!s_groups.TryGetValue(hm, out Group g))
            {
                g = new Group();
                s_groups.Add(hm, g);
                s_addD(hm, g.Forward);
            }
            // A piece subscribed twice is held once, so it is cleared once per fire.
            g.Pieces.Add(wnt);
            c_grouped++;
            if (!s_said) { s_said = true; EasyBakeLog.Info("[EBM] pieces grouped per terrain tile: on (one terrain callback per tile instead of one per piece; FiresFixes' own copy takes over when it is active)"); }
        }

        public static void Unsubscribe(Heightmap hm, Action a)
        {
            if (hm == null) return;
            // Settings are not checked here. A piece found in a group leaves that group; anything
            // else, including subscriptions made while grouping was off, goes to vanilla remove.
            // An emptied group keeps its Forward on the heightmap and then loops over nothing.
            if (a?.Target is WearNTear wnt && s_groups.TryGetValue(hm, out Group g) && g.Pieces.Remove(wnt))
                return;
            s_removeD(hm, a);
        }

        private static IEnumerable<CodeInstruction> StartT(IEnumerable<CodeInstruction> code) =>
            Swap(code, s_add, nameof(Subscribe), ref c_swapsStart);

        private static IEnumerable<CodeInstruction> DestroyT(IEnumerable<CodeInstruction> code) =>
            Swap(code, s_remove, nameof(Unsubscribe), ref c_swapsDestroy);

        // Every call of the exact vanilla MethodInfo (Call or Callvirt)
        // replaced by ours.
        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code, MethodInfo vanilla, string ours, ref int swaps)
        {
            MethodInfo ourMi = AccessTools.Method(typeof(PieceHeightmapHub), ours);
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            foreach (CodeInstruction ci in list)
            {
                // Both call opcodes are matched. The replacement is always Call because Subscribe
                // and Unsubscribe are static.
                if (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
                {
                    MethodInfo op = ci.operand as MethodInfo;
                    if (op != null && op == vanilla) { ci.opcode = OpCodes.Call; ci.operand = ourMi; swaps++; }
                }
            }
            // swaps is a running total passed by ref, so this reads zero only if no transpile of
            // that method has swapped anything yet.
            if (swaps == 0)
                EasyBakeLog.Info("[EBM] pieces grouped per terrain tile: " + vanilla.Name + " was already replaced by another mod (FiresFixes?), EBM's copy stays out of WearNTear");
            return list;
        }

        internal static void Install()
        {
            // Runs once. If the key is off at this moment the transpilers are never applied, and
            // turning the key on later does nothing this session.
            if (s_installed) return;
            s_installed = true;
            if (!KeyOn)
            {
                EasyBakeLog.Debug("[EBM] pieces grouped per terrain tile: key off, EBM's copy not applied");
                return;
            }

            // FiresFixes owns the swap when it is loaded and its grouping is
            // wanted or active - one copy of this code in the stack.
            const string KTypeName = "FiresFixes.Api.FixesApi, FiresFixes";
            // The "is var" pattern always matches, so the null test is the real check.
            if (Type.GetType(KTypeName) is var fxType && fxType != null)
            {
                bool leave = true; // unknown counts as FiresFixes owning it
                // Either getter may be absent; with neither present the
                // answer stays unknown.
                PropertyInfo wp = fxType.GetProperty("PiecesGroupedPerTileWanted", BindingFlags.Public | BindingFlags.Static);
                PropertyInfo ap = fxType.GetProperty("PiecesGroupedPerTileActive", BindingFlags.Public | BindingFlags.Static);
                // A getter that throws counts as the other mod owning the grouping.
                try { if (wp != null || ap != null) leave = (wp != null && (bool)wp.GetValue(null)) || (ap != null && (bool)ap.GetValue(null)); }
                catch { leave = true; }
                if (leave)
                {
                    EasyBakeLog.Info("[EBM] pieces grouped per terrain tile: FiresFixes owns pieces grouping (EBM's copy not applied)");
                    return;
                }
            }

            try
            {
                var h = new Harmony("com.Fire.BelriNia.PieceHeightmapHub");
                h.Patch(original: AccessTools.Method(typeof(WearNTear), "Start"),
                        transpiler: new HarmonyMethod(typeof(PieceHeightmapHub), nameof(StartT)));
                h.Patch(original: AccessTools.Method(typeof(WearNTear), "OnDestroy"),
                        transpiler: new HarmonyMethod(typeof(PieceHeightmapHub), nameof(DestroyT)));
                EasyBakeLog.Info("[EBM] pieces grouped per terrain tile: EBM's own copy on (FiresFixes absent or its grouping off)");
            }
            catch (Exception e) { EasyBakeLog.Warn("[EBM] pieces grouped per terrain tile: EBM's copy could not be applied, vanilla subscriptions stay: " + e.Message); }
        }

        internal static string Status() =>
            $"pieces grouped per tile: {c_grouped} grouped, {c_passed} passed to vanilla, transpile swaps Start {c_swapsStart} / OnDestroy {c_swapsDestroy}, FiresFixes hub {(FfActive() ? "active" : "absent/off")}";
    }
}
