/*
 * Checks the server-side relay that watches each ready peer's character record and, when that
 * record moves 64 metres or more between two polls, force-sends it through ZDOMan, where
 * m_forceSent shows what went out. Each test builds a ZNet and a ZDOMan, then drives time with
 * EngineLoop.Step; one 0.3 s step is enough for one poll. A record must be seen on one poll before
 * a later poll can count a move as a jump. The relay must do nothing on a client, forgets players
 * missing from a poll, and stops after an exception until a new ZDOMan exists.
 */
using System.Collections.Generic;
using TeltaRia;
using UnityEngine;
using Xunit;

namespace SolvaVik.Tests
{
    public class ObserverRelayTests
    {
        /// <summary>
        /// Both are at height 30; Far is 100 m from Origin along x, well past the 64 m jump
        /// distance.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, 30f, 0f);
        private static readonly Vector3 Far = new Vector3(100f, 30f, 0f);

        /// <summary>
        /// ZNet is added while its object is inactive, so m_isServer is already set when the
        /// component wakes on SetActive(true).
        /// </summary>
        private static ZNet Server(PluginHost host, bool isServer = true)
        {
            GameObject root = host.Track(new GameObject("_NetSceneRoot"));
            root.SetActive(false);
            ZNet net = root.AddComponent<ZNet>();
            net.m_isServer = isServer;
            root.SetActive(true);
            return net;
        }

        /// <summary>
        /// Makes a record at Origin with id user:1 and a peer whose character is that record;
        /// passing ready false makes a peer that the first test shows is never relayed.
        /// </summary>
        private static ZDO Peer(ZNet net, ZDOMan records, long user, bool ready = true)
        {
            ZDO zdo = records.CreateZDO(new ZDOID(user, 1U), Origin);
            net.m_peers.Add(new ZNetPeer { m_characterID = zdo.m_uid, m_ready = ready });
            return zdo;
        }

        [Fact]
        public void ServerForceSendsAPlayerRecordOnlyAfterAPortalJump()
        {
            using (PluginHost host = new PluginHost())
            {
                ZNet net = Server(host);
                ZDOMan records = new ZDOMan();
                // Peers 1 and 2 are ready; peer 3 is not, so its 100 m move below must not be
                // sent.
                ZDO jumper = Peer(net, records, 1L), walker = Peer(net, records, 2L), waiting = Peer(net, records, 3L, false);
                // User 4's record belongs to the local player and is not added to m_peers.
                ZDO local = records.CreateZDO(new ZDOID(4L, 1U), Origin);
                GameObject player = host.Track(new GameObject("player", typeof(Player), typeof(ZNetView)));
                player.GetComponent<ZNetView>().m_zdo = local;
                Player.m_localPlayer = player.GetComponent<Player>();
                // This poll sees every record still at Origin, so nothing can be a jump yet.
                EngineLoop.Step(0.3f);
                Assert.Empty(records.m_forceSent);

                jumper.SetPosition(Far);
                walker.SetPosition(new Vector3(10f, 30f, 0f));
                waiting.SetPosition(Far);
                // A NaN coordinate is not finite, so the local record's move is not a jump (see
                // the next test).
                local.SetPosition(new Vector3(float.NaN, 30f, 0f));
                EngineLoop.Step(0.3f);
                // The second poll sees no further movement and must not send the jumper a second
                // time.
                EngineLoop.Step(0.3f);

                // Only peer 1 qualifies: the walker moved 10 m, under 64 m.
                Assert.Equal(new[] { jumper.m_uid }, records.m_forceSent);
                // The log line gives the record id as 1:1 and total=1 after this single refresh.
                Assert.Contains("[RHPortalSync] Queued player position refresh after large jump. player_zdo=1:1 total=1", host.Log);
            }
        }

        [Fact]
        public void AJumpIsSixtyFourMetresBetweenFinitePositions()
        {
            // 63.9 m is under the limit while exactly 64 m counts; (40, 40, 30) has a squared
            // length of 1600 + 1600 + 900 = 4100, above 64² = 4096, so about 64.03 m is a jump. An
            // infinite end or a NaN start is never a jump.
            Vector3 start = new Vector3(0f, 0f, 0f);
            Assert.False(PortalObserverSync.LargeJump(start, new Vector3(63.9f, 0f, 0f)));
            Assert.True(PortalObserverSync.LargeJump(start, new Vector3(0f, 0f, -64f)));
            Assert.True(PortalObserverSync.LargeJump(start, new Vector3(40f, 40f, 30f)));
            Assert.False(PortalObserverSync.LargeJump(start, new Vector3(float.PositiveInfinity, 0f, 0f)));
            Assert.False(PortalObserverSync.LargeJump(new Vector3(0f, float.NaN, 0f), Far));
        }

        [Fact]
        public void PollsComeFourTimesASecondAndForgetPlayersMissingFromOne()
        {
            using (PluginHost host = new PluginHost())
            {
                ZNet net = Server(host);
                ZDOMan records = new ZDOMan();
                ZDO traveller = Peer(net, records, 1L);
                // The first poll records the traveller at Origin.
                EngineLoop.Step(0.3f);
                List<ZNetPeer> peers = net.m_peers;
                // With no peers, the next poll drops the traveller's last position.
                net.m_peers = new List<ZNetPeer>();
                EngineLoop.Step(0.3f);
                net.m_peers = peers;
                traveller.SetPosition(Far);
                // After the 100 m move the traveller is new again, so this poll only records Far
                // and sends nothing.
                EngineLoop.Step(0.3f);
                Assert.Empty(records.m_forceSent);

                traveller.SetPosition(Origin);
                // 0.1 s after the last poll is short of the quarter-second interval, so no poll
                // runs.
                EngineLoop.Step(0.1f);
                Assert.Empty(records.m_forceSent);
                // Another 0.2 s passes the interval; the poll sees the 100 m move back to Origin
                // and sends once.
                EngineLoop.Step(0.2f);
                Assert.Single(records.m_forceSent);
            }
        }

        [Fact]
        public void RelayRunsOnlyOnAServerAndStopsAfterAnExceptionUntilANewZDOMan()
        {
            using (PluginHost host = new PluginHost())
            {
                // With m_isServer false the relay neither sends after a 100 m move nor logs that
                // it is active.
                ZNet client = Server(host, false);
                ZDOMan records = new ZDOMan();
                ZDO traveller = Peer(client, records, 1L);
                EngineLoop.Step(0.3f);
                traveller.SetPosition(Far);
                EngineLoop.Step(0.3f);
                Assert.Empty(records.m_forceSent);
                Assert.DoesNotContain("relay active", host.Log);
                Object.Destroy(client.gameObject);

                ZNet net = Server(host);
                List<ZNetPeer> peers = client.m_peers;
                // A null peer list makes the next poll throw NullReferenceException, which the
                // relay logs before stopping.
                net.m_peers = null;
                EngineLoop.Step(0.3f);
                Assert.Contains("[RHPortalSync] Observer relay stopped until restart after NullReferenceException", host.Log);
                net.m_peers = peers;
                // The traveller now moves 100 m from Far back to Origin, yet nothing is sent
                // because the relay stays stopped.
                EngineLoop.Step(0.3f);
                traveller.SetPosition(Origin);
                EngineLoop.Step(0.3f);
                Assert.Empty(records.m_forceSent);

                // A new ZDOMan restarts the relay: peer 5 is seen at Origin, then its 100 m move
                // is sent once, to the new records only.
                ZDOMan fresh = new ZDOMan();
                net.m_peers = new List<ZNetPeer>();
                ZDO again = Peer(net, fresh, 5L);
                EngineLoop.Step(0.3f);
                again.SetPosition(Far);
                EngineLoop.Step(0.3f);
                Assert.Single(fresh.m_forceSent);
            }
        }
    }
}
