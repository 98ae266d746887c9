using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiftMagic.Companion
{
    // Lookups on a creature's bones: the head, the back, a bone by name, and each bone's
    // rest pose as the original prefab has it.
    internal static class CompanionRig
    {
        // The head bone: one named exactly "head", else the first ending in "head", else
        // the first with "head" and without "end" in its name.
        internal static Transform FindHead(Transform root)
        {
            // The name checks run on lower-cased names. "Head_end" contains "head" but neither is
            // nor ends with "head", and it contains "end", so it fills neither slot.
            Transform containsHead = null, endsWithHead = null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name.ToLowerInvariant();
                if (!name.Contains("head")) continue;

                // An exact "head" wins even after both fallbacks are already filled.
                if (name == "head") return t;
                if (endsWithHead == null && name.EndsWith("head")) endsWithHead = t;
                // The "end" test keeps tip bones such as "head_end" out of the last fallback.
                if (containsHead == null && !name.Contains("end")) containsHead = t;
            }
            // An ends-with match beats a contains match even when the contains match came first in
            // hierarchy order.
            return endsWithHead != null ? endsWithHead : containsHead;
        }

        // The creature's own bones, in hierarchy order, without repeats.
        internal static List<Transform> Bones(Transform root)
        {
            // A bone shared by several renderers is counted once.
            HashSet<Transform> used = new HashSet<Transform>();
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (Transform bone in renderer.bones)
                {
                    if (bone != null) used.Add(bone);
                }
            }
            // Walking root's hierarchy keeps hierarchy order and drops any renderer bone that
            // doesn't sit under root.
            return root.GetComponentsInChildren<Transform>(true).Where(used.Contains).ToList();
        }

        // A bone by name, ignoring case. A name held by two objects goes to the one a
        // skinned mesh is weighted to.
        internal static Transform Find(Transform root, string name)
        {
            // A null or empty name finds nothing rather than matching an unnamed object.
            if (string.IsNullOrEmpty(name)) return null;

            Transform bone = Bones(root).FirstOrDefault(t => string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase));
            if (bone != null) return bone;

            // The fallback also reaches unweighted and inactive objects.
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        // A bone's path under root, root's child first, for finding the same bone in the
        // prefab.
        internal static string PathFrom(Transform root, Transform bone)
        {
            List<string> parts = new List<string>();
            // Root itself is left out, and a bone equal to root gives an empty path. For
            // root/Armature/Spine/Neck the path is "Armature/Spine/Neck".
            for (Transform t = bone; t != null && t != root; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// The prefab this instance came from, looked up by name. Null when there is no scene or no
        /// prefab of that name.
        /// </summary>
        internal static GameObject Prefab(Transform root)
        {
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(root.gameObject)) : null;
        }

        // The transform LevelEffects sits on below the root, which is the one it scales,
        // and its counterpart in the prefab.
        internal static bool StarScaler(Transform root, GameObject prefab, out Transform live, out Transform rest)
        {
            LevelEffects effects = root.GetComponentInChildren<LevelEffects>(true);
            // LevelEffects on root itself doesn't count, since only a transform below root is
            // matched in the prefab.
            live = effects != null && effects.transform != root ? effects.transform : null;
            rest = live != null && prefab != null ? prefab.transform.Find(PathFrom(root, live)) : null;
            return rest != null;
        }

        // Maps a point in the prefab's frame to root's local frame, carrying the scaling
        // the instance's scaled transform has over the prefab's. Without one, identity.
        internal static Matrix4x4 RestToLive(Transform root, GameObject prefab)
        {
            Transform live, rest;
            if (!StarScaler(root, prefab, out live, out rest))
                return Matrix4x4.identity;

            // Read right to left: prefab frame to world, world to the rest scaler's local frame,
            // that same local point out through the live scaler, then into root's frame. If the
            // live scaler is 1.2 times the rest one, a prefab point 1 unit out comes back 1.2
            // units out.
            return root.worldToLocalMatrix * live.localToWorldMatrix * rest.worldToLocalMatrix *
                prefab.transform.localToWorldMatrix;
        }

        // A bone's rest pose in root's local frame, taken from the prefab. Where the prefab
        // has no such bone, the bone's current pose.
        internal static void RestPose(Transform root, Transform bone, out Vector3 position, out Quaternion rotation)
        {
            GameObject prefab = Prefab(root);
            Transform restBone = prefab != null ? prefab.transform.Find(PathFrom(root, bone)) : null;
            if (restBone != null)
            {
                Matrix4x4 m = RestToLive(root, prefab);
                position = m.MultiplyPoint3x4(prefab.transform.InverseTransformPoint(restBone.position));
                // The bone's rest rotation relative to the prefab root, then turned by the
                // rotation part of the mapping.
                rotation = m.rotation * Quaternion.Inverse(prefab.transform.rotation) * restBone.rotation;
                return;
            }
            // This fallback is the current, animated pose, so it changes with the frame it is read
            // in.
            position = root.InverseTransformPoint(bone.position);
            rotation = Quaternion.Inverse(root.rotation) * bone.rotation;
        }

        // The creature's back: of the bones between the head and the root, the one whose
        // rest position is nearest the given point. Neck and head bones are skipped.
        private static readonly string[] NotTheBack = { "neck", "head" };

        internal static Transform BackBone(Transform root, Vector3 restPoint)
        {
            Transform head = FindHead(root);
            if (head == null) return null;

            Transform best = null;
            float bestDistance = float.MaxValue;
            // Only ancestors strictly between the head and root are tried. A head directly under
            // root gives null.
            for (Transform t = head.parent; t != null && t != root; t = t.parent)
            {
                string name = t.name.ToLowerInvariant();
                if (NotTheBack.Any(name.Contains)) continue;

                Vector3 position;
                Quaternion rotation;
                // Each candidate looks up the prefab and mapping again.
                RestPose(root, t, out position, out rotation);
                float distance = Vector3.Distance(position, restPoint);
                // On a tie the bone nearer the head, found first, is kept.
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = t;
            }
            return best;
        }
    }

    // Keeps an object under the creature's root where a bone carries it: the object's rest
    // pose is moved and turned by how far the bone has moved and turned from its own rest
    // pose. Without a bone, the object stays at its rest pose. LateUpdate runs after
    // animation, so the bone is read in its finished pose.
    internal class BoneFollower : MonoBehaviour
    {
        private Transform _root;
        private Transform _bone;
        private Vector3 _restPosition;
        private Quaternion _restRotation = Quaternion.identity;
        private Vector3 _boneRestPosition;
        private Quaternion _boneRestRotation = Quaternion.identity;

        // The bone this follows.
        internal Transform Bone { get { return _bone; } }

        internal void Follow(Transform root, Transform bone, Vector3 restPosition, Quaternion restRotation)
        {
            _root = root;
            _bone = bone;
            _restPosition = restPosition;
            _restRotation = restRotation;

            // The bone's rest pose is read once here. A later change to the prefab or scale isn't
            // picked up until Follow runs again.
            if (bone != null) CompanionRig.RestPose(root, bone, out _boneRestPosition, out _boneRestRotation);

            // Applied at once, so the object is placed before the first LateUpdate.
            Apply();
        }

        private void LateUpdate()
        {
            Apply();
        }

        private void Apply()
        {
            // Does nothing unless parented directly to root; moving the object elsewhere stops the
            // following.
            if (_root == null || transform.parent != _root) return;

            // Before the bone is read, so the lift is applied this frame and not the next.
            MountHeadLift.Settle(_root);

            if (_bone == null)
            {
                transform.localPosition = _restPosition;
                transform.localRotation = _restRotation;
                return;
            }

            Vector3 bone = _root.InverseTransformPoint(_bone.position);
            // How far the bone has turned from its rest rotation, in root's frame.
            Quaternion delta = Quaternion.Inverse(_root.rotation) * _bone.rotation * Quaternion.Inverse(_boneRestRotation);
            // Example: object rest (0,1,0), bone rest (0,0.5,0), bone now at (0,0.7,0) and
            // unturned gives (0,1.2,0).
            transform.localPosition = bone + delta * (_restPosition - _boneRestPosition);
            transform.localRotation = delta * _restRotation;
        }
    }
}
