/*
 * Adds a console command that moves the local player far away and back several times, so nearby
 * zones unload and reload, and logs each round. Register creates the command, which starts the Run
 * coroutine on the player; Run calls WaitLeg after each teleport. The static s_running flag blocks
 * a second run while one is active.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelriNia.EasyBake
{
    // CONSOLE COMMAND ebm_unload_test [rounds]: teleport 1500 m away (20+ displayed zones
    // unload) and back, each leg followed by a settle, with trace steps per leg.
    internal static class UnloadStressTest
    {
        private const string Tag = "[ebm_unload_test]";

        private const float Away = 1500f;
        private const float LegTimeout = 40f;
        private const float Settle = 6f;

        private static bool s_running;

        internal static void Register()
        {
            new Terminal.ConsoleCommand("ebm_unload_test", "[rounds] - BelriNia: teleport 1500 m away and back (default 10 rounds) to unload 20+ zones each leg; traced",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Rounds default to 10; a parsed value is clamped to 1 to 100, so 0 runs one
                    // round and 500 runs 100, and text that does not parse keeps the default.
                    int rounds = 10;
                    int r;
                    if (args.Length > 1 && int.TryParse(args[1], out r))
                        rounds = Mathf.Clamp(r, 1, 100);
                    Player me = Player.m_localPlayer;
                    if (me == null || s_running)
                    {
                        args.Context?.AddString(Tag + " SKIP: no local player, or already running");
                        return;
                    }
                    me.StartCoroutine(Run(me, rounds));
                }, true);
        }

        private static IEnumerator Run(Player me, int rounds)
        {
            s_running = true;
            Vector3 home = me.transform.position;
            Quaternion rot = me.transform.rotation;
            float started = Time.realtimeSinceStartup;
            EasyBakeLog.Debug(Tag + " BEGIN " + "1.2.532" + ": " + rounds + " rounds of "
                + Away.ToString("0") + " m away and back from (" + home.x.ToString("0") + "," + home.z.ToString("0") + ")");
            int done = 0;
            for (int i = 0; i < rounds; i++)
            {
                // Alternates between +x and -x each round and always goes 750 along +z: round 0
                // targets home + (1500, 0, 750), round 1 home + (-1500, 0, 750).
                Vector3 far = home + new Vector3((i & 1) == 0 ? Away : -Away, 0f, Away * 0.5f);
                // Terrain height at the target, raised to at least 31, plus 2; without a world
                // generator the home height is used.
                float y = WorldGenerator.instance != null ? Mathf.Max(WorldGenerator.instance.GetHeight(far.x, far.z), 31f) + 2f : home.y;
                EbmTrace.Step("unload test leg away", i, "(" + far.x.ToString("0") + "," + far.z.ToString("0") + ")");
                me.TeleportTo(new Vector3(far.x, y, far.z), rot, true);
                yield return WaitLeg(me);
                EbmTrace.Step("unload test leg home", i, "(" + home.x.ToString("0") + "," + home.z.ToString("0") + ")");
                me.TeleportTo(home, rot, true);
                yield return WaitLeg(me);
                done++;
                EasyBakeLog.Debug(Tag + " round " + (i + 1) + "/" + rounds + " done");
            }
            EasyBakeLog.Debug(Tag + " END PASS: " + done + " rounds, no crash, " + (Time.realtimeSinceStartup - started).ToString("0") + " s");
            s_running = false;
        }

        // Waits for the teleport to finish (bounded by a timeout), then a settle.
        private static IEnumerator WaitLeg(Player me)
        {
            // The timeout starts before the half-second pause, so the pause counts toward the 40 s
            // limit, and the loop also ends once the player is gone; the 6 s settle then always
            // runs. Both waits use scaled game time.
            float until = Time.time + LegTimeout;
            yield return new WaitForSeconds(0.5f);
            while (Time.time < until && me != null && me.IsTeleporting())
                yield return null;
            yield return new WaitForSeconds(Settle);
        }
    }
}
