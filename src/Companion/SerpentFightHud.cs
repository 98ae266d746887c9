/*
 * Keeps a serpent fight's state on the serpent's shared network object and draws it for the
 * nearest fight. The fighting side calls Claim, Write and Clear. Others call ClaimedByOther to
 * avoid a serpent that is already taken. Tick scans every half second for the closest serpent
 * flagged as fighting and stores its id in shown. Draw then reads that object's live values each
 * frame to draw a label and two bars. Draw shows nothing until Tick has found a fight.
 */
using RiftMagic.Config;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Companion
{
    internal static class SerpentFightHud
    {
        /// <summary>
        /// Keys are stable hashes of fixed names, so every peer reads and writes the same fields.
        /// </summary>
        private static readonly int Fighting = "RM_SerpentFight".GetStableHashCode();
        private static readonly int Tired = "RM_SerpentTired".GetStableHashCode();
        private static readonly int Strain = "RM_SerpentStrain".GetStableHashCode();
        private static readonly int Thrashing = "RM_SerpentThrash".GetStableHashCode();
        private static readonly int Helped = "RM_SerpentHelped".GetStableHashCode();
        private static readonly int LineOwner = "RM_SerpentLine".GetStableHashCode();
        private static readonly int LineTime = "RM_SerpentLineTime".GetStableHashCode();

        /// <summary>
        /// Stores who holds the line and the network time in ticks, which ClaimedByOther compares
        /// against.
        /// </summary>
        internal static void Claim(ZDO zdo, long playerId)
        {
            if (zdo == null)
                return;
            zdo.Set(LineOwner, playerId);
            zdo.Set(LineTime, ZNet.instance.GetTime().Ticks);
        }

        // The owner writes its line every quarter second. A serpent nobody
        // has written for a while is free again, in case somebody died.
        private const double ClaimLapseSeconds = 5.0;

        // Two players fishing the same water cannot lure the same serpent
        // while the other's claim on it is fresh.
        internal static bool ClaimedByOther(ZDO zdo, long playerId)
        {
            if (zdo == null)
                return false;
            long owner = zdo.GetLong(LineOwner, 0L);
            if (owner == 0L || owner == playerId)
                return false;
            // For example, a claim written at time T is still held at T+3s, because 3 is less than
            // 5. At T+6s it has lapsed.
            var claimed = new System.DateTime(zdo.GetLong(LineTime, 0L));
            return (ZNet.instance.GetTime() - claimed).TotalSeconds < ClaimLapseSeconds;
        }

        /// <summary>
        /// Tick sets this field and Draw reads it. None hides the HUD.
        /// </summary>
        private static ZDOID shown = ZDOID.None;

        internal static void Write(ZDO zdo, float tired, float strain, bool thrashing, bool helped)
        {
            if (zdo == null)
                return;
            zdo.Set(Fighting, true);
            zdo.Set(Tired, tired);
            zdo.Set(Strain, strain);
            zdo.Set(Thrashing, thrashing);
            zdo.Set(Helped, helped);
        }

        /// <summary>
        /// The tired and strain values stay stored, but a false Fighting flag keeps Tick and Draw
        /// from using them. Owner 0 frees the serpent at once for ClaimedByOther.
        /// </summary>
        internal static void Clear(ZDO zdo)
        {
            if (zdo == null)
                return;
            zdo.Set(Fighting, false);
            zdo.Set(LineOwner, 0L);
        }

        private const float ShowRange = 80f;
        private const float FindInterval = 0.5f;

        private static float findTimer;

        internal static void Tick(float dt)
        {
            // The scan runs at most every FindInterval. Clearing shown first makes a fight that
            // ended or moved out of range disappear within one scan.
            findTimer -= dt;
            if (findTimer > 0f)
                return;
            findTimer = FindInterval;
            shown = ZDOID.None;

            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Starting at ShowRange means only serpents closer than 80 count. With serpents at 30
            // and 50, the one at 30 is kept.
            float best = ShowRange;
            foreach (var serpent in Character.GetAllCharacters())
            {
                if (serpent == null || serpent.m_nview == null || !serpent.m_nview.IsValid())
                    continue;
                ZDO zdo = serpent.m_nview.GetZDO();
                if (!zdo.GetBool(Fighting, false))
                    continue;
                float d = Vector3.Distance(serpent.transform.position, player.transform.position);
                if (d >= best)
                    continue;
                best = d;
                shown = zdo.m_uid;
            }
        }

        private static Texture2D back;
        private static Texture2D tiredFill;
        private static Texture2D strainFill;
        private static GUIStyle label;

        internal static void Draw()
        {
            if (shown.IsNone() || ZDOMan.instance == null || Hud.IsUserHidden())
                return;
            // The object is looked up on every draw so the bars follow live values between scans.
            // Fighting is checked again because Clear may have run since the last scan.
            ZDO zdo = ZDOMan.instance.GetZDO(shown);
            if (zdo == null || !zdo.GetBool(Fighting, false))
                return;

            // The textures and style are built once on the first draw, with back serving as the
            // marker for all four.
            if (back == null)
            {
                back = Solid(new Color(0f, 0f, 0f, 0.55f));
                tiredFill = Solid(new Color(0.45f, 0.85f, 0.9f, 0.95f));
                strainFill = Solid(new Color(0.95f, 0.3f, 0.25f, 0.95f));
                label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                label.normal.textColor = new Color(0.85f, 0.95f, 1f);
            }

            // The bar is 18% of the screen width, centred, at 70% of the screen height. The label
            // sits 22 px above it and the strain bar 18 px below the tired bar.
            float width = Screen.width * 0.18f;
            float x = (Screen.width - width) * 0.5f;
            float y = Screen.height * 0.7f;

            string state = zdo.GetBool(Thrashing, false)
                ? "$riftmagic_serpent_bar_thrash"
                : "$riftmagic_serpent_bar_rest";
            if (zdo.GetBool(Helped, false))
                state += " - $riftmagic_serpent_bar_harpooned";
            GUI.Label(new Rect(x, y - 22f, width, 20f), Localization.instance.Localize(state), label);

            Bar(x, y, width, zdo.GetFloat(Tired, 0f), tiredFill);
            Bar(x, y + 18f, width, zdo.GetFloat(Strain, 0f), strainFill);
        }

        private static void Bar(float x, float y, float width, float fill, Texture2D colour)
        {
            GUI.DrawTexture(new Rect(x, y, width, 12f), back);
            // Clamp01 bounds the fill. For example, 0.4 on a 300 px bar draws 120 px, and any
            // value above 1 draws the full bar.
            GUI.DrawTexture(new Rect(x, y, width * Mathf.Clamp01(fill), 12f), colour);
        }

        private static Texture2D Solid(Color colour)
        {
            // A 1x1 texture that DrawTexture stretches over the rect. HideAndDontSave keeps it
            // from being unloaded with the scene.
            var texture = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixel(0, 0, colour);
            texture.Apply();
            return texture;
        }
    }
}
