using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RiftMagic.Companion
{
    /// <summary>
    /// Center messages that hold a little longer before fading: the vanilla fade entry is
    /// taken out of the buffer and the message fades out on its own timer instead.
    /// </summary>
    internal static class LingeringMessage
    {
        internal const float DefaultHold = 6f;

        private const float FadeSeconds = 4f;

        internal static void Show(string text, float hold = DefaultHold)
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null) return;

            hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);

            // Leave timing to vanilla unless the newest fade entry is this message's and
            // has not started showing yet.
            List<MessageHud.CrossFadeText> buffer = hud._crossFadeTextBuffer;
            int last = buffer.Count - 1;
            // The alpha check ensures the entry has not started fading, so removing it cannot cut
            // a fade midway.
            if (last < 0 || buffer[last].text != hud.m_messageCenterText || buffer[last].alpha > 0f)
            {
                return;
            }

            // Remove the vanilla entry before it can fade.
            buffer.RemoveAt(last);
            // The shown text is captured so a later message can be told apart when the hold ends.
            hud.StartCoroutine(FadeLater(hud, hud.m_messageCenterText.text, hold));
        }

        private static IEnumerator FadeLater(MessageHud hud, string shown, float hold)
        {
            // Realtime waiting keeps the hold unaffected by pause or time scale, and the fade also
            // ignores time scale.
            yield return new WaitForSecondsRealtime(hold);

            // A newer message in the text box keeps its own timing.
            if (hud == null || hud.m_messageCenterText.text != shown) yield break;

            hud.m_messageCenterText.CrossFadeAlpha(0f, FadeSeconds, true);
        }
    }
}
