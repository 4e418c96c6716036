using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Which pieces cannot take damage: negative health, or every damage type Immune. Their vanilla wear and
    // cover work is wasted, so it is skipped; the verdict is kept per live piece until it is destroyed.
    internal static class InvulnerableClassifier
    {
        /// <summary>VanillaWearOnInvulnerablePieces: all-Immune pieces keep vanilla wear and support.</summary>
        internal static ConfigEntry<bool> AllImmuneWear;

        private static readonly Dictionary<WearNTear, bool> s_verdict = new Dictionary<WearNTear, bool>();
        private static readonly FieldInfo s_damages = typeof(WearNTear).GetField("m_damages", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static bool s_followSeasons;
        private static float s_nextCensus, s_nextSeason;
        private static int w_judged, w_skipped;

        /// <summary>Negative health, or a damage table whose every entry is Immune.</summary>
        internal static bool IsInvulnerable(WearNTear wnt)
        {
            if (wnt == null) return false;
            if (wnt.m_health < 0f) return true;
            return AllImmune(wnt);
        }

        private static bool AllImmune(WearNTear wnt)
        {
            object mods = s_damages != null ? s_damages.GetValue(wnt) : null;
            if (mods == null) return false;
            int n = 0;
            foreach (FieldInfo f in mods.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                object v = f.GetValue(mods);
                if (v == null || v.ToString() != "Immune") return false;
                n++;
            }
            return n > 0;
        }

        /// <summary>Whether this piece's wear and cover may be skipped: invulnerable, and not an all-Immune
        /// piece while VanillaWearOnInvulnerablePieces asks for vanilla wear on those.</summary>
        internal static bool CanSkipWear(WearNTear wnt)
        {
            if (wnt == null) return false;
            if (s_verdict.TryGetValue(wnt, out bool v)) return v;
            using (EbmPatchMarkers.InvulnerableJudge.Auto())
                v = wnt.m_health < 0f || (AllImmune(wnt) && !(AllImmuneWear != null && AllImmuneWear.Value));
            s_verdict[wnt] = v;
            w_judged++;
            return v;
        }

        internal static bool WearSkipped(WearNTear wnt)
        {
            bool skip = BelriNiaPlugin.PluginEnabled.Value && BelriNiaPlugin.WearShortCircuitEnabled.Value && CanSkipWear(wnt);
            if (skip) w_skipped++;
            return skip;
        }

        internal static void Forget(WearNTear wnt)
        {
            if (wnt != null) s_verdict.Remove(wnt);
        }

        /// <summary>Seasons can change a piece's damage table: cached verdicts are judged again once a minute.</summary>
        internal static void FollowSeasons()
        {
            s_followSeasons = true;
        }

        internal static void CensusTick()
        {
            float now = Time.unscaledTime;
            if (s_followSeasons && now >= s_nextSeason)
            {
                s_nextSeason = now + 60f;
                using (EbmPatchMarkers.WearSkipSeason.Auto())
                {
                    var pieces = new List<WearNTear>(s_verdict.Keys);
                    s_verdict.Clear();
                    foreach (WearNTear w in pieces) if (w != null) CanSkipWear(w);
                }
            }
            if (now < s_nextCensus) return;
            s_nextCensus = now + 30f;
            if (BelriNiaPlugin.WearSkipCensus != null && BelriNiaPlugin.WearSkipCensus.Value && EasyBakeLog.DebugOn())
            {
                int inv = 0;
                foreach (bool b in s_verdict.Values) if (b) inv++;
                using (EbmPatchMarkers.WearSkipCensus.Auto())
                    EasyBakeLog.Debug("[WearSkip] last 30 s: " + w_judged + " piece(s) judged, " + w_skipped + " wear update(s) skipped; "
                        + inv + " of " + s_verdict.Count + " live judged piece(s) invulnerable");
            }
            w_judged = w_skipped = 0;
        }
    }
}
