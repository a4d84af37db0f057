/*
 * Watches player positions on the server and force-sends a player's existing network record when
 * it moves 64 m or more between samples. Install hooks Poll after ZNet.Update and OnNetDestroy
 * before ZNet.OnDestroy. Every 0.25 s of unscaled time, Poll clears the seen set, runs Track for
 * each ready peer's character and for the local player, then Prune drops stored positions whose
 * IDs were not sampled in that pass. The collections, server and manager fields are shared state
 * that Shutdown resets together.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TeltaRia
{
    /// <summary>
    /// Server-side portal observer relay. After a large position jump of a player, the existing
    /// player record is force-sent so observers at the destination get a fresh update.
    /// It never creates objects.
    /// </summary>
    public static class PortalObserverSync
    {
        /// <summary>
        /// Last sampled position per player record; an entry survives only while its ID is seen in
        /// every poll.
        /// </summary>
        private static readonly Dictionary<ZDOID, Vector3> positions = new Dictionary<ZDOID, Vector3>();
        /// <summary>
        /// IDs handled in the current poll; stops Track from handling an ID twice in one pass and
        /// tells Prune which positions to keep.
        /// </summary>
        private static readonly HashSet<ZDOID> seen = new HashSet<ZDOID>();
        private static readonly List<ZDOID> stale = new List<ZDOID>();
        private static ZNet server;
        private static ZDOMan manager;
        private static float nextPoll;
        /// <summary>
        /// Set after an exception in a poll and cleared only by Shutdown, which also runs when Poll
        /// binds to a new ZNet or ZDOMan instance.
        /// </summary>
        private static bool faulted;
        private static int queued;

        public static void Install(Harmony harmony)
        {
            // A failed patch is logged and swallowed, leaving the relay inactive.
            try
            {
                harmony.Patch(AccessTools.Method(typeof(ZNet), "Update"), null,
                    new HarmonyMethod(typeof(PortalObserverSync), "Poll"), null);
                harmony.Patch(AccessTools.Method(typeof(ZNet), "OnDestroy"),
                    new HarmonyMethod(typeof(PortalObserverSync), "OnNetDestroy"), null);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[RHPortalSync] Observer relay hook unavailable: " + error.GetType().Name);
            }
        }

        public static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
                && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }

        public static bool LargeJump(Vector3 from, Vector3 to)
        {
            // Compares the squared distance with 64² = 4096 to avoid a square root. Example:
            // (0,0,0) to (40,0,50) gives 1600 + 2500 = 4100, a jump; (40,0,48) gives 3904, not a
            // jump.
            return Finite(from) && Finite(to) && (to - from).sqrMagnitude >= 64f * 64f;
        }

        public static bool Observe(ZDOID id, Vector3 position)
        {
            // Rejected IDs are not added to seen, so any position stored for them is pruned at the
            // end of this pass.
            if (id.IsNone() || !Finite(position))
            {
                return false;
            }
            Vector3 previous;
            // The first sample of an ID has no previous value, so it only records the position and
            // reports no jump.
            bool jumped = positions.TryGetValue(id, out previous) && LargeJump(previous, position);
            positions[id] = position;
            seen.Add(id);
            return jumped;
        }

        public static void Prune()
        {
            stale.Clear();
            // Removal goes through the stale list because the dictionary can't be changed while
            // its keys are enumerated.
            foreach (ZDOID id in positions.Keys)
            {
                if (!seen.Contains(id))
                {
                    stale.Add(id);
                }
            }
            for (int i = 0; i < stale.Count; i++)
            {
                positions.Remove(stale[i]);
            }
            stale.Clear();
        }

        public static void Track(ZDOID id)
        {
            if (id.IsNone() || seen.Contains(id))
            {
                return;
            }
            ZDO zdo = manager.GetZDO(id);
            // A missing record leaves the ID unmarked, so its old position is pruned and the next
            // sample starts fresh.
            if (zdo == null)
            {
                return;
            }
            Vector3 position = zdo.GetPosition();
            if (!Observe(id, position))
            {
                return;
            }
            // Resends the record that already exists; no object is created.
            manager.ForceSendZDO(id);
            queued++;
            Debug.Log("[RHPortalSync] Queued player position refresh after large jump. player_zdo=" +
                id.ToString() + " total=" + queued.ToString());
        }

        public static void Poll(ZNet __instance)
        {
            if (__instance == null || !__instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }
            // A different instance means a new session, so all cached state, including faulted, is
            // reset before binding.
            if (server != __instance || manager != ZDOMan.instance)
            {
                Shutdown();
                server = __instance;
                manager = ZDOMan.instance;
                Debug.Log("[RHPortalSync] Server observer relay active. Interval=0.25s jump=64m; existing player records only.");
            }
            if (faulted)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now < nextPoll)
            {
                return;
            }
            nextPoll = now + 0.25f;
            try
            {
                // Must be cleared before tracking so Prune keeps only IDs sampled in this pass.
                seen.Clear();
                List<ZNetPeer> peers = __instance.GetPeers();
                for (int i = 0; i < peers.Count; i++)
                {
                    if (peers[i] != null && peers[i].IsReady())
                    {
                        Track(peers[i].m_characterID);
                    }
                }
                // If the local player's ID was already tracked through a peer, Track's seen check
                // skips it.
                if (Player.m_localPlayer != null)
                {
                    ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        Track(view.GetZDO().m_uid);
                    }
                }
                Prune();
            }
            catch (Exception error)
            {
                // Any exception stops polling until the next Shutdown.
                faulted = true;
                Debug.LogWarning("[RHPortalSync] Observer relay stopped until restart after " +
                    error.GetType().Name + ". Native networking remains active.");
            }
        }

        public static void OnNetDestroy(ZNet __instance)
        {
            // Resets only when the destroyed ZNet is the bound one.
            if (server == __instance)
            {
                Shutdown();
            }
        }

        public static void Shutdown()
        {
            positions.Clear();
            seen.Clear();
            stale.Clear();
            server = null;
            manager = null;
            nextPoll = 0f;
            faulted = false;
            queued = 0;
        }
    }
}
