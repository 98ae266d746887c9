using System.Collections.Generic;
using UnityEngine;

namespace RiftMagic.Companion.Rave
{
    /// The seal's fifth rung: the show itself. Its transform is the party's
    /// centre. The owner brings the crowd; every peer runs the dancers and the
    /// lasers off the shared beat for the length of the song and the wind-down.
    internal sealed class RaveShow : MonoBehaviour
    {
        /// How long the song runs, as the seal's own party does.
        internal const float Seconds = 60f;

        /// How long the lasers take to come up and to go out.
        private const float FadeSeconds = 2f;

        /// Every show there is, running or not.
        internal static readonly List<RaveShow> Live = new List<RaveShow>();

        internal bool Running { get; private set; }

        /// When the song started, on the beat's clock.
        internal double Start { get; private set; }

        /// When the song ends and the wind-down begins.
        internal double EndTime { get; private set; }

        private RaveDancers _dancers;
        private RaveLasers _lasers;

        private void Awake()
        {
            Live.Add(this);
        }

        private void OnDestroy()
        {
            // Stop runs before leaving Live, so a destroyed show takes its dancers and lasers with
            // it.
            Stop();
            Live.Remove(this);
        }

        /// Starts the show here; the owner of the seal is the one who brings the crowd.
        internal void Begin(bool owner)
        {
            // Stopping first means a second Begin tears down the old dancers and lasers instead of
            // running two sets.
            Stop();
            Start = RaveBeat.Now;
            EndTime = Start + Seconds;
            Running = true;
            if (owner)
            {
                // The crowd's end time includes the wind-down, so it is timed to leave when the
                // show stops.
                RaveCrowd.Spawn(transform.position, Start, EndTime + RaveMob.OutroSeconds);
            }
            _dancers = new RaveDancers(transform.position, Start);
            _lasers = new RaveLasers(transform, Start);
        }

        private void Update()
        {
            if (!Running)
            {
                return;
            }
            double now = RaveBeat.Now;
            double over = EndTime + RaveMob.OutroSeconds;
            if (now >= over)
            {
                Stop();
                return;
            }
            // Lasers ramp up over the first two seconds and dim over the last two of the
            // wind-down. At 0.5 s in the fade is 0.25, mid-song it is 1, and one second before the
            // end it is 0.5.
            float fade = Mathf.Clamp01((float)System.Math.Min(now - Start, over - now) / FadeSeconds);
            _dancers.Update();
            _lasers.Update(fade);
        }

        private void Stop()
        {
            Running = false;
            _dancers?.Destroy();
            _lasers?.Destroy();
            _dancers = null;
            _lasers = null;
        }
    }
}
