using UnityEngine;

namespace RiftMagic.Garden;

/// <summary>
///     Garden bed marker and soil detection: a position counts as on a bed when a short ray down
///     from it hits a <see cref="GardenBedSoil" /> collider.
/// </summary>
internal class GardenBed : MonoBehaviour
{
    /// <summary>Is <paramref name="position" /> standing on garden soil?</summary>
    internal static bool IsOnSoil(Vector3 position)
    {
        // A zero mask means not looked up yet, so the layer lookup runs only until it returns a
        // non-zero mask.
        if (_mask == 0)
            _mask = LayerMask.GetMask("piece");

        // The ray starts 0.3 above the position and runs 0.6, so it finds soil from 0.3 above to
        // 0.3 below it. At most 8 hits are examined.
        int hits = Physics.RaycastNonAlloc(position + Vector3.up * 0.3f, Vector3.down, Hits, 0.6f, _mask);
        for (int i = 0; i < hits; i++)
        {
            if (Hits[i].collider != null && Hits[i].collider.GetComponent<GardenBedSoil>() != null)
                return true;
        }
        return false;
    }

    private static int _mask;
    private static readonly RaycastHit[] Hits = new RaycastHit[8];
}
