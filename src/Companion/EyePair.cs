using System.Globalization;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// An extra pair of glowing eyes handed to a companion, written as
    /// <c>forward | up | spacing | size | bone | yaw | rotate</c>, every field optional.
    /// <c>forward</c>, <c>up</c> and <c>yaw</c> offset the pair from its bone in creature
    /// scale; <c>spacing</c> is the gap between the pair; <c>size</c> is one eye's size;
    /// <c>bone</c> names the bone the pair rides, the head when empty or not found;
    /// <c>rotate</c> turns the pair about the bone's up. <c>""</c> leaves a slot empty.
    /// </summary>
    internal struct EyePair
    {
        internal bool On;
        internal float Forward;
        internal float Up;
        internal float Spacing;
        internal float Size;
        internal string Bone;
        internal float Yaw;     // sideways offset, on top of the gap
        internal float Rotate;
        internal static EyePair Parse(string text)
        {
            EyePair pair = new EyePair { Bone = "" };
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) { return pair; }
            string[] part = text.Split('|');
            pair.Forward = Number(part, 0, 0f);
            pair.Up = Number(part, 1, 0f);
            pair.Spacing = Number(part, 2, 0f);
            pair.Size = Number(part, 3, 0.1f);
            pair.Bone = part.Length > 4 ? part[4].Trim() : "";
            pair.Yaw = Number(part, 5, 0f);
            pair.Rotate = Number(part, 6, 0f);
            pair.On = true;
            return pair;
        }
        private static float Number(string[] part, int index, float fallback)
        {
            if (part.Length <= index || !float.TryParse(part[index].Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float value)) { return fallback; }
            return value;
        }
        public override string ToString()
        {
            if (!On) { return ""; }
            CultureInfo c = CultureInfo.InvariantCulture;
            string core = string.Join(" | ",
                Forward.ToString("0.###", c),
                Up.ToString("0.###", c),
                Spacing.ToString("0.###", c),
                Size.ToString("0.###", c),
                Bone ?? "");
            if (Rotate != 0f) { return core + " | " + Yaw.ToString("0.###", c) + " | " + Rotate.ToString("0.###", c); }
            if (Yaw == 0f) { return core.TrimEnd(' ', '|'); }
            return core + " | " + Yaw.ToString("0.###", c);
        }
    }
}
