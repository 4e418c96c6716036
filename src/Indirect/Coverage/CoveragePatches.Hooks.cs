/*
 * Harmony patches that keep the indirect-batch coverage of live world objects in step with the
 * game. The ZNetScene.Awake postfix clears the per-scene coverage tables on every scene load,
 * reapplies prefab mode, and once per process subscribes to the activation and config events and
 * registers the console commands. The ZNetView.Awake postfix decides for each new network object
 * whether prefab mode, the registry or a direct Attach takes it. The remaining patches find the
 * CoveredObject on the game instance after picking, stand changes, fish visibility, tree shake or
 * grow, rock mesh updates, static-physics falls and MaterialMan block updates, and ask it to
 * refresh, hand back or resume. Destructible fragments for covered objects are built here instead
 * of by the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
    internal static partial class CoveragePatches
    {
        /// <summary>
        /// Runs after each ZNetScene.Awake, so once per scene load. Priority.Last and HarmonyAfter
        /// place this postfix after other postfixes of higher priority and after those from that
        /// Harmony ID.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneAwake
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("com.jotunn.jotunn")]
            private static void Postfix()
            {
                // The per-scene tables are emptied on every scene awake, before the hub install
                // and the prefab apply, so no entry from the previous scene carries over. The try
                // around Install keeps a failure there from stopping the rest of this postfix.
                CoverageRules.Clear();
                CoverageRegistry.Clear();
                try { PieceHeightmapHub.Install(); }
                catch (Exception e) { EasyBakeLog.Debug("[EBM] piece hub install skipped: " + e.Message); }
                CoverageReach.Clear();
                CoveredObject.RendererRefusals.Clear();
                // s_wasActive records the batch state at scene load. OnActiveChanged compares
                // against it, so a later change event that reports the same state does nothing.
                // Prefab mode is applied only when the batches are active.
                s_wasActive = IndirectBatches.Active;
                if (s_wasActive) { try { PrefabCoverage.Apply(); } catch (Exception e) { EasyBakeLog.Debug("[Coverage] prefab mode apply skipped: " + e.Message); } }
                // Everything below subscribes to events and registers commands. That must happen
                // once per process, so later scene loads return here and no handler or command is
                // added twice.
                if (s_registered)
                {
                    return;
                }

                s_registered = true;
                IndirectBatches.ActiveChanged += OnActiveChanged;
                if (BelriNiaPlugin.IndirectCoverage != null)
                {
                    // The coverage switch is routed through OnActiveChanged. Because that compares
                    // with s_wasActive, a toggle that leaves IndirectBatches.Active unchanged has
                    // no effect.
                    BelriNiaPlugin.IndirectCoverage.SettingChanged += delegate { OnActiveChanged(); };
                }
                if (BelriNiaPlugin.IndirectCoverageLocationProps != null)
                {
                    // Toggling off hands the covered location props back; turning on re-walks the loaded scene.
                    BelriNiaPlugin.IndirectCoverageLocationProps.SettingChanged += delegate
                    {
                        // The rules are cleared first, as on scene awake, so the Attach calls
                        // below ask for fresh verdicts under the new setting.
                        CoverageRules.Clear();
                        int released = 0;
                        // The loop walks a copy, so the live collection can change during the
                        // calls inside it without breaking the enumeration.
                        foreach (CoveredObject co in new List<CoveredObject>(CoveredObject.Live))
                        {
                            // Only objects whose verdict kind is LocationProp are released;
                            // covered objects of other kinds keep their component. Unity's Destroy
                            // removes the component at the end of the frame, after HandBackForGood
                            // has run.
                            if (co != null && co.Verdict != null && co.Verdict.Kind == CoverageRules.Kind.LocationProp)
                            {
                                co.HandBackForGood("location props key off");
                                UnityEngine.Object.Destroy(co);
                                released++;
                            }
                        }
                        // The scene is walked again only when the setting is now on and the
                        // batches are active. Attach refreshes an object that is already covered,
                        // and adds a CoveredObject only when the verdict carries no refusal.
                        if (CoverageRules.LocationPropsOn && IndirectBatches.Active)
                        {
                            Dictionary<ZDO, ZNetView> views = ZoneTracker.SceneInstances();
                            if (views != null)
                            {
                                foreach (KeyValuePair<ZDO, ZNetView> kv in views)
                                {
                                    if (kv.Value != null)
                                    {
                                        Attach(kv.Value);
                                    }
                                }
                            }
                        }

                        EasyBakeLog.Info("[Coverage] location props " + (CoverageRules.LocationPropsOn ? "on: loaded objects checked again" : "off: " + released + " prop(s) drawn by Unity again"));
                    };
                }
                if (BelriNiaPlugin.IndirectCoverageDisablePrefabs != null)
                {
                    // The live targets take the change now, so it does not need a scene reload.
                    BelriNiaPlugin.IndirectCoverageDisablePrefabs.SettingChanged += delegate
                    {
                        // PrefabCoverage.Wanted decides between applying prefab mode to the live
                        // targets and restoring every one of them.
                        if (PrefabCoverage.Wanted) { PrefabCoverage.Apply(); }
                        else { PrefabCoverage.RestoreAll("IndirectCoverageDisablePrefabs off"); }
                    };
                }
                if (BelriNiaPlugin.IndirectCoverageDisableRenderers != null)
                {
                    BelriNiaPlugin.IndirectCoverageDisableRenderers.SettingChanged += delegate
                    {
                        // The renderer-hiding setting is applied by refreshing every covered
                        // object at once.
                        CoveredObject.RefreshEverything();
                    };
                }

                // With no argument the subcommand is "status". "on" and "off" set the session
                // override and then fall through to print the status line; any other word prints
                // the usage and returns. Input is lowercased first, so "ebm_coverhide ON" works
                // like "on".
                new Terminal.ConsoleCommand("ebm_coverhide", "on" + "|" + "off" + "|" + "status BelriNia: hide covered renderers with renderer.enabled = false (on: out of Unity's culling) or forceRenderingOff (off), this session only; status = counts.", delegate (Terminal.ConsoleEventArgs args)
                {
                    string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
                    if (sub == "on" || sub == "off")
                    {
                        CoveredObject.SetHideOverride(sub == "on");
                    }
                    else if (sub != "status")
                    {
                        args.Context?.AddString("ebm_coverhide" + " on" + "|" + "off" + "|" + "status");
                        return;
                    }
                    string line = CoveredObject.HideStatus();
                    EasyBakeLog.Debug(line);
                    args.Context?.AddString(line);
                });
                // The whole argument array is passed, including the command name at index 0.
                // EbmSetCommand reads the key or section starting at index 1.
                new Terminal.ConsoleCommand("ebm_set", "<Key> [value]" + " | " + "<Section> <Key> [value] BelriNia: show or set one EBM config key live (written to the cfg, SettingChanged fires). Key names as in the cfg, e.g. ebm_set IndirectVegetationPrepass true.", delegate (Terminal.ConsoleEventArgs args)
                {
                    string line = EbmSetCommand(args.Args);
                    EasyBakeLog.Info(line);
                    args.Context?.AddString(line);
                });
                new Terminal.ConsoleCommand("ebm_shaderuse", "<shader name> BelriNia: every enabled renderer using that shader (exact name, e.g. Custom/Flow), by material: queue, keywords, kind, count, in view, top owners.", delegate (Terminal.ConsoleEventArgs args)
                {
                    // A call with no shader name prints an example and does nothing else.
                    if (args.Length < 2)
                    {
                        args.Context?.AddString("ebm_shaderuse <shader name>, e.g. ebm_shaderuse Custom/Flow");
                        return;
                    }
                    // A shader name can contain spaces, so every argument after the command is
                    // joined with single spaces. For example, "ebm_shaderuse Custom/Flow" passes
                    // "Custom/Flow". The report is split at newlines so that each line reaches the
                    // console separately.
                    string text = ShaderUseCensus.Run(string.Join(" ", args.Args, 1, args.Args.Length - 1));
                    EasyBakeLog.Info(text);
                    foreach (string line in text.Split('\n'))
                        args.Context?.AddString(line);
                });
                new Terminal.ConsoleCommand("ebm_standitems", "BelriNia: the materials on items hung on item stands: shader, keywords, queue, renderer kind, and whether EBM has a variant.", delegate (Terminal.ConsoleEventArgs args)
                {
                    string text = StandItemCull.Report();
                    EasyBakeLog.Info(text);
                    foreach (string line in text.Split('\n'))
                        args.Context?.AddString(line);
                });
                new Terminal.ConsoleCommand("ebm_vanillapieces", "[radius m] BelriNia: building pieces near the camera that the game still draws itself (not baked or batched), by prefab, with what likely keeps EBM off them.", delegate (Terminal.ConsoleEventArgs args)
                {
                    float radius = 150f;
                    // A failed TryParse sets radius to 0 through the out parameter. The next line
                    // maps that, and any negative value, back to 150. For example,
                    // "ebm_vanillapieces abc" gives 0, which becomes 150.
                    if (args.Length > 1) { float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius); }
                    string text = VanillaPieceCensus.Run(radius > 0f ? radius : 150f);
                    EasyBakeLog.Info(text);
                    foreach (string line in text.Split('\n'))
                        args.Context?.AddString(line);
                });
                new Terminal.ConsoleCommand("ebm_coverage", "[radius m] BelriNia: live trees, rocks, destructibles and pickables near the camera by class and shader - renderers, materials, LODs, which the indirect batches draw and why the rest stay vanilla (read-only, also written to the log).", delegate (Terminal.ConsoleEventArgs args)
                {
                    float radius = 150f;
                    if (args.Length > 1) { float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius); }
                    // The reach census is appended after the coverage census, so one command
                    // prints both reports. The text goes to the debug log, not the info log.
                    string text = CoverageCensus.Run(radius > 0f ? radius : 150f) + "\n" + CoverageReach.CensusText();
                    EasyBakeLog.Debug(text);
                    foreach (string line in text.Split('\n'))
                        args.Context?.AddString(line);
                });
            }
        }

        /// <summary>
        /// Runs for every network object that wakes, so this is where newly loaded objects enter
        /// coverage.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class ViewAwake
        {
            /// <summary>
            /// A single buffer shared by every call. TakeBornOff receives it, and within the same
            /// call it goes on to AdoptBornOff or Restore, so its contents only mean something
            /// during one postfix run.
            /// </summary>
            private static readonly List<MeshRenderer> s_born = new List<MeshRenderer>(8);
            private static void Postfix(ZNetView __instance)
            {
                // Prefab mode: the renderers taken off at birth are either adopted by the covered object or
                // restored once the attach decision is made.
                bool bornOff = false;
                if (PrefabCoverage.Engaged)
                {
                    // If the check throws, bornOff is set to whether the buffer already holds
                    // renderers. Any renderers taken off before the failure then still reach
                    // Restore or adoption.
                    try { bornOff = PrefabCoverage.TakeBornOff(__instance, s_born); }
                    catch (Exception e) { bornOff = s_born.Count > 0; EasyBakeLog.Debug("[Coverage] prefab mode copy check failed for " + __instance?.name + ": " + e.Message); }
                }

                // With the batches inactive nothing is attached, and renderers taken off at birth
                // are put back right away.
                if (!IndirectBatches.Active)
                {
                    if (bornOff) { PrefabCoverage.Restore(s_born); }
                    return;
                }

                // Registry path first; the direct attach below only runs when the registry does not take the object.
                if (!bornOff && CoverageRegistry.On)
                {
                    // A true result means the registry has taken the object, and the direct attach
                    // is skipped. An exception falls through to Attach. The registry is bypassed
                    // when renderers were taken off at birth, so those renderers always end in
                    // adoption or Restore.
                    try { if (CoverageRegistry.Register(__instance)) { return; } }
                    catch (Exception e) { EasyBakeLog.Debug("[CoverageRegistry] register skipped for " + __instance?.name + ", old path used: " + e.Message); }
                }

                try
                {
                    // Attach returns null for a missing view or ZDO, a refused verdict, or
                    // suppressed visuals. In that case, and also when Attach throws, the born-off
                    // renderers are restored.
                    CoveredObject born = Attach(__instance);
                    if (bornOff)
                    {
                        if (born != null) { born.AdoptBornOff(s_born); }
                        else { PrefabCoverage.Restore(s_born); }
                    }
                }
                catch (Exception e)
                {
                    if (bornOff) { PrefabCoverage.Restore(s_born); }
                    EasyBakeLog.Debug("[Coverage] attach skipped for " + __instance?.name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// After each ItemDrop.SlowUpdate, a CoveredObject on the item itself, not on a parent,
        /// gets SleepCheck.
        /// </summary>
        [HarmonyPatch]
        private static class ItemRest
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ItemDrop), "SlowUpdate");
            }

            private static void Postfix(ItemDrop __instance)
            {
                CoveredObject co = __instance != null ? __instance.GetComponent<CoveredObject>() : null;
                if (co != null) { co.SleepCheck(); }
            }
        }

        [HarmonyPatch]
        private static class StandItemShown
        {
            /// <summary>
            /// Both counters cover one 30-second window and are reset by QuickSay.
            /// </summary>
            private static int s_quickSkipped; // unchanged refreshes the same-item filter spared
            private static int s_quickWalked;  // refreshes that either mismatched the quick key or ran with the check off
            /// <summary>
            /// Unscaled time at which the next window ends. It stays 0 until QuickSay first runs.
            /// </summary>
            private static float s_quickNext;

            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ItemStand), "SetVisualItem");
            }

            /// <summary>
            /// The incoming item hash, variant and orientation are compared with the stand's
            /// current private fields, read through the field refs at the end of the class. __state
            /// is true only when the switch is on and all three values match. Any exception leaves
            /// it false, so the full walk runs.
            /// </summary>
            private static void Prefix(ItemStand __instance, int itemHash, int variant, int orientation, out bool __state)
            {
                // Quick path: the same item, variant and orientation put back and the postfix skips its
                // CoveredObject walk; anything changed runs it. No-op off the StandQuickCheck switch.
                __state = false;
                // With the switch off, or when it is null, the stand is always walked in full and
                // counted as walked.
                if (__instance == null || BelriNiaPlugin.StandQuickCheck == null || !BelriNiaPlugin.StandQuickCheck.Value) { return; }
                try { __state = s_hash(__instance) == itemHash && s_variant(__instance) == variant && s_orient(__instance) == orientation; }
                catch { __state = false; }
            }

            private static void Postfix(ItemStand __instance, bool __state)
            {
                // A matching refresh is counted and skips the walk. Any other refresh is counted
                // as walked and refreshes the owning CoveredObject.
                if (__state) { s_quickSkipped++; QuickSay(); return; }
                s_quickWalked++;
                QuickSay();
                PostfixWalk(__instance);
            }

            private static void QuickSay()
            {
                // Rate-limited: every 30 seconds while stands keep refreshing.
                float now = Time.unscaledTime;
                // On the first call s_quickNext is 0, so the method only opens a window without
                // logging. For example, a first call at 100 s sets the end to 130 s; calls before
                // 130 s return here. The first call at or after 130 s logs the counts, which
                // include that call's own increment, sets the end to 160 s and zeroes the counts.
                if (now < s_quickNext) { return; }
                if (s_quickNext > 0f && EasyBakeLog.DebugOn())
                {
                    EasyBakeLog.Debug("[Coverage] stands 30 s: " + s_quickSkipped + " unchanged refresh(es) skipped by StandQuickCheck, " + s_quickWalked + " checked in full");
                }
                s_quickNext = now + 30f;
                s_quickSkipped = s_quickWalked = 0;
            }

            private static void PostfixWalk(ItemStand __instance)
            {
                // GetComponentInParent is used because the stand can sit below the covered object
                // in the hierarchy.
                CoveredObject co = __instance != null ? __instance.GetComponentInParent<CoveredObject>() : null;
                if (co != null)
                {
                    // RefreshIfChanged receives the hook name as its reason string.
                    co.RefreshIfChanged("ItemStand.SetVisualItem");
                }
            }

            /// <summary>
            /// The field refs are built when the class initializes. They bind by the private field
            /// names on ItemStand, so those names must exist there.
            /// </summary>
            private static readonly AccessTools.FieldRef<ItemStand, int> s_hash = AccessTools.FieldRefAccess<ItemStand, int>("m_visualHash");
            private static readonly AccessTools.FieldRef<ItemStand, int> s_variant = AccessTools.FieldRefAccess<ItemStand, int>("m_visualVariant");
            private static readonly AccessTools.FieldRef<ItemStand, int> s_orient = AccessTools.FieldRefAccess<ItemStand, int>("m_orientation");
        }

        [HarmonyPatch(typeof(Pickable), "SetPicked")]
        private static class PickableSetPicked
        {
            /// <summary>
            /// After a pickable's picked state is set, its CoveredObject is asked to refresh if
            /// something changed.
            /// </summary>
            private static void Postfix(Pickable __instance)
            {
                RefreshOf(__instance, "Pickable.SetPicked");
            }
        }

        [HarmonyPatch]
        private static class PickableSetEnabled
        {
            private static MethodBase TargetMethod()
            {
                // The overload taking one int is chosen explicitly by its parameter list.
                return AccessTools.Method(typeof(Pickable), "SetEnabled", new Type[] { typeof(int) });
            }

            private static void Postfix(Pickable __instance)
            {
                RefreshOf(__instance, "Pickable.SetEnabled");
            }
        }

        [HarmonyPatch]
        private static class FishVisible
        {
            /// <summary>
            /// Counts since the last 30-second report. They are internal and reset together with
            /// CoverageRules.ParkedRefused.
            /// </summary>
            internal static int HiddenHandBacks; // covered fish that went hidden
            internal static int ShownRechecks;   // fish shown again and re-checked
            private static float s_next;

            private static readonly AccessTools.FieldRef<Fish, bool> s_lodVisible = AccessTools.FieldRefAccess<Fish, bool>("m_lodVisible");

            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(Fish), "SetVisible", new Type[] { typeof(bool) });
            }

            private static void Prefix(Fish __instance, out bool __state)
            {
                // The LOD visibility flag is captured before SetVisible runs, so the postfix can
                // tell whether the call changed it.
                __state = __instance != null && s_lodVisible(__instance);
            }

            private static void Postfix(Fish __instance, bool visible, bool __state)
            {
                // A call that leaves m_lodVisible as it was returns here, so repeated SetVisible
                // calls with the same state cost only this check.
                if (__instance == null || s_lodVisible(__instance) == __state)
                {
                    return; // unchanged visibility: nothing to do
                }

                CoveredObject co = __instance.GetComponent<CoveredObject>();
                if (co == null)
                {
                    return;
                }

                // The counters use the visible argument, while the change test above uses the
                // field. A hide is counted only when the fish was covering. Refresh runs for every
                // change either way.
                if (!visible && co.IsCovering)
                {
                    HiddenHandBacks++;
                }
                else if (visible)
                {
                    ShownRechecks++;
                }

                co.Refresh();
                // Rate-limited accounting: every 30 seconds while fish keep changing visibility.
                float now = Time.unscaledTime;
                // Same window scheme as the stand counter: the first pass only opens a window, and
                // each later report also zeroes CoverageRules.ParkedRefused.
                if (now >= s_next)
                {
                    if (s_next > 0f && EasyBakeLog.DebugOn())
                    {
                        EasyBakeLog.Debug("[Coverage] fish 30 s: " + HiddenHandBacks + " hidden fish handed back to vanilla, "
                            + ShownRechecks + " shown again and re-checked; renderers refused for a parked LOD point "
                            + CoverageRules.ParkedRefused);
                    }
                    s_next = now + 30f;
                    HiddenHandBacks = ShownRechecks = 0;
                    CoverageRules.ParkedRefused = 0;
                }
            }
        }

        [HarmonyPatch]
        private static class TreeShake
        {
            // A shaking tree moves its transforms: hand it back to vanilla for a moment.
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(TreeBase), "RPC_Shake");
            }

            /// <summary>
            /// As a prefix, the hand-back is requested before the RPC body runs.
            /// </summary>
            private static void Prefix(TreeBase __instance)
            {
                CoveredObject co = __instance != null ? __instance.GetComponent<CoveredObject>() : null;
                if (co != null)
                {
                    // The argument passed here, 1.1, is larger than the 0.5 used for growth.
                    co.HandBackFor(1.1f);
                }
            }
        }

        // A growing tree changes its scale: hand it back before that so the draw is never stale.
        [HarmonyPatch]
        private static class TreeGrow
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(TreeBase), "RPC_Grow");
            }

            private static void Prefix(TreeBase __instance)
            {
                CoveredObject co = __instance != null ? __instance.GetComponent<CoveredObject>() : null;
                if (co != null)
                {
                    // Requested in the prefix, before the growth RPC body runs.
                    co.HandBackFor(0.5f);
                }
            }
        }

        [HarmonyPatch]
        private static class Rock5UpdateMesh
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(MineRock5), "UpdateMesh");
            }

            /// <summary>
            /// Low priority puts this postfix after postfixes of normal priority on UpdateMesh.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(MineRock5 __instance)
            {
                RefreshOf(__instance, "MineRock5.UpdateMesh");
            }
        }

        [HarmonyPatch]
        private static class RockHide
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(MineRock), "RPC_Hide");
            }

            private static void Postfix(MineRock __instance)
            {
                RefreshOf(__instance, "MineRock.RPC_Hide");
            }
        }

        [HarmonyPatch]
        private static class RockVisibility
        {
            private static MethodBase TargetMethod()
            {
                // The string must match the game method's name exactly as it is spelled there.
                return AccessTools.Method(typeof(MineRock), "UpdateVisability");
            }

            private static void Postfix(MineRock __instance)
            {
                // The reason string records this hook for the refresh.
                RefreshOf(__instance, "MineRock.UpdateVisability (every 10 s)");
            }
        }

        // A falling static piece is handed back until it has settled again.
        [HarmonyPatch]
        private static class PhysicsFall
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(StaticPhysics), "Fall");
            }

            private static void Postfix(StaticPhysics __instance)
            {
                CoveredObject co = __instance != null ? __instance.GetComponent<CoveredObject>() : null;
                // A fall parks the covered object until PhysicsSettled below calls Resume.
                if (co != null) { co.HandBackUntilResumed(); }
            }
        }

        [HarmonyPatch]
        private static class PhysicsSettled
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(StaticPhysics), "FallUpdate");
            }

            private static void Postfix(StaticPhysics __instance)
            {
                // FallUpdate runs while a piece is falling. A covered object is resumed only after
                // a pass that leaves IsFalling false, and only if it is waiting for settle.
                if (__instance == null || __instance.IsFalling)
                {
                    return;
                }

                CoveredObject co = __instance.GetComponent<CoveredObject>();
                if (co != null && co.WaitingForSettle)
                {
                    co.Resume();
                }
            }
        }

        [HarmonyPatch]
        private static class PhysicsPushUp
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(StaticPhysics), "PushUp");
            }

            private static void Postfix(StaticPhysics __instance)
            {
                // The empty-count test skips the dictionary lookup when no covered object is
                // indexed by physics. Objects are found through ByPhysics, not through
                // GetComponent.
                if (CoveredObject.ByPhysics.Count == 0 || __instance == null || !CoveredObject.ByPhysics.TryGetValue(__instance, out CoveredObject co))
                {
                    return;
                }

                if (co != null) { co.RefreshIfMoved(); }
            }
        }

        // Covered objects build their own fragments: the renderers the batch draws are not visible to
        // Unity, so the vanilla visibleOnly test would skip them.
        [HarmonyPatch(typeof(Destructible), "CreateFragments")]
        private static class DebrisForCovered
        {
            /// <summary>
            /// Shader property IDs are looked up once and zeroed on each fragment below.
            /// </summary>
            private static readonly int s_ripple = Shader.PropertyToID("_RippleDistance");
            private static readonly int s_valueNoise = Shader.PropertyToID("_ValueNoise");
            /// <summary>
            /// Reused for the six camera frustum planes, which are computed once per Build call.
            /// </summary>
            private static readonly Plane[] s_planes = new Plane[6];
            /// <summary>
            /// Scratch list of the fragment bodies, used for the push at the end and cleared after
            /// it.
            /// </summary>
            private static readonly List<Rigidbody> s_bodies = new List<Rigidbody>(8);

            /// <summary>
            /// Returning false skips the game's CreateFragments for a covering object, so its
            /// fragments come only from Build. Other objects return true, and the game's method
            /// runs as usual. A failure inside Build still returns false, so the game's method is
            /// skipped for that object.
            /// </summary>
            private static bool Prefix(GameObject rootObject, bool visibleOnly)
            {
                if (rootObject == null)
                {
                    return true;
                }

                CoveredObject co = rootObject.GetComponent<CoveredObject>();
                if (co == null || !co.IsCovering)
                {
                    return true;
                }

                try { Build(rootObject, co, visibleOnly); }
                catch (Exception e) { EasyBakeLog.Debug("[Coverage] debris for " + rootObject.name + " failed: " + e.Message); }
                return false;
            }

            private static void Build(GameObject root, CoveredObject co, bool visibleOnly)
            {
                // Without a main camera the planes are not computed, and covered renderers count
                // as not drawn when visibleOnly is set.
                Camera cam = Utils.GetMainCamera();
                if (cam != null)
                {
                    // One plane set for the whole pass.
                    GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
                }
                int effectLayer = LayerMask.NameToLayer("effect");
                s_bodies.Clear();
                foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Inactive renderers, including ones inside inactive parents, never yield a
                    // fragment.
                    if (!renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    if (visibleOnly)
                    {
                        // Unity's isVisible cannot be used for a covered renderer, so WouldBeDrawn
                        // decides against the camera and the planes. Renderers that are not
                        // covered keep the isVisible test.
                        bool drawn = co.Covers(renderer)
                            ? cam != null && co.WouldBeDrawn(renderer, cam, s_planes)
                            : renderer.isVisible;
                        if (!drawn)
                        {
                            continue;
                        }
                    }

                    MeshFilter mf = renderer.GetComponent<MeshFilter>();
                    if (mf == null)
                    {
                        continue;
                    }

                    // A filter with no mesh is logged by object name and skipped.
                    if (mf.sharedMesh == null)
                    {
                        ZLog.Log("Meshfilter missing mesh " + mf.gameObject.name);
                        continue;
                    }

                    // Each fragment copies the renderer's world pose at 90% of its world (lossy)
                    // scale, shares its mesh and materials, and gets ripple and value-noise set to
                    // 0 through MaterialMan. Its lifetime comes from the int overload of
                    // Random.Range(2, 4), which excludes the maximum, so the value is 2 or 3.
                    GameObject fragment = new GameObject { layer = effectLayer };
                    Transform t = mf.transform;
                    fragment.transform.SetPositionAndRotation(t.position, t.rotation);
                    fragment.transform.localScale = t.lossyScale * 0.9f;
                    fragment.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    fragment.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                    MaterialMan.instance.SetValue(fragment, s_ripple, 0f);
                    MaterialMan.instance.SetValue(fragment, s_valueNoise, 0f);
                    s_bodies.Add(fragment.AddComponent<Rigidbody>());
                    fragment.AddComponent<BoxCollider>();
                    fragment.AddComponent<TimedDestruction>().Trigger(UnityEngine.Random.Range(2, 4));
                }

                // When no renderer qualifies, nothing is pushed and the list is already empty.
                if (s_bodies.Count == 0)
                {
                    return;
                }

                // The mean of the fragments' world centers of mass. Each fragment gets a velocity
                // change of 4 away from that mean, plus a random unit vector. For example, two
                // fragments at x=0 and x=2 give a center at x=1, so they get -4 and +4 along x. A
                // single fragment has a zero offset, so only the random term moves it.
                Vector3 center = Vector3.zero;
                foreach (Rigidbody body in s_bodies)
                {
                    center += body.worldCenterOfMass;
                }

                center /= s_bodies.Count;
                foreach (Rigidbody body in s_bodies)
                {
                    body.AddForce((body.worldCenterOfMass - center).normalized * 4f + UnityEngine.Random.onUnitSphere, ForceMode.VelocityChange);
                }

                // Cleared so the static list holds no references to the fragment bodies after the
                // pass.
                s_bodies.Clear();
            }
        }

        // Per-object looks: a covered object whose own MaterialMan block sets a property its materials read
        // is held on its vanilla renderers, and released once the block no longer sets one.
        [HarmonyPatch]
        private static class PerObjectLookWatch
        {
            /// <summary>
            /// f_renderers and f_properties are filled in TargetMethod, which runs before any
            /// postfix call. f_blocks is filled lazily by LookSetOn.
            /// </summary>
            private static FieldInfo f_renderers;
            private static FieldInfo f_properties;
            private static FieldInfo f_blocks;

            private static MethodBase TargetMethod()
            {
                // PropertyContainer is a nested type of MaterialMan and is reached only through
                // reflection, so the postfix below takes its instance as object.
                Type container = AccessTools.Inner(typeof(MaterialMan), "PropertyContainer");
                f_renderers = AccessTools.Field(container, "m_assignedRenderers");
                f_properties = AccessTools.Field(container, "m_shaderProperties");
                return AccessTools.Method(container, "UpdateBlock");
            }

            private static void Postfix(object __instance)
            {
                // With no live covered objects, block updates return at once.
                if (CoveredObject.Live.Count == 0)
                {
                    return;
                }

                try
                {
                    CoveredObject co = OwnerOf(f_renderers?.GetValue(__instance) as IList);
                    // Only objects that are covering or held for a look are checked. The owner is
                    // found from the block's first non-null assigned renderer.
                    if (co == null || (!co.IsCovering && !co.LookHeld))
                    {
                        return;
                    }

                    IDictionary props = f_properties?.GetValue(__instance) as IDictionary;
                    if (props == null)
                    {
                        return;
                    }

                    int property = 0;
                    bool read = false;
                    // The scan stops at the first property key that any material seen by this
                    // object reads. That property ID is the one counted below.
                    foreach (object key in props.Keys)
                    {
                        if (key is int id && co.AnySeenMaterialReads(id))
                        {
                            read = true;
                            property = id;
                            break;
                        }
                    }

                    // A covering object with a read property is held and counted by property ID. A
                    // held object whose block no longer sets a read property is released. A held
                    // object that is still read, or a covering one that is not read, is left as it
                    // is.
                    if (read && co.IsCovering)
                    {
                        CoveredObject.HandBacksByProperty.TryGetValue(property, out int count);
                        CoveredObject.HandBacksByProperty[property] = count + 1;
                        co.HoldForLook();
                    }
                    else if (!read && co.LookHeld)
                    {
                        co.ReleaseLookHold();
                    }
                }
                catch (Exception e)
                {
                    EasyBakeLog.Debug("[Coverage] per-object look check skipped: " + e.Message);
                }
            }

            /// <summary>
            /// Returns true as soon as any property set in the object's MaterialMan block is
            /// present on one of the given materials. Null materials are skipped. A missing object,
            /// manager, block or property table, or an empty one, gives false. materials itself
            /// must not be null.
            /// </summary>
            internal static bool LookSetOn(GameObject go, List<Material> materials)
            {
                if (go == null || MaterialMan.instance == null)
                {
                    return false;
                }

                // Looked up once on first use and reused on later calls.
                if (f_blocks == null)
                {
                    f_blocks = AccessTools.Field(typeof(MaterialMan), "m_blocks");
                }

                IDictionary blocks = f_blocks?.GetValue(MaterialMan.instance) as IDictionary;
                if (blocks == null)
                {
                    return false;
                }

                // MaterialMan's blocks are read by the game object's instance ID.
                int id = go.GetInstanceID();
                if (!blocks.Contains(id))
                {
                    return false;
                }

                // This reuses the PropertyContainer field that TargetMethod resolved. If that
                // field is null, props is null and the method returns false.
                IDictionary props = f_properties?.GetValue(blocks[id]) as IDictionary;
                if (props == null || props.Count == 0)
                {
                    return false;
                }

                foreach (object key in props.Keys)
                {
                    if (!(key is int id2))
                    {
                        continue;
                    }

                    for (int i = 0; i < materials.Count; i++)
                    {
                        if (materials[i] != null && materials[i].HasProperty(id2))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Only the first non-null renderer in the list is used. Its nearest CoveredObject in
            /// the parent chain is the owner, or null if there is none.
            /// </summary>
            private static CoveredObject OwnerOf(IList renderers)
            {
                if (renderers == null)
                {
                    return null;
                }

                for (int i = 0; i < renderers.Count; i++)
                {
                    Renderer renderer = renderers[i] as Renderer;
                    if (renderer != null)
                    {
                        return renderer.GetComponentInParent<CoveredObject>();
                    }
                }

                return null;
            }
        }
    }
}
