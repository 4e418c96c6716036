using System.Collections.Generic;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia
{
    // The rain hider: while it rains and the player is inside (WetOverride's shelter rule), the
    // rain particle renderers under the environment manager are switched off, so rain does not
    // fall through roofs; they come back when the player steps out, the rain stops, or EBM hands
    // its changes back.
    internal static class ShelterRain
    {
        private static readonly List<Renderer> s_hidden = new List<Renderer>();
        private static float s_next;
        private static string s_why = "not run yet";

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < s_next) return;
            s_next = now + 0.5f;
            EnvMan env = EnvMan.instance;
            bool hide = env != null && Player.m_localPlayer != null && WetOverride.Raining && WetOverride.Inside;
            s_why = env == null ? "no EnvMan" : Player.m_localPlayer == null ? "no local player"
                : !WetOverride.Raining ? "not raining" : !WetOverride.Inside ? "player outside" : "player inside: rain hidden";
            if (!hide) { HandBack(); return; }
            foreach (Renderer r in env.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled || r.gameObject.name.IndexOf("rain", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                r.enabled = false;
                s_hidden.Add(r);
            }
        }

        // Every hidden rain renderer is shown again.
        internal static void HandBack()
        {
            foreach (Renderer r in s_hidden) if (r != null) r.enabled = true;
            s_hidden.Clear();
        }

        internal static string Summary()
        {
            return "rain hider: " + s_why + ", " + s_hidden.Count + " rain renderer(s) hidden";
        }
    }
}
