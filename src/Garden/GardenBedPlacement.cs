/*
 * Lets a plant ghost, or a piece allowed only on cultivated ground, be placed on garden bed soil
 * by clearing its ground-placement flags for one UpdatePlacementGhost call. The prefix casts a
 * 50-unit ray from the camera with the player's place-ray mask and acts only on a GardenBedSoil
 * hit. The saved flags reach the postfix through Harmony's __state, and the postfix puts them
 * back.
 */
using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Garden;

/// <summary>
///     Placement on a bed: while the aim point is on a flat enough bed and the ghost is a plant
///     or a cultivated-ground-only piece, the piece's ground requirements are lifted for the
///     ghost update and restored afterwards.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
internal static class GardenBedPlacement
{
    /// <summary>
    /// Holds the piece and its five original flag values from prefix to postfix.
    /// </summary>
    internal struct Saved
    {
        public Piece Piece;
        public bool Cultivated, Ground, GroundPiece, Vegetation, NotOnWood;
    }

    private static void Prefix(Player __instance, out Saved __state)
    {
        // Each early return leaves this default, whose null Piece makes the postfix do nothing.
        __state = default;

        GameObject ghost = __instance.m_placementGhost;
        if (ghost == null || GameCamera.instance == null)
            return;

        Piece piece = ghost.GetComponent<Piece>();
        if (piece == null || (!piece.m_cultivatedGroundOnly && ghost.GetComponent<Plant>() == null))
            return;

        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit aim, 50f, __instance.m_placeRayMask))
            return;
        // A normal.y below 0.7 is a slope more than about 46 degrees from flat, which is rejected.
        if (aim.collider == null || aim.collider.GetComponent<GardenBedSoil>() == null || aim.normal.y < 0.7f)
            return;

        // The original values are saved before the flags are cleared, so the postfix restores each
        // one exactly, whether it was true or false.
        __state = new Saved
        {
            Piece = piece,
            Cultivated = piece.m_cultivatedGroundOnly,
            Ground = piece.m_groundOnly,
            GroundPiece = piece.m_groundPiece,
            Vegetation = piece.m_vegetationGroundOnly,
            NotOnWood = piece.m_notOnWood,
        };
        piece.m_cultivatedGroundOnly = false;
        piece.m_groundOnly = false;
        piece.m_groundPiece = false;
        piece.m_vegetationGroundOnly = false;
        piece.m_notOnWood = false;
    }

    private static void Postfix(Saved __state)
    {
        Piece piece = __state.Piece;
        if (piece == null) return;
        piece.m_cultivatedGroundOnly = __state.Cultivated;
        piece.m_groundOnly = __state.Ground;
        piece.m_groundPiece = __state.GroundPiece;
        piece.m_vegetationGroundOnly = __state.Vegetation;
        piece.m_notOnWood = __state.NotOnWood;
    }
}
