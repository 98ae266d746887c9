using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    ///     Breath flames that let go of whatever they are attached to after a moment, stop
    ///     emitting, and are destroyed once the remaining particles have faded.
    /// </summary>
    internal class BreathFlames : MonoBehaviour
    {
        private const float LetGoAt = 1.4f;
        private const float FadeFor = 1.8f;

        private void Update()
        {
            _age += Time.deltaTime;
            if (_released || _age < LetGoAt) return;
            _released = true;

            transform.SetParent(null, true);
            foreach (var system in GetComponentsInChildren<ParticleSystem>())
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(gameObject, FadeFor);
        }

        private float _age;
        private bool _released;
    }
}
