/*
 * Times the phases of one local-player teleport for the log. Tick runs once per frame: the first
 * call that sees the player teleporting resets every timestamp and captures the target, later
 * calls note the first moment each milestone appears, and the first call after teleporting stops
 * passes the elapsed time to Report. Probe runs at most once per teleport, the first time the area
 * is ready but FindFloor misses. All state is static, so one teleport is tracked at a time.
 */
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Diagnostic only. From a teleport's start, each tick notes when the player was placed, when the target zone was
    // loaded, when the area became ready and when FindFloor first hit, along with the last thing that kept the area from
    // being ready. When the teleport ends, one line says which of these held it last; if the area was ready but no floor
    // was found, it also says what lies below the target.
    internal static class ArrivalTimeline
    {
        /// <summary>
        /// Field refs onto Player's private teleport fields, read each tick without patching
        /// Player.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, Vector3> s_target = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        static readonly AccessTools.FieldRef<Player, float> s_timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        static readonly AccessTools.FieldRef<Player, bool> s_distant = AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");

        /// <summary>
        /// s_on marks a teleport in progress; s_where and s_distantNow are captured once on its
        /// first frame.
        /// </summary>
        static bool s_on; static bool s_distantNow; static Vector3 s_where;
        /// <summary>
        /// Seconds since s_t0 in unscaled time; -1 means the milestone was not seen yet.
        /// </summary>
        static float s_t0, s_placed, s_zoneLoaded, s_areaReady, s_floor, s_lastTimer;
        /// <summary>
        /// Values from the most recent checked frame only, so Report describes how things stood
        /// when the fade ended.
        /// </summary>
        static bool s_lastArea, s_lastFloor;
        static string s_lastBlock, s_probe;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // With no local player, tracking stops without writing a report.
            if (p == null) { s_on = false; return; }
            bool teleporting = p.IsTeleporting();
            if (!s_on)
            {
                if (!teleporting) return;
                s_on = true; s_t0 = Time.unscaledTime;
                // -1 is the "not seen" sentinel that both Tick and Report test with < 0.
                s_placed = s_zoneLoaded = s_areaReady = s_floor = -1f; s_lastTimer = 0f;
                s_lastArea = s_lastFloor = false; s_lastBlock = s_probe = null;
                // If a field read throws, the player's current position is used and the teleport
                // is treated as distant.
                try { s_where = s_target(p); s_distantNow = s_distant(p); }
                catch { s_where = p.transform.position; s_distantNow = true; }
                // The start frame records nothing else; milestones are checked from the next tick
                // on.
                return;
            }
            float t = Time.unscaledTime - s_t0;
            // The first tick after teleporting ends writes the report, and t becomes the "fade
            // end" time.
            if (!teleporting) { Report(t); s_on = false; return; }
            try
            {
                float timer = s_timer(p); s_lastTimer = timer;
                // Placement is read from the vanilla timer passing 2 s: a timer of 2.1 seen at t =
                // 2.4 gives s_placed = 2.4. Until then nothing further is checked.
                if (s_placed < 0f && timer > 2f) s_placed = t;
                ZoneSystem zs = ZoneSystem.instance; ZNetScene sc = ZNetScene.instance;
                if (zs == null || sc == null || s_placed < 0f) return;
                if (s_zoneLoaded < 0f && zs.IsZoneLoaded(s_where)) s_zoneLoaded = t;
                s_lastArea = sc.IsAreaReady(s_where);
                if (s_lastArea) { if (s_areaReady < 0f) s_areaReady = t; }
                else
                {
                    // Rewritten on every not-ready tick, so it holds the last reason seen before
                    // the area became ready.
                    s_lastBlock = zs.IsZoneLoaded(s_where)
                        ? "objects still missing in the 3x3"
                        : "zone not loaded (a location / dungeon still spawning there)";
                }
                // Only whether a floor was hit matters; the height is discarded.
                bool f = zs.FindFloor(s_where, out float _);
                s_lastFloor = f;
                if (f) { if (s_floor < 0f) s_floor = t; }
                else if (s_lastArea && s_probe == null) s_probe = Probe(s_where);
            }
            catch (System.Exception e) { s_lastBlock = "check threw: " + e.Message; }
        }

        // When the area is ready but no floor was found: what lies below the target.
        static string Probe(Vector3 p)
        {
            // Gathers three findings below the point: the Heightmap collider's state, a downward
            // ray on all layers that ignores triggers, and the solid ground height.
            Heightmap hm = Heightmap.FindHeightmap(p);
            string h;
            if (hm == null) h = "no Heightmap at the point";
            else
            {
                MeshCollider mc = hm.GetComponent<MeshCollider>();
                h = mc == null ? "Heightmap " + hm.name + ": no MeshCollider" : "Heightmap " + hm.name
                    + ": collider " + (mc.enabled ? "on" : "OFF") + ", mesh " + (mc.sharedMesh != null ? "yes" : "NONE");
            }
            string ray = "nothing";
            // The ray starts 1 m above the target and reaches 1000 m down.
            if (Physics.Raycast(p + Vector3.up * 1f, Vector3.down, out RaycastHit rh, 1000f, -1, QueryTriggerInteraction.Ignore))
                ray = "'" + rh.collider.name + "' on layer " + LayerMask.LayerToName(rh.collider.gameObject.layer)
                    + " " + rh.distance.ToString("0.0") + " m down" + (rh.collider.transform.root.name.Contains("standins") ? " (an EBM stand-in)" : "");
            // the solid ground height, to tell whether the target lies under it
            float sh = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(p) : float.NaN;
            // The under-ground note needs the solid height to exceed the target by more than 1 m:
            // target y 30 and solid 32.5 gives it. A NaN height never compares true, so no note is
            // added.
            return "below the target: " + h + "; any-layer ray hits " + ray + "; target y "
                + p.y.ToString("0.0") + " vs solid ground " + sh.ToString("0.0")
                + (sh > p.y + 1f ? " (the target is UNDER the ground: the ray starts below the surface)" : "");
        }

        static void Report(float t)
        {
            // Turns the -1 sentinel into "never", otherwise seconds to one decimal.
            string F(float v) => v < 0f ? "never" : v.ToString("0.0") + " s";
            // Chosen in order: no floor and a vanilla timer past 15 s means the fallback; with
            // both area and floor seen, the later one held it (area ready 3.0 and floor 4.2 gives
            // "the floor check"); area alone gives "area ready"; a floor seen without the area
            // ready falls to "unknown".
            string who = s_floor < 0f && s_lastTimer > 15f ? "the 15 s floor fallback (FindFloor never hit)"
                : s_floor >= 0f && s_areaReady >= 0f ? (s_floor >= s_areaReady ? "the floor check (FindFloor)" : "area ready (" + (s_lastBlock ?? "objects / zone") + ")")
                : s_areaReady >= 0f ? "area ready"
                : "unknown (neither area ready nor a floor was seen)";
            // One line per teleport with every timestamp, the last frame's state, the verdict and
            // the probe result when one was taken.
            EasyBakeLog.Info("[Arrival] teleport to (" + s_where.x.ToString("0") + ", " + s_where.z.ToString("0") + ")"
                + (s_distantNow ? " (distant)" : "") + ": placed " + F(s_placed) + ", zone loaded " + F(s_zoneLoaded)
                + ", area ready " + F(s_areaReady) + (s_lastBlock != null ? " (last blocker before that: " + s_lastBlock + ")" : "")
                + ", floor found " + F(s_floor) + ", fade end " + t.ToString("0.0") + " s (vanilla timer " + s_lastTimer.ToString("0.0") + " s); "
                + "fade ended with area ready " + (s_lastArea ? "yes" : "no") + ", floor " + (s_lastFloor ? "yes" : "no") + " on the last checked frame; held last by " + who
                + (s_probe != null ? "; " + s_probe : ""));
        }
    }
}
