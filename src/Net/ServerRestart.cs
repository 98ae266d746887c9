using System.Collections;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Net
{
    // A way for a server's admin to ask it to save and quit, so that its host can then start it again.
    //
    //   /rift_restart [seconds]   - asks the server to save and restart; only an admin of the server can.
    //
    // The server warns everyone, counts down, saves the world and shuts itself down. Something on the host (a service, a watchdog, or just the person at the machine) has to start it again.
    internal static class ServerRestart
    {
        private const string Rpc = "RM_ServerRestart";

        private const int DefaultSeconds = 10;
        private const int MinSeconds = 5;
        private const int MaxSeconds = 300;

        // A restart that is already counting down: asking again does not start a second one.
        private static bool _pending;

        internal static void RegisterRpcs()
        {
            // _pending is only cleared here, since the countdown ends by quitting rather than by
            // resetting it.
            _pending = false;
            ZRoutedRpc.instance.Register<int>(Rpc, RPC_Restart);
        }

        private static void RPC_Restart(long sender, int seconds)
        {
            ZNet net = ZNet.instance;    // Only the server acts on a request.
            if (net == null || !net.IsServer()) { return; }

            ZNetPeer peer = net.GetPeer(sender);
            string who = peer != null ? peer.m_playerName : "the host";

            if (!IsAdmin(sender, peer)) { Jotunn.Logger.LogWarning($"{who} asked for a server restart and is not an admin; ignored."); return; }
            // A second request during a countdown is dropped, and its seconds with it.
            if (_pending) { return; }

            _pending = true;
            // The server clamps again because a client can send any value; a request for 1 s still
            // counts down 5 s.
            seconds = Mathf.Clamp(seconds, MinSeconds, MaxSeconds);

            Jotunn.Logger.LogInfo($"{who} asked for a server restart in {seconds} s.");
            net.StartCoroutine(Countdown(seconds));
        }

        // A request from the server's own UID (a listen server's host) is always obeyed.
        private static bool IsAdmin(long sender, ZNetPeer peer)
        {
            if (sender == ZNet.GetUID()) { return true; }
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        private static IEnumerator Countdown(int seconds)
        {
            for (int left = seconds; left > 0; left--)
            {
                // Announces the first second, every multiple of ten, then each of the last five:
                // 30 s gives 30, 20, 10, 5, 4, 3, 2, 1.
                if (left == seconds || left <= MinSeconds || left % DefaultSeconds == 0)
                {
                    Tell($"The server restarts in {left} s.");
                }
                // Real time, so the countdown is unaffected by Time.timeScale.
                yield return new WaitForSecondsRealtime(1f);
            }

            Tell("The server is saving and restarting.");
            yield return new WaitForSecondsRealtime(1f);

            Jotunn.Logger.LogInfo("Server restart: saving the world and quitting.");
            ZNet.instance.Save(true, false, false);
            yield return new WaitForSecondsRealtime(2f);
            Application.Quit();
        }

        private static void Tell(string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, text });
        }

        internal class Command : ConsoleCommand
        {
            public override string Name => "rift_restart";
            public override string Help => "[seconds] - server admins: warn everyone, save the world and shut the server down, for its host to start it again (default " + DefaultSeconds + " s)";

            public override bool IsCheat => false;

            public override void Run(string[] args)
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null) { Print("Not connected to a server."); return; }

                // A missing or non-numeric argument falls back to the default, and extra arguments
                // are ignored.
                int seconds = args.Length >= 1 && int.TryParse(args[0], out int parsed) ? parsed : DefaultSeconds;
                // The client clamps too, so the printed figure matches what the server will use.
                seconds = Mathf.Clamp(seconds, MinSeconds, MaxSeconds);

                ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, seconds);
                Print($"Asked the server to save and restart in {seconds} s. Only admins are obeyed.");
            }

            private static void Print(string text)
            {
                if (Console.instance != null) { Console.instance.Print(text); }
            }
        }
    }
}
