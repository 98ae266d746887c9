using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Items
{
    /// <summary>
    /// Vanilla-derived configuration helpers for the Riftwalker Staff.
    /// </summary>
    internal static class StaffBuilder
    {
        /// <summary>
        /// Extracts a clone of <paramref name="source"/> as a standalone attack.
        /// </summary>
        internal static Attack CloneAttack(Attack source)
        {
            // A null source yields a default attack, never null.
            return source != null ? source.Clone() : new Attack();
        }

        /// <summary>
        /// Creates a minimal carrier prefab that holds one spell hook, with every
        /// mesh stripped away. <see cref="Attack"/> needs a real prefab to spawn
        /// from.
        /// </summary>
        internal static GameObject MakeSpellCarrier<T>(string name) where T : MonoBehaviour
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(name, false);
            Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            Object.DestroyImmediate(prefab.GetComponent<BoxCollider>());
            prefab.AddComponent<T>();
            return prefab;
        }

        /// <summary>
        /// Configures an attack that releases the projectile — which carries our
        /// spell — instantly along the cast direction, with no charge and no
        /// spread.
        /// </summary>
        internal static void ConfigureInstantCast(Attack attack, GameObject castPrefab, float eitrCost)
        {
            // A null attack is skipped silently.
            if (attack == null) return;
            ConfigureCommon(attack, castPrefab, eitrCost);
            // Equal min and max velocity give every cast the same speed.
            attack.m_projectileVel = 1f;
            attack.m_projectileVelMin = 1f;
            // Zero at both ends gives no spread.
            attack.m_projectileAccuracy = 0f;
            attack.m_projectileAccuracyMin = 0f;
        }

        /// <summary>
        /// Configures an attack whose projectile travels forward until it hits.
        /// </summary>
        internal static void ConfigureProjectileCast(Attack attack, GameObject projectile, float eitrCost)
        {
            if (attack == null) return;
            ConfigureCommon(attack, projectile, eitrCost);
        }

        private static void ConfigureCommon(Attack attack, GameObject prefab, float eitrCost)
        {
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = prefab;
            attack.m_projectiles = 1;
            attack.m_attackEitr = eitrCost;
            // Casting costs eitr only, never stamina.
            attack.m_attackStamina = 0f;
            // Cleared so the projectile is the only thing the attack spawns.
            attack.m_spawnOnTrigger = null;
            // A one-shot cast must be released by the animation itself.
            attack.m_bowDraw = false;
            attack.m_requiresReload = false;
        }

        /// <summary>
        /// Clones an existing item's attack, with its cast animation, for ours to use.
        /// </summary>
        internal static Attack BorrowAttack(string itemPrefabName)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(itemPrefabName);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning($"Could not find '{itemPrefabName}' to borrow its cast animation.");
                return null;
            }

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                Jotunn.Logger.LogWarning($"'{itemPrefabName}' is not an item; cannot borrow its cast animation.");
                return null;
            }

            Attack source = item.m_itemData.m_shared.m_attack;
            // An empty animation marks an inert attack, so such a source has nothing to borrow.
            if (source == null || string.IsNullOrEmpty(source.m_attackAnimation))
            {
                Jotunn.Logger.LogWarning($"'{itemPrefabName}' has no usable attack animation to borrow.");
                return null;
            }

            return source.Clone();
        }

        /// <summary>
        /// Stretches an effect's particles so they fill a cast. Lowering
        /// simulationSpeed with loop on keeps the effect running for the full
        /// duration instead of ending early.
        /// </summary>
        internal static void StretchEffect(GameObject prefab, float targetSeconds)
        {
            // Targets at or below 0.01s are ignored, which also keeps the division below away from
            // zero.
            if (prefab == null || targetSeconds <= 0.01f) return;

            // Inactive children are included so parts that switch on later are slowed too.
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            if (systems.Length == 0) return;

            float longestDuration = 0f;
            foreach (ParticleSystem system in systems)
                longestDuration = Mathf.Max(longestDuration, system.main.duration);
            // Systems with no real duration give no ratio to work from, so the prefab is left
            // unchanged.
            if (longestDuration <= 0.01f) return;

            // Ratio of natural to wanted length, e.g. 2s over 5s gives 0.4x. A target shorter than
            // the effect clamps to 1, so effects are only ever slowed. 2s over 100s clamps to
            // 0.05x, stretching only to 40s.
            float speed = Mathf.Clamp(longestDuration / targetSeconds, 0.05f, 1f);
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.MainModule main = system.main;
                main.simulationSpeed = speed;
                main.loop = true;
            }

            // Animated effect pieces carry their own Animator; slow those to match.
            foreach (Animator animator in prefab.GetComponentsInChildren<Animator>(true))
                animator.speed = speed;

            Jotunn.Logger.LogInfo($"Stretched '{prefab.name}' effect ({longestDuration:0.##}s) over {targetSeconds:0.##}s at {speed:0.###}x.");
        }

        /// <summary>
        /// Logs a normalized view of a cast so what will actually play is not a guess.
        /// </summary>
        internal static void LogAttack(string label, Attack attack)
        {
            if (attack == null)
            {
                Jotunn.Logger.LogInfo($"{label}: no attack");
                return;
            }

            // Chain levels take precedence over random animations. An anim 'swing' with 3 chain
            // levels logs as 'swing<0..2>'.
            string trigger = attack.m_attackChainLevels > 1
                ? $"{attack.m_attackAnimation}<0..{attack.m_attackChainLevels - 1}>"
                : attack.m_attackRandomAnimations >= 2
                    ? $"{attack.m_attackAnimation}<0..{attack.m_attackRandomAnimations - 1}>"
                    : attack.m_attackAnimation;

            Jotunn.Logger.LogInfo(
                $"{label}: anim='{attack.m_attackAnimation}' chain={attack.m_attackChainLevels} " +
                $"random={attack.m_attackRandomAnimations} -> trigger '{trigger}'");
        }

        /// <summary>
        /// A secondary attack that deliberately does nothing. An attack with an empty
        /// animation plays no cast animation and spawns no projectile — a quiet stop.
        /// </summary>
        /// <remarks>
        /// Deliberately <b>not</b> a clone of the primary.
        /// </remarks>
        internal static Attack InertAttack()
        {
            return new Attack { m_attackAnimation = string.Empty };
        }

        /// <summary>
        /// Tints a prefab's own renderer materials, cloning each material and
        /// changing only its colors.
        /// </summary>
        internal static void Tint(GameObject prefab, Color tint, float emissionBoost = 0.6f)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0) continue;

                Material[] tinted = new Material[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    // A null slot stays null in the new array, so slot indices still line up with
                    // submeshes.
                    if (materials[i] == null) continue;
                    // Each material is copied, so other objects sharing the original keep their
                    // colors.
                    Material copy = new Material(materials[i]);
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", tint);
                    // Color times float scales alpha as well. With the default 0.6, white emits at
                    // 0.6 on every channel.
                    if (copy.HasProperty("_EmissionColor")) copy.SetColor("_EmissionColor", tint * emissionBoost);
                    tinted[i] = copy;
                }
                // The whole array is assigned back, since editing the array returned by
                // sharedMaterials does not change the renderer.
                renderer.sharedMaterials = tinted;
            }
        }

        /// <summary>
        /// Tints the prefab's particles and lights. The configured glow scale
        /// multiplies light range and intensity: 1 keeps them, 0 turns them off.
        /// </summary>
        internal static void TintEffects(GameObject prefab, Color tint)
        {
            foreach (ParticleSystem system in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(tint);
            }

            // Negative settings become 0 and anything above 1.4 is capped. Values between 1 and
            // 1.4 brighten lights.
            float glowScale = Mathf.Clamp(RiftConfig.StaffGlowScale.Value, 0f, 1.4f);

            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = tint;
                // Scaling multiplies the current values, so running this twice on the same prefab
                // compounds the change.
                light.range = light.range * glowScale;
                light.intensity = light.intensity * glowScale;
            }
        }
    }
}
