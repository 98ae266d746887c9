/*
 * Drives the shared test world through the server's console and network paths, then checks the
 * host output, the log and the recorded server-list reports. Each test calls World.Start, which
 * starts the host only once, so the tests share one world. Changes to peers, the password and name
 * sharing are undone in finally blocks. Report checks compare against counts taken first, because
 * reports from earlier tests stay recorded. RunUntil steps game frames and then waits in real
 * time, since a report only lands after the frame that sends it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using RiftMagic.Config;
using RiftMagic.Example;
using RiftMagic.Net;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>The server's jobs: rift_restart, and the report to the public server list (its loopback stand-in).</summary>
    public class ServerTests
    {
        /// <summary>
        /// Minimal ISocket giving Bob's peer a fixed host name, so he is not built on a null
        /// socket.
        /// </summary>
        private sealed class Socket : ISocket
        {
            public string GetHostName() => "76561198000000042";
        }

        [Fact]
        public void RestartFromANonAdminIsRefused()
        {
            World.Start();
            // Bob goes into m_peers so that a routed call from uid 4242 can be traced to a peer
            // named Bob.
            var bob = new ZNetPeer(new Socket(), false) { m_uid = 4242, m_playerName = "Bob" };
            ZNet.instance.m_peers.Add(bob);
            // Log count before the call; LogSince(mark) then sees only the lines this test caused.
            int mark = World.Log.Count;
            try
            {
                // Bob's client asks the server, as the network hands it his routed call.
                ZRoutedRpc.instance.HandleRoutedRPC(bob.m_uid, ZDOID.None, "RM_ServerRestart".GetStableHashCode(), new object[] { 60 });
                Host.Run(1.5f);
                Assert.Contains(World.LogSince(mark), l => l.Contains("Bob asked for a server restart and is not an admin; ignored."));
                // After 1.5 s any countdown would have been announced, so none may appear.
                Assert.DoesNotContain(Host.TakeOutput(), l => l.Contains("restarts in"));
            }
            finally
            {
                // The world is shared, so Bob is removed even when an assert fails.
                ZNet.instance.m_peers.Remove(bob);
            }
        }

        [Fact]
        public void RestartCountsDownSavesAndQuits()
        {
            World.Start();
            string db = ZNet.World.GetDBPath();
            // One second of margin below now, for comparing against the database file's write
            // time.
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            int reports = Host.ServerList.Reports.Count;
            Host.TakeOutput();

            // The expected lines announce 5 s, so the requested 2 is not the delay used.
            Host.Type("rift_restart 2");
            // At 7 s the world file has been written but the game still runs; 1.5 s later it has
            // quit, so saving comes before quitting.
            Host.Run(7f);
            Assert.True(File.GetLastWriteTimeUtc(db) >= start);
            Assert.True(Application.isPlaying);
            Host.Run(1.5f);
            var shown = Host.TakeOutput();
            Assert.Contains("Asked the server to save and restart in 5 s. Only admins are obeyed.", shown);
            Assert.Equal(new[] { 5, 4, 3, 2, 1 }.Select(s => $"The server restarts in {s} s.").Append("The server is saving and restarting."),
                shown.Where(l => l.StartsWith("The server ")));
            Assert.False(Application.isPlaying);

            // Quitting shut the network down, and the server told the list it is offline.
            Assert.True(SpinWait.SpinUntil(() => Host.ServerList.Reports.Count > reports, 5000));
            Assert.False((bool)JObject.Parse(Host.ServerList.Reports.Last())["online"]);
        }

        [Fact]
        public void OpenServerReportsToTheListAfterAMinuteThenEveryFive()
        {
            World.Start();
            // Astrid needs no socket; only her uid and name are read here.
            var astrid = new ZNetPeer(null, false) { m_uid = 5151, m_playerName = "Astrid" };
            ZNet.instance.m_peers.Add(astrid);
            ZNet.m_serverPassword = "secret";
            try
            {
                // The list loop afresh, as the Game.Start postfix starts it.
                ZNet.instance.StopAllCoroutines();
                ServerBeacon.Start();
                int count = Online().Count;
                Host.Run(59f);
                Assert.Equal(count, Online().Count);
                // No new report at 59 s, then one within 2 s more: the first report comes about a
                // minute in.
                Assert.True(RunUntil(() => Online().Count > count, 2f));
                JObject report = Online().Last();
                Assert.Equal("Rift Magic", (string)report["name"]);
                Assert.Equal("RiftMagic", (string)report["world"]);
                Assert.Equal(2456, (int)report["port"]);
                Assert.True((bool)report["password"]);
                // players counts every peer plus one, the local player.
                Assert.Equal(ZNet.instance.GetPeers().Count + 1, (int)report["players"]);
                Assert.Contains("Astrid", report["playerNames"].Values<string>());
                Assert.Contains(Player.m_localPlayer.GetPlayerName(), report["playerNames"].Values<string>());

                // Five minutes on, the next report; without names once they aren't to be shared.
                RiftConfig.SharePlayerNames.Value = false;
                // 298.5 s after the first report is still short of the next; the following 3 s
                // bring it.
                Host.Run(298.5f);
                Assert.Equal(count + 1, Online().Count);
                Assert.True(RunUntil(() => Online().Count > count + 1, 3f));
                report = Online().Last();
                // With sharing off, playerNames is empty, but players still counts everyone.
                Assert.Empty(report["playerNames"]);
                Assert.Equal(ZNet.instance.GetPeers().Count + 1, (int)report["players"]);
            }
            finally
            {
                ZNet.instance.m_peers.Remove(astrid);
                ZNet.m_serverPassword = "";
                RiftConfig.SharePlayerNames.Value = true;
            }
        }

        /// <summary>
        /// Parses every report and keeps only the online ones, which drops the restart test's
        /// offline report.
        /// </summary>
        private static System.Collections.Generic.List<JObject> Online() =>
            Host.ServerList.Reports.Select(JObject.Parse).Where(r => (bool)r["online"]).ToList();

        /// <summary>Steps frames until the condition holds or the game time runs out, then gives a report sent by then real time to land.</summary>
        private static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += Host.FrameSeconds)
            {
                Host.Frame();
            }
            // Frames run out after `seconds` of game time; this then waits up to 10000 ms of real
            // time, returning at once if already done.
            return SpinWait.SpinUntil(done, 10000);
        }
    }
}
