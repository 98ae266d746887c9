/*
 * Posts a JSON status report about this server to a configured HTTP endpoint. Start launches a
 * coroutine on ZNet that waits a minute and then, every five minutes, rebuilds and sends the
 * report whenever ShouldReport holds, so config changes apply at the next cycle. BuildReport
 * gathers its fields from game state. It reads the join code and Steam lobby through Guarded, so a
 * failing read leaves them null. A Harmony prefix on ZNet.Shutdown sends one last report marked
 * offline while the server state is still readable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using RiftMagic.Config;

namespace RiftMagic.Net
{
    /// <summary>
    /// Optional entry on a public server list: an open server that allows sharing reports
    /// its name, world, connection details and player count every few minutes, player
    /// names only when that is allowed too, and reports itself offline on shutdown.
    /// </summary>
    internal static class ServerBeacon
    {
        internal const string DefaultEndpoint = "https://riftlist.example/functions/v1/report";

        /// <summary>
        /// Read on each use, so a changed config value applies to the next request.
        /// </summary>
        private static string Endpoint => RiftConfig.ServerListEndpoint.Value;

        private const float FirstReportDelay = 60f;
        private const float ReportInterval = 300f;
        private const int DefaultPort = 2456;

        // Nothing is sent while the endpoint is still the template placeholder.
        private static bool Configured => !Endpoint.Contains("YOUR-PROJECT");

        internal static void Start()
        {
            // The coroutine runs on ZNet's MonoBehaviour, so it stops when that object is
            // destroyed.
            if (!Configured || ZNet.instance == null) return;
            ZNet.instance.StartCoroutine(Loop());
        }

        private static IEnumerator Loop()
        {
            // Realtime waits are not affected by Time.timeScale.
            yield return new WaitForSecondsRealtime(FirstReportDelay);

            while (true)
            {
                // A null report, from ShouldReport being false or BuildReport throwing, skips this
                // cycle's send but not the wait.
                Report report = ShouldReport() ? Guarded(() => BuildReport(true)) : null;
                if (report != null)
                    yield return Send(report);

                yield return new WaitForSecondsRealtime(ReportInterval);
            }
        }

        private static bool ShouldReport()
        {
            ZNet net = ZNet.instance;
            // Reports only from a server that is open to connections, has a world loaded and has
            // sharing enabled.
            return net != null && net.IsServer() && ZNet.m_openServer
                && ZNet.World != null && RiftConfig.ShareServer.Value;
        }

        private static Report BuildReport(bool online)
        {
            ZNet net = ZNet.instance;
            int port = Port();

            var names = new List<string>();
            int players;
            // players counts every peer, while names lists only peers with a non-empty player
            // name.
            foreach (ZNetPeer peer in net.GetPeers())
                if (!string.IsNullOrEmpty(peer.m_playerName))
                    names.Add(peer.m_playerName);
            players = net.GetPeers().Count;

            // A listen host is a player on the summary too.
            if (!net.IsDedicated() && Player.m_localPlayer != null)
            {
                names.Add(Player.m_localPlayer.GetPlayerName());
                players++;
            }

            // id joins the world uid in hex with the port: uid 255 on port 2456 gives ff-2456. An
            // offline report sends zero players and no names. Names are also withheld unless
            // SharePlayerNames is on.
            var report = new Report
            {
                id = $"{ZNet.World.m_uid:x}-{port}",
                online = online,
                name = ZNet.m_ServerName,
                world = ZNet.World.m_name,
                dedicated = net.IsDedicated(),
                backend = ZNet.m_onlineBackend.ToString(),
                port = port,
                @public = ZNet.m_publicServer,
                password = !string.IsNullOrEmpty(ZNet.m_serverPassword),
                players = online ? players : 0,
                maxPlayers = 10,
                playerNames = online && RiftConfig.SharePlayerNames.Value ? names : new List<string>(),
                riftMagicVersion = RiftMagicPlugin.PluginVersion,
                valheimVersion = Version.CurrentVersion.ToString(),
            };

            // PlayFab: players join this server by code.
            if (ZNet.m_onlineBackend == OnlineBackendType.PlayFab)
                report.joinCode = Guarded(JoinCode);

            // Steam: the lobby the host listed, on a listen server.
            if (!net.IsDedicated())
                report.steamLobby = Guarded(SteamLobby);

            return report;
        }

        // A failing read must not stop the report; the field is just left empty.
        private static T Guarded<T>(Func<T> read) where T : class
        {
            try
            {
                return read();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogDebug("Server list: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Kept out of line so the matchmaking type is resolved when this method is compiled at its
        /// call inside Guarded's try, not when BuildReport is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string JoinCode() => ZPlayFabMatchmaking.JoinCode;

        /// <summary>
        /// Kept out of line for the same reason as JoinCode. Returns null when there is no Steam
        /// matchmaking instance or no lobby.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SteamLobby()
        {
            ZSteamMatchmaking steam = ZSteamMatchmaking.instance;
            return steam != null && steam.m_myLobby != Steamworks.CSteamID.Nil
                ? steam.m_myLobby.ToString() : null;
        }

        private static int Port()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end because -port needs a value after it. With -port 2500 it
            // returns 2500. A missing or non-numeric value falls back to 2456.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-port" && int.TryParse(args[i + 1], out int port))
                    return port;
            return DefaultPort;
        }

        private static UnityWebRequest Request(Report report)
        {
            // The body is the Report serialized with Newtonsoft, so its public field names become
            // the JSON keys. The request gives up after 15 seconds.
            var request = new UnityWebRequest(Endpoint, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(report))),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 15,
            };
            request.SetRequestHeader("Content-Type", "application/json");
            return request;
        }

        private static IEnumerator Send(Report report)
        {
            // The request is disposed once the send finishes. Failures are logged at debug level
            // only and do not stop the loop.
            using (UnityWebRequest request = Request(report))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                    Jotunn.Logger.LogDebug("Server list report failed: " + request.error);
            }
        }

        /// <summary>Reports the server offline when it shuts down.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ZNetShutdown
        {
            /// <summary>
            /// Runs before ZNet.Shutdown, so peers and the world are still readable. The request is
            /// started but not awaited, and a throw here is only logged.
            /// </summary>
            private static void Prefix()
            {
                if (!Configured || !ShouldReport()) return;
                try { Request(BuildReport(false)).SendWebRequest(); }
                catch (Exception e) { Jotunn.Logger.LogDebug("Server list goodbye failed: " + e.Message); }
            }
        }

        private class Report
        {
            public string id;
            public bool online;
            public string name;
            public string world;
            public bool dedicated;
            public string backend;
            public int port;
            public bool @public;
            public bool password;
            public int players;
            public int maxPlayers;
            public List<string> playerNames;
            public string riftMagicVersion;
            public string valheimVersion;
            public string joinCode;
            public string steamLobby;
        }
    }
}
