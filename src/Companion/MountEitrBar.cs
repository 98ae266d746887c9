using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// A companion's own eitr, shown as an extra bar under the mount's stamina bar while the rider is
    /// on a bound companion that has any.
    /// </summary>
    internal static class MountEitrBar
    {
        /// <summary>
        /// The figure is toggled by itself only when it was copied separately; one inside the bar
        /// follows the bar. Does nothing while no copy exists yet.
        /// </summary>
        private static void SetActive(bool active)
        {
            if (_bar != null && _bar.gameObject.activeSelf != active)
            {
                _bar.gameObject.SetActive(active);
            }
            if (_textSeparate && _text != null && _text.gameObject.activeSelf != active)
            {
                _text.gameObject.SetActive(active);
            }
        }

        private static Hud _hud;
        private static GuiBar _bar;
        private static TextMeshProUGUI _text;

        /// <summary>
        /// True when the figure does not sit inside the stamina bar, so it was copied on its own and has
        /// to be shown and hidden by itself.
        /// </summary>
        private static bool _textSeparate;

        /// <summary>
        /// The colour used when the HUD has no <c>m_eitrBarFast</c> to take it from.
        /// </summary>
        private static readonly Color Fallback = new Color(0.62f, 0.25f, 0.9f);

        private static bool Ensure(Hud hud)
        {
            // The bar is built once per Hud. A different Hud instance drops the old references and
            // gets a fresh copy.
            if (_hud == hud && _bar != null)
            {
                return true;
            }

            _hud = hud;
            _bar = null;
            _text = null;
            _textSeparate = false;

            GuiBar stamina = hud.m_mountStaminaBar;
            if (stamina == null)
            {
                return false;
            }

            // How far below stamina the health bar hangs — measured, not assumed, since the layouts
            // differ. If it cannot be told, stack one bar-height's worth, which never overlaps.
            Vector3 gap = hud.m_mountHealthBarFast != null
                ? hud.m_mountHealthBarFast.transform.position - stamina.transform.position
                : Vector3.zero;
            // A gap of half a unit or less counts as not measured. Then a 12-unit bar at scale 1
            // gives 12 + 4 = 16, and no RectTransform gives 16 flat.
            if (gap.y <= 0.5f)
            {
                RectTransform rect = stamina.transform as RectTransform;
                gap = new Vector3(0f, rect != null ? rect.rect.height * rect.lossyScale.y + 4f : 16f, 0f);
            }

            // The game's own bar, copied wholesale: same sprites, same part ratios, same rect sizes the
            // GuiBar scripts expect.
            GameObject bar = Object.Instantiate(stamina.gameObject, stamina.transform.parent);
            bar.name = "RM_MountEitrBar";

            // The copy starts on top of the original, so it is moved down in world space.
            bar.transform.position = stamina.transform.position - gap;
            _bar = bar.GetComponent<GuiBar>();

            // The colour is read once, when the bar is built.
            Color color = hud.m_eitrBarFast != null ? hud.m_eitrBarFast.GetColor() : Fallback;
            _bar.SetColor(color);

            TextMeshProUGUI text = hud.m_mountStaminaText;
            if (text != null)
            {
                // A figure inside the bar was copied along with it, so the copy is found by the
                // same relative path under the new bar.
                if (text.transform.IsChildOf(stamina.transform))
                {
                    _text = bar.transform.Find(PathFrom(stamina.transform, text.transform))
                        ?.GetComponent<TextMeshProUGUI>();
                }
                else
                {
                    // The figure sits outside the bar, so a copy of it of its own takes the companion's
                    // text, moved down the same way.
                    GameObject copy = Object.Instantiate(text.gameObject, text.transform.parent);
                    copy.name = "RM_MountEitrText";
                    copy.transform.position = text.transform.position - gap;
                    _text = copy.GetComponent<TextMeshProUGUI>();
                    _textSeparate = true;
                }
            }

            Jotunn.Logger.LogInfo($"Mount eitr bar added under '{stamina.name}' " +
                                  $"(parent '{stamina.transform.parent?.name}'), {gap.y:0.#} px below.");
            return true;
        }

        /// <summary>
        /// A root-relative slash path — named children repeat, so matching by name alone can return
        /// the wrong one.
        /// </summary>
        private static string PathFrom(Transform root, Transform child)
        {
            string path = child.name;
            Transform parent = child.parent;
            // The root's own name is left out, so the path matches the same child under the copied
            // bar.
            while (parent != null && parent != root)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }

            return path;
        }

        /// <summary>
        /// Right after the game has filled the mount panel: shows the companion's food eitr on the extra
        /// bar, or hides it when the rider is not on a bound companion that has any.
        /// </summary>
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateMount))]
        private static class Show
        {
            private static void Postfix(Hud __instance, Player player)
            {
                Sadle saddle = player != null ? player.GetDoodadController() as Sadle : null;
                Character mount = saddle != null ? saddle.m_character : null;
                RiftCompanion pet = mount != null ? mount.GetComponent<RiftCompanion>() : null;
                // This hides before calling Ensure, so a bar is never built just to be hidden.
                if (pet == null || !pet.IsBound || pet.FoodEitrMax <= 0f || pet.FoodEitr <= 0f)
                {
                    MountEitrBar.SetActive(false);
                    return;
                }

                if (!Ensure(__instance))
                {
                    return;
                }

                MountEitrBar.SetActive(true);
                // For example, 30 of 40 eitr fills 0.75. The clamp keeps the fill within 0–1 if
                // the current value passes the maximum.
                _bar.SetValue(Mathf.Clamp01(pet.FoodEitr / pet.FoodEitrMax));
                if (_text != null)
                {
                    // Rounds up, so 0.2 eitr shows 1 rather than 0.
                    _text.text = Mathf.CeilToInt(pet.FoodEitr).ToString();
                }
            }
        }
    }
}
