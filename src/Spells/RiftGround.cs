using UnityEngine;

namespace RiftMagic.Spells
{
    /// <summary>
    /// Answers about where walkable ground is below an aimed point.
    ///
    /// Settle(): ray straight down, the point is put on what is below it.
    /// LiftOntoFloor(): ray down from open air above, the point is raised onto that floor.
    /// </summary>
    internal static class RiftGround
    {
        // Lazy: LayerMask.NameToLayer must not run in a static initialiser.
        private static int _mask;
        private static int Mask
        {
            get
            {
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid",
                    "Default_small", "piece", "terrain", "vehicle");
                return _mask;
            }
        }

        /// <summary>Ray straight down: nearest walkable thing within <paramref name="maxDrop"/>.</summary>
        internal static bool FloorBelow(Vector3 from, float maxDrop, out float floorY)
        {
            // The range is at least 0.01, so a zero or negative maxDrop still casts a short ray.
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, Mathf.Max(0.01f, maxDrop),
                    Mask, QueryTriggerInteraction.Ignore))
            {
                floorY = hit.point.y;
                return true;
            }
            // On a miss, floorY is just the start height, so callers must check the returned bool.
            floorY = from.y;
            return false;
        }

        /// <summary>
        /// Probes downward from half a metre above the point and sets its Y to the surface
        /// found within reach. No hit: the point is returned unchanged.
        /// </summary>
        internal static Vector3 Settle(Vector3 point, float maxDrop = 40f)
        {
            // The ray starts 0.5 above the point, so a point slightly sunk into a surface still
            // finds it. The extra 0.5 keeps the reach below the point at maxDrop: a point at y=10
            // with maxDrop 40 casts from 10.5 down to -30.
            if (FloorBelow(point + Vector3.up * 0.5f, maxDrop + 0.5f, out float y))
                point.y = y;
            return point;
        }

        /// <summary>
        /// Probes down from <paramref name="openAirAbove"/> to just below the point; a floor
        /// found there that lies above the point lifts the point onto it.
        /// </summary>
        internal static Vector3 LiftOntoFloor(Vector3 point, Vector3 openAirAbove)
        {
            // The range spans the gap plus 0.5 below the point. For example, a point at y=2 with
            // open air at y=12 gives a range of 10.5, reaching y=1.5. Open air below the point
            // still casts 0.5.
            float range = Mathf.Max(0f, openAirAbove.y - point.y) + 0.5f;
            // A floor is only ever used to raise the point and never lowers it.
            if (FloorBelow(openAirAbove, range, out float floor) && point.y < floor)
                point.y = floor;
            return point;
        }
    }
}
