using System.Collections.Generic;
using System.IO;
using BepInEx;
using ServerList;
using UnityEngine;

namespace RiftMagic.Example
{
    /// <summary>
    /// The host's part and no more: what BepInEx does to load the plug-in and what Valheim does
    /// to start a world, on the stand-ins. The example and the tests start the mod through here.
    /// </summary>
    public static class Host
    {
        /// <summary>Seconds per frame step.</summary>
        public const float FrameSeconds = 1f / 30f;

        /// <summary>The width of the world's land in metres, as Valheim's: 20 km across.</summary>
        public const int WorldSize = 20000;

        public static RiftMagicPlugin Plugin { get; private set; }

        /// <summary>The stand-in public server list (stubs/ServerList) the server reports to.</summary>
        public static ListServer ServerList { get; private set; }

        /// <summary>Loads the plug-in with its config under <paramref name="root"/>, starts a world and spawns the local player.</summary>
        public static void Start(string root)
        {
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");

            // BepInEx: the plug-in is a component on its manager object.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<RiftMagicPlugin>();

            // The public server list can't be had: its stand-in on loopback takes the reports.
            ServerList = new ListServer();
            Plugin.Config.Bind("Telemetry", "ServerListEndpoint", "").Value = ServerList.Url;

            // Valheim: the start menu hosts a world as an open server, then the game's singletons
            // wake together, the object database (as at the main menu) before the scene, both with
            // the vanilla prefabs in them.
            ZNet.SetServer(true, true, false, "Rift Magic", "", new World("RiftMagic", "riftmagic"));
            GameObject main = new GameObject("_GameMain");
            main.SetActive(false);
            main.AddComponent<ZNet>();
            main.AddComponent<ZoneSystem>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Console>();
            main.AddComponent<Hud>();
            main.AddComponent<Minimap>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<EnvMan>();
            main.AddComponent<Game>();
            Vanilla.Fill(scene, db);
            main.SetActive(true);

            // The world's land, flat at height 0 as the world generator says, with open sea past its
            // edge; and the game camera.
            GameObject terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            terrain.AddComponent<Heightmap>().m_width = WorldSize;
            BoxCollider ground = terrain.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(WorldSize, 1f, WorldSize);
            new GameObject("_GameCamera").AddComponent<GameCamera>();

            // Game.Start runs on the first frame and spawns the local player.
            Frame();
            Frame();
        }

        /// <summary>One frame: Update, LateUpdate, FixedUpdate and OnGUI on everything.</summary>
        public static void Frame()
        {
            PlayerLoop.Step(FrameSeconds);
        }

        /// <summary>Steps frames for <paramref name="seconds"/> of game time.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameSeconds)
            {
                Frame();
            }
        }

        /// <summary>Hands a typed line to the game's console, as pressing Enter in it does.</summary>
        public static void Type(string line)
        {
            Console.instance.TryRunCommand(line);
        }

        /// <summary>The console's lines and the HUD's messages shown since the last call.</summary>
        public static List<string> TakeOutput()
        {
            List<string> lines = new List<string>(Console.instance.m_chatBuffer);
            Console.instance.m_chatBuffer.Clear();
            lines.AddRange(MessageHud.instance.m_messageLog);
            MessageHud.instance.m_messageLog.Clear();
            return lines;
        }
    }
}
