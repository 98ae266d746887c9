using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RiftMagic.Companion
{
    /// <summary>
    /// The glowing eyes of a companion. The eyes ride the creature's own eye bones, its
    /// head bone, or a spot on the body, offset by the species' eye settings, with a
    /// point light and up to three extra pairs.
    /// </summary>
    internal class CompanionEyes : MonoBehaviour
    {
        private const float ReferenceRadius = 0.4f;
        /// <summary>
        /// Static, so it is shared by every companion: each prefab name is logged once per session,
        /// not once per creature.
        /// </summary>
        private static readonly HashSet<string> LoggedSpecies = new HashSet<string>();

        private CompanionSpecies _species;
        private Transform _root;
        private Transform _head;
        private Transform _eyeA;
        private Transform _eyeB;
        private Transform _starLive;
        private float _starRestScale;
        private string _boneSetting;
        private Transform _left;   // the two planes the eyes are made of
        private Transform _right;
        private Light _light;      // the light the glow gives off, so the eyes light a dark room
        private float _seed;
        private Material _material; // the one eye material, shared by every pair
        private Quaternion _headRest = Quaternion.identity;
        private float _bodyFactor = 1f;

        /// <summary>
        /// Hang eyes on the creature, sized by its body radius against the reference radius
        /// the defaults were tuned for.
        /// </summary>
        internal static GameObject Attach(Transform creatureRoot, CompanionSpecies species, float bodyRadius)
        {
            GameObject host = new GameObject("RM_CompanionEyes");
            host.transform.SetParent(creatureRoot, false);
            host.AddComponent<CompanionEyes>().Setup(creatureRoot, species, bodyRadius);
            return host;
        }

        internal static bool HasEyeBones(GameObject creature)
        {
            return FindEyeBones(creature.transform, CompanionRig.FindHead(creature.transform), out _, out _);
        }

        /// <summary>An extra pair of eyes, with its own quads and the bone it rides.</summary>
        private sealed class ExtraPair
        {
            internal string Setting; // the setting the pair was built from
            internal EyePair Pair;
            internal Transform Left;  // the two planes the eyes are made of
            internal Transform Right;
            internal Transform Bone;
            internal Quaternion Rest = Quaternion.identity;
        }
        private ExtraPair[] _extra;

        private void Setup(Transform creatureRoot, CompanionSpecies species, float bodyRadius)
        {
            _species = species;
            _root = creatureRoot;
            // Ratio of body radius to the 0.4 reference the defaults were tuned for, kept within
            // 0.5 to 4. A radius of 0.8 gives 2, 0.1 gives 0.5 rather than 0.25, and 2.0 gives 4
            // rather than 5.
            _bodyFactor = Mathf.Clamp(bodyRadius / ReferenceRadius, 0.5f, 4f);
            // A per-companion offset into the Perlin noise, so companions side by side do not
            // flicker in step.
            _seed = Random.value * 10f;
            Rig(true);

            // The eyes are one pair of glowing quads.
            _material = Visuals.GlowMaterials.Additive("Companion eyes", Visuals.EyeGlow.Texture());
            // Without a material no quads are made, and _left and _right stay null.
            if (_material != null) { _left = MakeGlow("eyeL", _material); _right = MakeGlow("eyeR", _material); }
            // Three fixed slots. Species entries past the third are never placed, because the loop
            // in LateUpdate stops at the shorter length.
            _extra = new ExtraPair[3];

            _light = Visuals.EyeGlow.MakeLight(transform);
        }

        /// <summary>Find the bones the eyes ride on; log once per species where they were found.</summary>
        private void Rig(bool log)
        {
            // Empty rather than null, so the Length check works and the later comparison with
            // EyeBoneName re-rigs when the setting changes.
            _boneSetting = _species != null ? _species.EyeBoneName : "";
            _eyeA = _eyeB = null;
            _head = null;
            // A named bone replaces the automatic search entirely. Eye bones are then not looked
            // for, so both eyes sit around that one bone.
            if (_boneSetting.Length > 0)
            {
                _head = CompanionRig.Find(_root, _boneSetting);
                if (_head == null)
                {
                    Logger.LogWarning(_species.Prefab + " has no bone '" + _boneSetting + "'; the eyes find their own.");
                }
            }
            if (_head == null)
            {
                _head = CompanionRig.FindHead(_root);
                FindEyeBones(_root, _head, out _eyeA, out _eyeB);
            }

            CompanionRig.StarScaler(_root, CompanionRig.Prefab(_root), out _starLive, out Transform starRest);
            // Zero means there is no star scaler. The 0.001 floor keeps the live/rest ratio in
            // LateUpdate from dividing by zero.
            _starRestScale = starRest != null ? Mathf.Max(0.001f, starRest.localScale.x) : 0f;

            _headRest = Quaternion.identity;
            if (_head != null)
            {
                CompanionRig.RestPose(_root, _head, out _, out _headRest);
            }

            string name = Utils.GetPrefabName(_root.gameObject);
            // HashSet.Add returns false for a name already logged. Re-rigs from LateUpdate pass
            // false, so a settings change never logs.
            if (!log || !LoggedSpecies.Add(name))
            {
                return;
            }
            if (_eyeA != null)
            {
                // _eyeB is set whenever _eyeA is, because FindEyeBones fills both or neither.
                Logger.LogInfo(name + " eyes sit on its own eye bones '" + _eyeA.name + "' and '" + _eyeB.name + "'. Tune under [Rift Companion: " + name + "].");
            }
            else if (_head != null)
            {
                Logger.LogInfo(name + " has no eye bones; its eyes ride on head bone '" + _head.name + "'. Tune under [Rift Companion: " + name + "].");
            }
            else
            {
                Logger.LogWarning(name + " has no bone named like a head or eyes; eyes are placed from the body instead.");
            }
        }

        private Transform MakeGlow(string name, Material material)
        {
            GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            glow.name = name;
            glow.transform.SetParent(transform, false);
            Collider collider = glow.GetComponent<Collider>();
            if (collider != null)
            {
                // Removed at once, in the same frame, so the glow quad adds no collider to the
                // creature.
                Object.DestroyImmediate(collider);
            }
            MeshRenderer renderer = glow.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return glow.transform;
        }

        /// <summary>
        /// The eye bones under the head (or the root), if any: two bones named like eyes,
        /// one on each side of the creature's centre line.
        /// </summary>
        internal static bool FindEyeBones(Transform root, Transform head, out Transform a, out Transform b)
        {
            a = b = null;
            // Searches under the head when there is one, else the whole rig, inactive bones
            // included. Names with end, pos, lid, brow or lash are left out, so "EyeLid_L" does
            // not count.
            List<Transform> found = (head != null ? head : root).GetComponentsInChildren<Transform>(true)
                .Where(t => { string n = t.name.ToLowerInvariant(); return n.Contains("eye") && !n.Contains("end") && !n.Contains("pos") && !n.Contains("lid") && !n.Contains("brow") && !n.Contains("lash"); })
                .ToList();
            if (found.Count < 2)
            {
                return false;
            }
            // Leftmost and rightmost by x in the root's local space; any eye bones between them
            // are ignored.
            Transform left = found.OrderBy(t => root.InverseTransformPoint(t.position).x).First();
            Transform right = found.OrderBy(t => root.InverseTransformPoint(t.position).x).Last();
            // The two must straddle the centre line. Two bones on one side, or one sitting exactly
            // at x = 0, mean no eye bones.
            if (root.InverseTransformPoint(left.position).x >= 0f || root.InverseTransformPoint(right.position).x <= 0f)
            {
                return false;
            }
            a = left;
            b = right;
            return true;
        }

        /// <summary>
        /// Put the eyes where the eye settings say, on the head once everything has moved it:
        /// the animator, the squash bone, and the ride.
        /// </summary>
        private void LateUpdate()
        {
            if (_root == null)
            {
                return;
            }
            if (_species == null || _species.EyeForward == null)
            {
                return; // not attached / defaults not loaded: show nothing rather than crash mid-frame.
            }
            // Runs before any bone is read, so the head is sampled in its settled pose for this
            // frame.
            MountHeadLift.Settle(_root);

            if (_species.EyeBoneName != _boneSetting)
            {
                Rig(false);
            }

            // Only x is read, so the root is taken to be uniformly scaled.
            float scale = _root.lossyScale.x;
            // Squash and stretch pulse the star scale. The ratio is taken against the rest
            // scale, not a running factor, so no number here compounds from frame to frame.
            if (_starLive != null && _starRestScale > 0f)
            {
                // Rest 1.0 and live 1.2 make every offset and size below 20% larger.
                scale *= _starLive.localScale.x / _starRestScale;
            }
            // The head's turn relative to its rest rotation, not the bone's raw axes. Without a
            // head, the root's rotation is used.
            Quaternion rotation = _head != null ? _head.rotation * Quaternion.Inverse(_headRest) : _root.rotation;
            Vector3 forward = rotation * Vector3.forward;
            Vector3 up = rotation * Vector3.up;
            // Offsets grow and shrink with the creature.
            Vector3 lift = forward * (_species.EyeForward.Value * scale) + up * (_species.EyeUp.Value * scale);
            // Sideways offset, scaled the same way.
            if (_species.EyeYaw != null)
            {
                lift += rotation * Vector3.right * (_species.EyeYaw.Value * scale);
            }

            // EyeSpacing is the full extra gap, halved per side: 0.2 at scale 1 moves each eye 0.1
            // out.
            float spacing = _species.EyeSpacing.Value * 0.5f * scale;
            Vector3 leftSpot;
            Vector3 rightSpot;
            Vector3 centre;
            if (_eyeA != null && _eyeB != null)
            {
                Vector3 mid = (_eyeA.position + _eyeB.position) * 0.5f;
                // Points from the midpoint toward eye A, so a positive spacing widens the bones'
                // own gap and a negative one narrows it.
                Vector3 across = (_eyeA.position - mid).normalized;
                leftSpot = _eyeA.position + lift + across * spacing;
                rightSpot = _eyeB.position + lift - across * spacing;
                centre = mid;
            }
            else
            {
                // With no head, the spot is 0.55 up and 0.45 forward of the root, both times the
                // body factor: a factor of 2 at scale 1 gives 1.1 up and 0.9 forward.
                Vector3 root = _head != null ? _head.position : _root.position + _root.up * (0.55f * scale * _bodyFactor) + _root.forward * (0.45f * scale * _bodyFactor);
                Vector3 across = rotation * Vector3.right * spacing;
                leftSpot = root + lift - across;
                rightSpot = root + lift + across;
                centre = root;
            }

            // A re-aim turns the pair about the head's up, through its centre.
            float degrees = _species.EyeRotate != null ? _species.EyeRotate.Value : 0f;
            if (degrees != 0f)
            {
                leftSpot = Turn(leftSpot, centre, up, degrees);
                rightSpot = Turn(rightSpot, centre, up, degrees);
            }
            Vector3 between = (leftSpot + rightSpot) * 0.5f;

            // Between 0.85 and about 1.0, since Perlin noise runs roughly 0 to 1.
            float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 3f, _seed);
            // The 0.005 floor keeps a zero or negative size setting from making the eyes vanish or
            // flip.
            float size = Mathf.Max(0.005f, _species.EyeSize.Value) * scale * flicker;

            // The eyes are handed whatever camera is looking at them now.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform
                : Camera.main != null ? Camera.main.transform : null;
            // The host's own world scale, floored so a collapsed parent scale is never handed on
            // as zero.
            float inherited = Mathf.Max(0.001f, transform.lossyScale.x);
            Visuals.EyeGlow.Place(_left, leftSpot, size, inherited, cam);
            Visuals.EyeGlow.Place(_right, rightSpot, size, inherited, cam);

            if (_light != null)
            {
                // Set 5 cm in front of the pair at scale 1, so the light is not buried between the
                // quads.
                _light.transform.position = between + forward * (0.05f * scale);
                // EyeSize 0.1 gives 1.1 before scale; small eyes still light at least 0.5 m at
                // scale 1.
                _light.range = Mathf.Max(0.5f, _species.EyeSize.Value * 11f) * scale;
                _light.intensity = 1.4f * flicker;
            }
            if (_species.ExtraEyes == null)
            {
                return;
            }
            for (int i = 0; i < _extra.Length && i < _species.ExtraEyes.Length; i++)
            {
                PlaceExtra(i, scale, flicker, inherited, cam);
            }
        }

        /// <summary>Place one extra pair, rebuilding it when its setting changed.</summary>
        private void PlaceExtra(int index, float unit, float flicker, float inherited, Transform cam)
        {
            // A null setting counts as empty, so it compares equal to a pair built from an empty
            // setting.
            string setting = _species.ExtraEyes[index].Value ?? "";
            ExtraPair extra = _extra[index];
            // Rebuilt only when the text changes, so parsing and the bone lookup do not run every
            // frame.
            if (extra == null || extra.Setting != setting)
            {
                extra = RigExtra(extra, setting);
                _extra[index] = extra;
            }
            // A pair that is off, or that never got quads, stays hidden.
            bool on = extra.Pair.On && extra.Left != null;
            if (extra.Left != null)
            {
                extra.Left.gameObject.SetActive(on);
                extra.Right.gameObject.SetActive(on);
            }
            if (!on) { return; }

            Transform bone = extra.Bone;
            Quaternion turn = bone != null ? bone.rotation * Quaternion.Inverse(extra.Rest) : _root.rotation;
            // Unlike the main pair, this fallback sits 0.55 up only, with no forward offset.
            Vector3 root = bone != null ? bone.position : _root.position + _root.up * (0.55f * unit * _bodyFactor);
            Vector3 forward = turn * Vector3.forward, up = turn * Vector3.up;
            Vector3 lift = forward * (extra.Pair.Forward * unit) + up * (extra.Pair.Up * unit) + turn * Vector3.right * (extra.Pair.Yaw * unit);
            Vector3 across = turn * Vector3.right * (extra.Pair.Spacing * 0.5f * unit);
            float size = Mathf.Max(0.005f, extra.Pair.Size) * unit * flicker;
            // A re-aim is a turn about the bone's own up, so it carries with a body that leans.
            Visuals.EyeGlow.Place(extra.Left, Turn(root + lift - across, root, up, extra.Pair.Rotate), size, inherited, cam);
            Visuals.EyeGlow.Place(extra.Right, Turn(root + lift + across, root, up, extra.Pair.Rotate), size, inherited, cam);
        }

        /// <summary>Turn <paramref name="point"/> about <paramref name="pivot"/> by <paramref name="degrees"/> around <paramref name="axis"/>.</summary>
        private static Vector3 Turn(Vector3 point, Vector3 pivot, Vector3 axis, float degrees)
        {
            // A zero angle returns the point unchanged, with no rotation applied.
            return degrees == 0f ? point : pivot + Quaternion.AngleAxis(degrees, axis) * (point - pivot);
        }

        /// <summary>New eyes from the setting, keeping the quads the pair already has.</summary>
        private ExtraPair RigExtra(ExtraPair old, string setting)
        {
            // Reusing the old pair keeps its quads, so editing a setting does not pile up new
            // objects.
            ExtraPair extra = old ?? new ExtraPair();
            extra.Setting = setting;
            extra.Pair = EyePair.Parse(setting);
            extra.Bone = null;
            if (extra.Pair.Bone.Length > 0)
            {
                extra.Bone = CompanionRig.Find(_root, extra.Pair.Bone);
                if (extra.Bone == null)
                {
                    Logger.LogWarning(_species.Prefab + " has no bone '" + extra.Pair.Bone + "'; its extra eyes ride on the head.");
                }
            }
            // Without a named bone, the extra eyes ride the head.
            if (extra.Bone == null)
            {
                extra.Bone = CompanionRig.FindHead(_root);
            }
            extra.Rest = Quaternion.identity;
            if (extra.Bone != null)
            {
                CompanionRig.RestPose(_root, extra.Bone, out _, out extra.Rest);
            }
            // Quads are made only for a pair that is on. A pair switched off keeps its old quads,
            // hidden.
            if (extra.Left == null && _material != null && extra.Pair.On)
            {
                // The hash code suffix tells the pairs' quads apart by name.
                extra.Left = MakeGlow("eyeL" + extra.GetHashCode(), _material);
                extra.Right = MakeGlow("eyeR" + extra.GetHashCode(), _material);
            }
            return extra;
        }
    }
}
