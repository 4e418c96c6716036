using System.Collections.Generic;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia
{
    // Turns ZSyncTransform off on player-built pieces that never move. Only pieces with no parent,
    // no non-kinematic rigidbody and nothing animated or interactable are taken; stations and
    // fixtures too when ZSyncStaticSkipFixtures is on. The verdict is kept per prefab.
    internal static class StaticPieceZSyncSkip
    {
        // Components that move, open or carry things: never touched.
        private static readonly HashSet<string> s_unsafe = new HashSet<string>
        {
            "Door", "Container", "Ship", "Vagon", "MineRock", "MineRock5", "Pickable", "ItemStand", "ArmorStand",
            "Switch", "ShieldGenerator", "Catapult", "Turret", "Destructible", "Character", "Smoke"
        };
        // Stations and fixtures: taken only with ZSyncStaticSkipFixtures.
        private static readonly HashSet<string> s_fixtures = new HashSet<string>
        {
            "Sign", "Smelter", "CookingStation", "Fermenter", "Beehive", "TeleportWorld", "Fireplace", "CraftingStation",
            "PrivateArea", "Bed"
        };
        private static readonly Dictionary<string, bool> s_eligible = new Dictionary<string, bool>();
        private static readonly List<ZSyncTransform> s_disabled = new List<ZSyncTransform>();
        private static float s_nextReport;

        internal static void TryDisable(GameObject go)
        {
            if (go == null || !BelriNiaPlugin.ZSyncStaticSkipEnabled.Value) return;
            ZSyncTransform sync = go.GetComponent<ZSyncTransform>();
            if (sync == null || !sync.enabled || go.transform.parent != null || go.GetComponent<Piece>() == null) return;
            string prefab = Utils.GetPrefabName(go);
            bool ok;
            if (!s_eligible.TryGetValue(prefab, out ok)) s_eligible[prefab] = ok = Judge(go);
            if (!ok) return;
            sync.enabled = false;
            s_disabled.Add(sync);
        }

        private static bool Judge(GameObject go)
        {
            bool fixtures = BelriNiaPlugin.ZSyncStaticSkipFixtures.Value;
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) if (!rb.isKinematic) return false;
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                string n = b != null ? b.GetType().Name : "";
                if (s_unsafe.Contains(n) || (!fixtures && s_fixtures.Contains(n))) return false;
            }
            return true;
        }

        // Hands every skipped piece its sync back and forgets the verdicts.
        internal static void Reset()
        {
            foreach (ZSyncTransform s in s_disabled) if (s != null) s.enabled = true;
            s_disabled.Clear();
            s_eligible.Clear();
        }

        // Judges the pieces already loaded.
        internal static void Rejudge()
        {
            foreach (Piece p in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)) if (p != null) TryDisable(p.gameObject);
        }

        internal static void KeyChanged()
        {
            if (BelriNiaPlugin.ZSyncStaticSkipEnabled.Value) Rejudge(); else Reset();
        }

        internal static void MaybeReport()
        {
            float now = Time.unscaledTime;
            if (!BelriNiaPlugin.ZSyncStaticSkipVerbose.Value || now < s_nextReport) return;
            s_nextReport = now + 60f;
            s_disabled.RemoveAll(s => s == null);
            int eligible = 0;
            foreach (bool ok in s_eligible.Values) if (ok) eligible++;
            EasyBakeLog.Debug($"[ZSyncSkip] {s_disabled.Count} static piece(s) with ZSync off; {s_eligible.Count} prefab(s) judged, {eligible} eligible");
        }
    }

    // Stops the remote lerp of dropped items and fish that lie still: a slow sweep turns the
    // ZSyncTransform off once the object sits where its ZDO says and the ZDO did not move since
    // the last sweep, and back on the moment the ZDO moves. Owned, parented and piece objects are
    // never touched.
    internal static class RemoteItemZSyncSkip
    {
        private const float SweepSeconds = 1f, Settled = 0.01f;

        private sealed class Watched
        {
            public ZSyncTransform Sync;
            public ZNetView View;
            public Vector3 Last;
            public bool Off;
        }

        private static readonly List<Watched> s_watch = new List<Watched>();
        private static float s_nextSweep;

        internal static void Consider(GameObject go)
        {
            if (go == null || !BelriNiaPlugin.RemoteItemZSyncSkipEnabled.Value || go.transform.parent != null) return;
            if (go.GetComponent<Piece>() != null || (go.GetComponent<ItemDrop>() == null && go.GetComponent<Fish>() == null)) return;
            ZSyncTransform sync = go.GetComponent<ZSyncTransform>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (sync == null || view == null) return;
            foreach (Watched w in s_watch) if (w.Sync == sync) return;
            s_watch.Add(new Watched { Sync = sync, View = view, Last = new Vector3(float.NaN, 0f, 0f) });
        }

        internal static void ConsiderLoaded()
        {
            foreach (ItemDrop i in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) if (i != null) Consider(i.gameObject);
            foreach (Fish f in Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)) if (f != null) Consider(f.gameObject);
        }

        internal static void Tick()
        {
            if (!BelriNiaPlugin.RemoteItemZSyncSkipEnabled.Value) { if (s_watch.Count > 0) Reset(); return; }
            float now = Time.unscaledTime;
            if (now < s_nextSweep) return;
            s_nextSweep = now + SweepSeconds;
            for (int i = s_watch.Count - 1; i >= 0; i--)
            {
                Watched w = s_watch[i];
                ZDO zdo = w.View != null ? w.View.GetZDO() : null;
                if (w.Sync == null || zdo == null) { s_watch.RemoveAt(i); continue; }
                Vector3 at = zdo.GetPosition();
                bool zdoStill = (at - w.Last).sqrMagnitude <= Settled * Settled;
                w.Last = at;
                if (zdo.IsOwner() || !zdoStill)
                {
                    if (w.Off) { w.Sync.enabled = true; w.Off = false; }
                    continue;
                }
                if (!w.Off && (w.Sync.transform.position - at).sqrMagnitude <= Settled * Settled)
                {
                    w.Sync.enabled = false;
                    w.Off = true;
                }
            }
        }

        // Every skipped object gets its sync back.
        internal static void Reset()
        {
            foreach (Watched w in s_watch) if (w.Off && w.Sync != null) w.Sync.enabled = true;
            s_watch.Clear();
        }
    }
}
