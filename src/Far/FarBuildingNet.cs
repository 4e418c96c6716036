using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    // Clients do not have the whole world loaded, so they ask, for the area around them, and the server answers
    // only zones whose digest differs from what the client already has, plus any zone the client names that the
    // server no longer holds. Replies are packaged, sent a little apart and capped per batch, because a freshly
    // joined client may ask for thousands of zones and nobody's socket should carry it in one go.
    internal static class FarBuildingNet
    {
        private const string RpcAsk = "GalreLio_FarBuildingsAsk";
        private const string RpcZones = "GalreLio_FarBuildingsZones";
        private const int Version = 1;
        private const int MaxAskZones = 8192;
        private const int MaxReplyZones = 512;
        private const int PackageBytes = 60 * 1024;
        // The most one answer may send a client; past it the rest of that answer's queue is dropped.
        private const int MaxBytesPerAsk = 4 * 1024 * 1024;
        private const float AskEvery = 30f;
        // The same client asking twice within this is ignored: it would only resend work already being done.
        private const float AskMinGapPerPeer = 10f;
        private const float SendGap = 0.25f;

        private static ZRoutedRpc s_registeredOn;
        private static float s_nextAsk;
        private static Vector3 s_askedAt = new Vector3(float.MaxValue, 0f, 0f);
        private static float s_nextSend;
        private static readonly System.Func<ZRoutedRpc, long> s_serverPeerId =
            AccessTools.MethodDelegate<System.Func<ZRoutedRpc, long>>(
                AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
        private static readonly Dictionary<long, float> s_lastAsk = new Dictionary<long, float>();
        private static readonly Dictionary<long, Queue<Vector2s>> s_outbox = new Dictionary<long, Queue<Vector2s>>();
        private static readonly Dictionary<long, int> s_sentBytes = new Dictionary<long, int>();
        private static bool s_loggedAnswering;
        private static bool s_loggedReceiving;
        private static string s_lastReceiveState;

        private static long ServerPeerId() { return s_serverPeerId(ZRoutedRpc.instance); }

        // How far out a client will aim its own buildable query. Until the first answer says what reach the
        // server uses, a client assumes a generous one.
        internal const float UnknownServerReach = 5000f;
        private static float s_serverReach = -1f;
        internal static bool CapsReach(out float cap)
        {
            cap = 0f;
            if (ZNet.instance == null || ZNet.instance.IsServer() || !FarBuildings.Enabled || !FarBuildings.ClientAsks)
                return false;
            cap = s_serverReach > 0f ? s_serverReach : UnknownServerReach;
            return true;
        }

        // A player leaving the server it was on has to forget its reach, or the next one starts from the last's.
        internal static void ForgetServer()
        {
            s_serverReach = -1f;
        }

        internal static void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null) return;
            if (!ReferenceEquals(s_registeredOn, rpc))
            {
                s_registeredOn = rpc;
                rpc.Register<ZPackage>(RpcAsk, OnAsk);
                rpc.Register<ZPackage>(RpcZones, OnZones);
                s_lastAsk.Clear();
                s_outbox.Clear();
                s_sentBytes.Clear();
                // A fresh connection is a fresh server: whatever reach the last one asked is no warrant for this one.
                s_serverReach = -1f;
            }
            if (ZNet.instance.IsServer())
            {
                if (FarBuildings.ServerSends) Flush();
                return;
            }
            if (!FarBuildings.ClientAsks || !FarRunner.Client) return;

            Vector3 here = ZNet.instance.GetReferencePosition();
            // Asks again once AskEvery has passed or the player has moved 256 m or more since the
            // last ask. On the first call s_nextAsk is 0 and s_askedAt is float.MaxValue away, so
            // the first ask goes out at once.
            if (Time.unscaledTime < s_nextAsk && (here - s_askedAt).sqrMagnitude < 256f * 256f) return;
            s_nextAsk = Time.unscaledTime + AskEvery;
            s_askedAt = here;
            Ask(here);
        }

        private static void Ask(Vector3 here)
        {
            ZPackage pkg = new ZPackage();
            // What the client already has, and whose digest it holds, for the zones near here.
            List<FarZone> near = new List<FarZone>();
            float reach = FarBuildings.Reach;
            foreach (FarZone zone in FarBuildingDigest.Zones.Values)
            {
                Vector3 zp = ZoneSystem.GetZonePos(zone.Zone);
                if (new Vector2(zp.x - here.x, zp.z - here.z).sqrMagnitude > reach * reach) continue;
                near.Add(zone);
                // Stops at the server's own MaxAskZones limit, because a longer list makes the
                // server drop the whole ask.
                if (near.Count >= MaxAskZones) break;
            }
            pkg.Write(Version);
            pkg.Write(near.Count);
            foreach (FarZone zone in near)
            {
                pkg.Write((int)zone.Zone.x);
                pkg.Write((int)zone.Zone.y);
                // The unsigned digest travels as the bit pattern of a long, and the server casts
                // it back.
                pkg.Write((long)zone.Print);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcAsk, pkg);
            EasyBakeLog.Debug($"[FarBuildings] asked the server for far bases ({near.Count} zone(s) known within {reach:0} m).");
        }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || !FarBuildings.ServerSends) return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return;
                // The time is recorded before the package is checked, so a malformed ask still
                // uses up the peer's gap.
                if (s_lastAsk.TryGetValue(sender, out float last) && Time.unscaledTime - last < AskMinGapPerPeer) return;
                s_lastAsk[sender] = Time.unscaledTime;

                // Each entry is 16 bytes (int, int, long), so a full ask of 8192 entries is 131072
                // bytes before its header. Anything much larger is refused unread.
                if (pkg == null || pkg.Size() > 131088) return;
                if (pkg.ReadInt() != Version) return;
                int n = pkg.ReadInt();
                if (n < 0 || n > MaxAskZones) return;
                Dictionary<Vector2s, ulong> have = new Dictionary<Vector2s, ulong>(n);
                for (int i = 0; i < n; i++)
                {
                    int zx = pkg.ReadInt(), zy = pkg.ReadInt();
                    ulong print = (ulong)pkg.ReadLong();
                    // One bad coordinate drops the whole ask. Nothing is queued, and any queue
                    // already pending for this peer keeps going.
                    if (System.Math.Abs(zx) > 160 || System.Math.Abs(zy) > 160) return;
                    have[new Vector2s(zx, zy)] = print;
                }

                // Everything we have within reach of the client that it lacks or holds an older digest of.
                float reach = FarBuildings.Reach;
                Vector3 at = peer.m_refPos;
                Queue<Vector2s> queue = new Queue<Vector2s>();
                foreach (FarZone zone in FarBuildingDigest.Zones.Values)
                {
                    Vector3 zp = ZoneSystem.GetZonePos(zone.Zone);
                    if (new Vector2(zp.x - at.x, zp.z - at.z).sqrMagnitude > reach * reach) continue;
                    // Matched zones leave `have` either way, so what remains afterwards is only
                    // what the client named and this loop did not reach.
                    if (have.TryGetValue(zone.Zone, out ulong print) && print == zone.Print) { have.Remove(zone.Zone); continue; }
                    have.Remove(zone.Zone);
                    queue.Enqueue(zone.Zone);
                }
                // What the client names that we no longer have still needs to hear so: it is sent as an empty zone.
                foreach (Vector2s leftover in have.Keys) queue.Enqueue(leftover);

                // A new ask replaces any unfinished queue for this peer and restarts its byte
                // budget.
                s_outbox[sender] = queue;
                s_sentBytes[sender] = 0;
                if (!s_loggedAnswering)
                {
                    s_loggedAnswering = true;
                    EasyBakeLog.Info("[FarBuildings] answering clients' far-base requests (changed zones only).");
                }
                EasyBakeLog.Debug($"[FarBuildings] {peer.m_playerName}: {queue.Count} zone(s) to send.");
            }
            catch (System.Exception e) { EasyBakeLog.Debug($"[FarBuildings] bad far-base ask from {sender}: {e.Message}"); }
        }

        private static void Flush()
        {
            if (s_outbox.Count == 0 || Time.unscaledTime < s_nextSend) return;
            // Each peer gets at most one batch per SendGap. At 0.25 s and 60 KiB, that is about
            // 240 KiB a second per peer.
            s_nextSend = Time.unscaledTime + SendGap;
            // Finished, departed or over-budget peers are removed after the loop, because the
            // dictionary cannot change while it is enumerated.
            List<long> done = new List<long>();
            foreach (KeyValuePair<long, Queue<Vector2s>> entry in s_outbox)
            {
                long peer = entry.Key;
                Queue<Vector2s> queue = entry.Value;
                // The budget is only checked before a batch, so the last batch can carry a peer up
                // to one package past MaxBytesPerAsk.
                if (ZNet.instance.GetPeer(peer) == null || queue.Count == 0 || s_sentBytes[peer] >= MaxBytesPerAsk) { done.Add(peer); continue; }

                ZPackage pkg = new ZPackage();
                List<KeyValuePair<Vector2s, byte[]>> chosen = new List<KeyValuePair<Vector2s, byte[]>>();
                int size = 0;
                while (queue.Count > 0 && chosen.Count < MaxReplyZones)
                {
                    Vector2s zone = queue.Peek();
                    // Zones are serialized at send time, so the client gets the current digest. A
                    // zone dropped since the ask goes out empty and clears on the client.
                    byte[] data = FarBuildingDigest.Zones.TryGetValue(zone, out FarZone found) ? FarBuildingDigest.Serialize(found.Pieces, found.Print) : new byte[0];
                    // The first zone is always taken, so a single zone larger than PackageBytes
                    // still goes out instead of stalling the queue. A zone that does not fit stays
                    // at the head for the next batch.
                    if (chosen.Count > 0 && size + data.Length > PackageBytes) break;
                    queue.Dequeue();
                    chosen.Add(new KeyValuePair<Vector2s, byte[]>(zone, data));
                    // The extra 12 counts each zone's header on top of its bytes.
                    size += data.Length + 12;
                }
                pkg.Write(Version);
                pkg.Write(chosen.Count);
                foreach (KeyValuePair<Vector2s, byte[]> zone in chosen)
                {
                    pkg.Write((int)zone.Key.x);
                    pkg.Write((int)zone.Key.y);
                    pkg.Write(zone.Value);
                }
                // The server's own reach, so the client can cap its query to it.
                pkg.Write(FarBuildings.Reach);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcZones, pkg);
                s_sentBytes[peer] += size;
            }
            foreach (long peer in done) { s_outbox.Remove(peer); s_sentBytes.Remove(peer); }
        }

        private static void OnZones(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || ZNet.instance.IsServer() || !FarBuildings.ClientAsks) return;
                // Only answers routed from the server are accepted.
                if (sender != ServerPeerId()) return;
                if (pkg == null || pkg.Size() > 606976) return;
                if (pkg.ReadInt() != Version) return;
                int n = pkg.ReadInt();
                if (n < 0 || n > MaxReplyZones) return;
                int applied = 0, skipped = 0, rejected = 0;
                string why = null;
                for (int i = 0; i < n; i++)
                {
                    int zx = pkg.ReadInt(), zy = pkg.ReadInt();
                    byte[] data = pkg.ReadByteArray();
                    // An out-of-range coordinate abandons the rest of the package, including the
                    // reach. Zones already applied stay applied.
                    if (System.Math.Abs(zx) > 160 || System.Math.Abs(zy) > 160) return;
                    Vector2s zone = new Vector2s(zx, zy);
                    // A zone this client has loaded itself: its own scan covers it, so the server's digest is skipped.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(zone)) { skipped++; continue; }
                    // Empty data means the server holds nothing there, so the zone is cleared
                    // here.
                    if (data == null || data.Length == 0) { FarBuildingDigest.Apply(zone, new FarPiece[0], true, false); applied++; continue; }
                    FarPiece[] pieces = FarBuildingDigest.Deserialize(data, zone, out ulong print);
                    if (pieces == null) { rejected++; why = FarBuildingDigest.LastReject; continue; }
                    FarBuildingDigest.Apply(zone, pieces, true, false);
                    applied++;
                }
                // The server's reach, written after the zones.
                if (pkg.GetPos() + 4 <= pkg.Size())
                {
                    float sent = pkg.ReadSingle();
                    if (sent > 0f && sent <= 20000f && !Mathf.Approximately(sent, s_serverReach))
                    {
                        s_serverReach = sent;
                        EasyBakeLog.Info($"[FarBuildings] the server sends far bases out to {sent:0} m");
                    }
                }
                if (!s_loggedReceiving)
                {
                    s_loggedReceiving = true;
                    EasyBakeLog.Info("[FarBuildings] receiving far bases from the server.");
                }
                string msg = $"[FarBuildings] server sent {n} zone(s), {applied} applied" + (skipped > 0 ? $", {skipped} loaded here (our own scan has them)" : "") + (rejected > 0 ? $", {rejected} rejected (last: {why ?? "?"})" : "") + ".";
                string state = rejected > 0 ? "rejecting: " + (why ?? "?") : applied > 0 ? "applying" : "nothing to apply";
                // Logs at Info only when the receive state changes, to keep steady traffic out of
                // the log.
                if (state != s_lastReceiveState) { s_lastReceiveState = state; EasyBakeLog.Info(msg + " (receive state: " + state + ")"); }
                else EasyBakeLog.Debug(msg);
            }
            catch (System.Exception e) { EasyBakeLog.Debug("[FarBuildings] bad far-base list from the server: " + e.Message); }
        }
    }
}
