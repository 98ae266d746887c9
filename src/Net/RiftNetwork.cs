/*
 * Routes a harvest manifest to the server for delivery. When running as server or offline,
 * RequestDelivery hands it straight to RiftDelivery. Otherwise it serializes the manifest into a
 * custom RPC that OnServerReceive decodes on the server before calling RiftDelivery.Enqueue.
 * Register must run before a client can send.
 */
using System;
using System.Collections;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RiftMagic.Harvest;

namespace RiftMagic.Net
{
    /// <summary>
    /// Client asks, server spawns: a harvest manifest is sent to the server, which
    /// delivers it at the destination.
    /// </summary>
    internal static class RiftNetwork
    {
        private const string RpcName = "RiftMagic_Deliver";

        private static CustomRPC _deliver;

        internal static void Register()
        {
            // Only a server-side handler is supplied; clients do nothing with this RPC.
            _deliver = NetworkManager.Instance.AddRPC(RpcName, OnServerReceive, null);
        }

        internal static void RequestDelivery(HarvestManifest manifest, Vector3 destination)
        {
            if (manifest == null || manifest.IsEmpty) return;

            // No ZNet at all counts as local, so the manifest is delivered in this process.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                RiftDelivery.Enqueue(manifest, destination);
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || _deliver == null)
            {
                Jotunn.Logger.LogError("Rift harvested but no server connection to deliver through; nothing was sent.");
                return;
            }

            // Destination first, then the manifest; OnServerReceive reads them back in this order.
            ZPackage package = new ZPackage();
            package.Write(destination);
            manifest.Write(package);
            _deliver.SendPackage(server.m_uid, package);
        }

        private static IEnumerator OnServerReceive(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) yield break;
            if (package == null || package.Size() == 0) yield break;

            Vector3 destination;
            HarvestManifest manifest;
            try
            {
                package.SetPos(0);
                // Reading starts after the rewind to position 0, so a package whose read position
                // has already moved is still decoded from its start.
                destination = package.ReadVector3();
                manifest = HarvestManifest.Read(package);
            }
            catch (Exception ex)
            {
                // A malformed package is logged with its sender and dropped, and nothing is
                // queued.
                Jotunn.Logger.LogError($"Malformed rift manifest from peer {sender}: {ex.Message}");
                yield break;
            }

            RiftDelivery.Enqueue(manifest, destination);
        }
    }
}
