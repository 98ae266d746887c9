using UnityEngine;

namespace RiftMagic.Storage
{
    /// <summary>
    /// The part of a sorter chest that turns when it is opened, read from the open and closed
    /// lid models of the `Container` the chest is built on. The space the closed lid covers is
    /// found by carrying that lid's mesh bounds into the chest's own space.
    /// </summary>
    internal class RiftSorterLid
    {
        private readonly GameObject _openRoot;
        private readonly Transform _open;
        private readonly Transform _closed;

        /// <summary>
        /// The space the closed lid covers, in the chest's own coordinates: the seam the
        /// gold band is laid along and whatever is set into the lid has to clear.
        /// </summary>
        internal Bounds Local { get; }

        /// <summary>
        /// How high the gap between the lid and the walls stands, in the chest's own coordinates.
        /// </summary>
        internal float SeamHeight => Local.min.y;

        /// <summary>
        /// Whether the open lid model is the one on show.
        /// </summary>
        internal bool IsOpen => _openRoot != null && _openRoot.activeSelf;

        private RiftSorterLid(GameObject openRoot, Transform open, Transform closed, Bounds local)
        {
            _openRoot = openRoot;
            _open = open;
            _closed = closed;
            Local = local;
        }

        // Worked out on every use, since the lids can move after the chest is placed.
        internal Matrix4x4 ClosedToOpen => _open.localToWorldMatrix * _closed.worldToLocalMatrix;

        /// <summary>
        /// Finds a sorter's lid from the `Container` it is built on, or null when its two models
        /// cannot be read.
        /// </summary>
        internal static RiftSorterLid Find(Transform chest)
        {
            Container container = chest.GetComponentInParent<Container>();
            // Both lid models are needed, since the swing maps one onto the other.
            if (container == null || container.m_open == null || container.m_closed == null)
            {
                return null;
            }
            MeshFilter open = LidMesh(container.m_open);
            MeshFilter closed = LidMesh(container.m_closed);
            if (open == null || closed == null)
            {
                return null;
            }
            // All eight corners are carried across, because a rotation can move a box's min and
            // max onto other corners.
            Bounds swept = closed.sharedMesh.bounds;
            Matrix4x4 toLocal = container.transform.worldToLocalMatrix * closed.transform.localToWorldMatrix;
            // Starting from a real corner keeps the chest's origin out of the union.
            Bounds local = new Bounds(toLocal.MultiplyPoint3x4(swept.min), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                local.Encapsulate(toLocal.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? swept.min.x : swept.max.x,
                    (i & 2) == 0 ? swept.min.y : swept.max.y,
                    (i & 4) == 0 ? swept.min.z : swept.max.z)));
            }
            return new RiftSorterLid(container.m_open, open.transform, closed.transform, local);
        }

        /// <summary>
        /// The piece's own mesh rather than a level of detail; the first LOD mesh is the
        /// fallback for a model that has nothing else.
        /// </summary>
        private static MeshFilter LidMesh(GameObject model)
        {
            MeshFilter fallback = null;
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                // The first mesh not named as a LOD wins. Otherwise the first LOD mesh found is
                // used.
                if (!filter.name.ToLowerInvariant().Contains("lod"))
                {
                    return filter;
                }
                if (fallback == null)
                {
                    fallback = filter;
                }
            }
            return fallback;
        }
    }
}
