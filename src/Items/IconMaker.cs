using System;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Items
{
    /// <summary>
    /// Renders an isometric shot of an item prefab and installs it as the item's icon. A
    /// clone with new materials and new particle colors still points at the source item's
    /// inventory sprite; rendering replaces it.
    /// </summary>
    internal static class IconMaker
    {
        /// <summary>
        /// Used for both width and height, giving a square 128x128 sprite.
        /// </summary>
        private const int IconSize = 128;

        /// <summary>
        /// Captures the prefab as it stands now and installs the sprite as the item's icon.
        /// <paramref name="withParticles"/> false renders without particle simulation.
        /// </summary>
        internal static void RenderIcon(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            bool withParticles = true)
        {
            if (shared == null)
            {
                return;
            }

            // Replaces the whole icon array with the single rendered sprite, so any other icon
            // variants are dropped.
            RenderIcon(prefab, sprite => shared.m_icons = new[] { sprite }, withParticles);
        }

        /// <summary>
        /// The callback form, for items whose icon is used in more than one place.
        /// </summary>
        internal static void RenderIcon(GameObject prefab, Action<Sprite> apply, bool withParticles = true)
        {
            if (prefab == null || apply == null)
            {
                return;
            }

            try
            {
                RenderManager.RenderRequest request = new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = IconSize,
                    Height = IconSize,
                    UseCache = true
                };
                if (!withParticles)
                {
                    // A negative simulation time renders the prefab without particle simulation.
                    request.ParticleSimulationTime = -1f;
                }

                // The sprite is applied in the callback, so the icon changes only once the queued
                // render finishes, not when this method returns.
                RenderManager.Instance.EnqueueRender(request, sprite =>
                {
                    if (sprite == null)
                    {
                        // Never overwrite a good icon with an empty sprite.
                        Jotunn.Logger.LogWarning("Icon render for '" + prefab.name + "' came back empty; keeping the inherited icon.");
                        return;
                    }

                    apply(sprite);
                });
            }
            catch (Exception e)
            {
                // Failures while building or queuing the request are only logged; the item keeps
                // its inherited icon.
                Jotunn.Logger.LogWarning("Could not render icon for '" + prefab.name + "': " + e.Message);
            }
        }
    }
}
