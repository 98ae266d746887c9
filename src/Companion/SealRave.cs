using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using RiftMagic.Companion.Rave;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace RiftMagic.Companion;

/// <summary>
/// The seal's secret: five rungs, one per ring. The fifth rung is
/// <see cref="RaveShow"/>'s: lights, sound and a dancing arena.
/// The counter below is per seal (a ZDO int) and falls back to zero when no
/// rung has come for <see cref="ResetSeconds"/>.
/// </summary>
internal class SealRave : MonoBehaviour
{
    internal const float EitrCost = 40f;

    private const string Rpc = "RM_SealRave";
    private const int Finale = 5;
    private const float ResetSeconds = 90f;
    private const float ShowRange = 60f;
    private const float SpinOnceSeconds = 0.25f;
    internal const float SpinDegreesPerSecond = 2160f;
    private const float LevitateHeight = 0.6f;
    private const float LevitateHz = 1.2f;
    internal const float RainbowHz = 1.5f;
    internal const float RainbowSaturation = 1f;
    internal const float RainbowGlow = 0.45f;
    private const float DarkFade = 1.5f;
    private const float TurnDegreesPerSecond = 35f;
    private const float SpotRadius = 10f;
    private const float DarkFog = 0.03f;
    private const float ZoomBack = 2.5f;
    private const float ZoomSeconds = 1.5f;

    private static readonly int StepKey = "RM_oiia_step".GetStableHashCode();
    private static readonly int StepTimeKey = "RM_oiia_time".GetStableHashCode();

    private ZNetView _nview;
    private Character _character;
    private Transform _visual;
    private Animator _animator;
    private Quaternion _visualRotation;
    private Vector3 _visualPosition;

    // SFX and music are separate players, both on the seal.
    private AudioSource _sfx;
    private AudioSource _music;

    private GameObject _lights;           // the stage spot and the coloured glow
    private Light _spot;
    private Light _glow;

    private const float RiseHeight = 4.5f;       // metres, ceiling included
    private const float RiseSeconds = 10f;       // from the ground to the top
    private const float SettleSeconds = 2f;      // and back down at the end

    private float _riseStart;
    private float _riseEnd;
    private float _spinUntil;   // the swing stops with the music
    private float _spinAngle;
    private float _levitateStart;
    private float _rainbowUntil;   // how long the colours run
    private float _darkUntil;      // how long the lights burn
    private float _dark;           // 0..1, the lights fading in and out
    private float _frozenUntil;    // the seal holds still on rung 4

    private Vector3 _faceDir;      // where the seal turns to on rung 4
    private bool _posed;           // the visual is out of its rest pose
    private bool _zoomed;
    private float _zoomStart;
    private float _zoomFromDistance;
    private float _zoomFromMax;

    private Renderer[] _rainbowRenderers;
    private Material[][] _rainbowOriginals;

    /// <summary>How high the seal is riding right now, metres above the ground.</summary>
    internal float Rise(float now)
    {
        if (now >= _riseEnd)
        {
            return 0f;
        }
        // The climb takes RiseSeconds and the drop the last SettleSeconds, multiplied together.
        // For example, 5 s into a long show, up = SmoothStep(0.5) = 0.5, so the seal rides at 2.25
        // m. StopShow sets _riseEnd to 0, so Rise then always returns 0.
        float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - _riseStart) / RiseSeconds));
        float down = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_riseEnd - now) / SettleSeconds));
        return RiseHeight * up * down;
    }

    /// <summary>
    /// How dark the world is: the darkest loaded seal, so two of them in
    /// shouting distance cannot wrestle over the light.
    /// Read by the EnvMan postfix every frame.
    /// </summary>
    internal static float Darkness { get; private set; }

    internal bool Frozen => Time.time < _frozenUntil;

    // Every loaded seal, so the environment can be asked about the darkest one.
    private static readonly List<SealRave> Live = new();

    private static readonly int SunFogColour = Shader.PropertyToID("_SunFogColor");
    private static readonly int SunColour = Shader.PropertyToID("_SunColor");
    private static readonly int AmbientColour = Shader.PropertyToID("_AmbientColor");
    private static readonly int Aurora = Shader.PropertyToID("_AuroraStrength");

    internal static SealRave Of(Character character) => character != null ? character.GetComponent<SealRave>() : null;

    /// <summary>
    /// Ring the bell. Returns the new rung (1-5) after sending it for everyone.
    /// Only the seal's owner counts towards its own reset, which is what keeps
    /// it exact even if two people are standing there.
    /// </summary>
    internal int Advance(Vector3 look)
    {
        // Non-owners send nothing and get 0 back, never a rung.
        if (!_nview.IsValid() || !_nview.IsOwner())
        {
            return 0;
        }

        ZDO zdo = _nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        int step = zdo.GetInt(StepKey, 0);

        // A reset that missed its mark (everyone left) must not leave the seal
        // one ring away from the stage for ever.
        if (now - zdo.GetLong(StepTimeKey, 0L) > ResetSeconds * TimeSpan.TicksPerSecond)
        {
            step = 0;
        }

        // Never past 5, even if the ZDO holds a higher value.
        step = Mathf.Min(step + 1, Finale);
        // The owner receives this RPC too, and it is RPC_Show that stores the step. Advance itself
        // writes nothing to the ZDO.
        _nview.InvokeRPC(ZNetView.Everybody, Rpc, step, look);
        return step;
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _character = GetComponent<Character>();
        _visual = transform.Find("Visual");
        _animator = GetComponentInChildren<Animator>(true);

        if (_nview == null || _character == null || _visual == null)
        {
            enabled = false;
            return;
        }

        _visualRotation = _visual.localRotation;
        _visualPosition = _visual.localPosition;

        if (_nview.IsValid())
        {
            _nview.Register<int, Vector3>(Rpc, RPC_Show);
        }

        Audio.Load();
    }

    private void OnEnable() => Live.Add(this);

    private void OnDisable()
    {
        // The seal leaves Live before the recompute, so a disabled seal can no longer hold the
        // world dark.
        Live.Remove(this);
        // This restores the camera and the original materials before the seal goes.
        EndZoom();
        StopShow();
        RecomputeDarkness();
    }

    private void RPC_Show(long sender, int step, Vector3 look)
    {
        if (_nview.IsOwner())
        {
            ZDO zdo = _nview.GetZDO();
            // After the finale the stored counter drops back to 0, so the next ring starts again
            // at rung 1. Only the owner writes it, and every rung also restamps the time that
            // Advance checks against.
            zdo.Set(StepKey, step >= Finale ? 0 : step);
            zdo.Set(StepTimeKey, ZNet.instance.GetTime().Ticks);
        }

        Player local = Player.m_localPlayer;
        bool near = local != null && Vector3.Distance(local.transform.position, transform.position) <= ShowRange;
        float now = Time.time;

        switch (step)
        {
            case 1:   // One oiia up: just the noise, loud and alarming.
                if (near) Play(Audio.Noise);
                break;

            case 2:
            case 3:
                // Rung 2 turns once over 0.25 s, and rung 3 twice over 0.5 s.
                _spinOnceStart = now;
                _spinTurns = step - 1;
                if (near) Play(Audio.Noise);
                break;

            case 4:   // The resetting oiii: stop and lock on.
                StopShow();
                look.y = 0f;
                // The seal turns to face back along the look direction, towards whoever rang it. A
                // look that is nearly vertical (under 0.1 long once flattened) has no usable
                // heading, so the seal's own back is used instead.
                _faceDir = look.sqrMagnitude > 0.01f ? -look.normalized : -transform.forward;
                // The hold lasts exactly as long as the reset window.
                _frozenUntil = now + ResetSeconds;

                // And gone dark for as long as it holds still.
                _darkUntil = _frozenUntil;
                // Only those near enough to hear the sound get the message.
                if (near && Player.m_localPlayer is { } witness)
                {
                    witness.Message(MessageHud.MessageType.Center, "...");
                }
                if (near) Play(Audio.Slow);

                if (RiddenByLocal())
                {
                    StartZoom(now);
                }

                // The crowd comes with the song: babies on their way, due
                // when the music and the dark end.
                if (_nview.IsOwner())
                {
                    double t = RaveBeat.Now;
                    // The babies are due once the freeze, the show and its outro have all played
                    // out.
                    RaveCrowd.SpawnBabies(transform.position, t, t + ResetSeconds + RaveShow.Seconds + RaveMob.OutroSeconds);
                }
                break;

            default:   // The finale: levitate, rainbow coat, dance.
                StopShow();
                // Unfreezing here also ends the rider's zoom on the next UpdateZoom, which stops
                // as soon as Frozen is false.
                _frozenUntil = 0f;
                if (RiddenByLocal())
                {
                    // Nobody sits through a light show: the rider comes off and
                    // the seal carries on.
                    local.StopDoodadControl();
                }
                // Party must run after StopShow, which zeroes every timer and stops the music-fade
                // coroutine.
                Party(now, RaveShow.Seconds);
                if (near)
                {
                    PlayMusic(RaveShow.Seconds);
                }
                if (GetComponent<RaveShow>() is { } rave)
                {
                    rave.Begin(_nview.IsOwner());
                }
                break;
        }
    }

    private void Party(float now, float seconds)
    {
        _riseStart = now;
        _riseEnd = now + seconds;         // the slow rise and fall
        Spin(now, seconds);
        _rainbowUntil = now + seconds;    // the colours cycle
        _darkUntil = now + seconds;       // and the lights go out
        StartRainbow();
    }

    /// <summary>One more swing of the body, along with the fifth rung.</summary>
    private void Spin(float now, float seconds)
    {
        // The bob restarts only when no spin is running, so extending a spin does not jerk the bob
        // back to the ground.
        if (Time.time >= _spinUntil)
        {
            _levitateStart = now;         // one long bob across the whole song
        }
        // Max, so an extension can never shorten a spin already under way.
        _spinUntil = Mathf.Max(_spinUntil, now + seconds);
    }

    private static float Length(AudioClip clip, float fallback) =>
        clip != null && clip.length > 0.1f ? clip.length : fallback;

    private float _spinOnceStart = -100f;
    private int _spinTurns = 1;

    private void Update()
    {
        float now = Time.time;
        float dt = Time.deltaTime;

        // The body swings and bobs while the song plays.
        float bob = 0f;
        float turn = 0f;
        if (now < _spinUntil)
        {
            // 2160°/s is six turns a second. Wrapping at 360 keeps the angle small.
            _spinAngle = (_spinAngle + SpinDegreesPerSecond * dt) % 360f;
            turn = _spinAngle;
            float held = now - _levitateStart;
            // The bob goes from 0 to 0.6 m and back, about every 0.83 s at 1.2 Hz. The clamp fades
            // it in over the first half second.
            bob = LevitateHeight * 0.5f * (1f - Mathf.Cos(held * LevitateHz * Mathf.PI * 2f))
                * Mathf.Clamp01(held * 2f);
            bob += Rise(now);
        }
        else
        {
            _spinAngle = 0f;
            // _spinOnceStart at -100 puts t far outside [0, 1), so no one-off turn plays.
            float t = (now - _spinOnceStart) / (SpinOnceSeconds * _spinTurns);
            if (t >= 0f && t < 1f)
            {
                // t = 1 is excluded, so the turn ends on the rest angle rather than on a full 360.
                turn = 360f * _spinTurns * Mathf.SmoothStep(0f, 1f, t) % 360f;
            }
        }

        // The rest pose is written back only once, on the frame the pose ends. After that the
        // transform is left alone.
        if (turn != 0f || bob != 0f)
        {
            _visual.localRotation = _visualRotation * Quaternion.Euler(0f, turn, 0f);
            _visual.localPosition = _visualPosition + Vector3.up * bob;
            _posed = true;
        }
        else if (_posed)
        {
            _visual.localRotation = _visualRotation;
            _visual.localPosition = _visualPosition;
            _posed = false;
        }

        if (_rainbowRenderers != null)
        {
            if (now < _rainbowUntil)
            {
                Rainbow(now);
            }
            else
            {
                EndRainbow();
            }
        }

        // Frozen means still: no movement, no animation.
        if (_animator != null)
        {
            float want = Frozen ? 0f : 1f;
            // Written only on a change, not every frame.
            if (_animator.speed != want) _animator.speed = want;
        }

        UpdateDark(now, dt);
        UpdateZoom(now);
    }

    /// <summary>
    /// Only the rider's own camera peels away. Everyone else watching from the
    /// square gets the seal's arc like before, not a view with no player in it.
    /// </summary>
    private bool RiddenByLocal()
    {
        Player local = Player.m_localPlayer;
        Sadle sadle = local != null ? local.GetDoodadController() as Sadle : null;
        return sadle != null && sadle.m_character == _character;
    }

    private void StartZoom(float now)
    {
        GameCamera cam = GameCamera.instance;
        if (cam == null || _zoomed)
        {
            return;
        }

        _zoomed = true;
        _zoomStart = now;
        _zoomFromDistance = cam.m_distance;
        _zoomFromMax = cam.m_maxDistance;
        // The camera's limit is raised first, or the pulled-back distance would be clamped to the
        // old maximum.
        cam.m_maxDistance = Mathf.Max(_zoomFromMax, _zoomFromDistance + ZoomBack);
    }

    /// <summary>Peel the camera back - never closer, the player may have pulled out themselves.</summary>
    private void UpdateZoom(float now)
    {
        if (!_zoomed)
        {
            return;
        }

        GameCamera cam = GameCamera.instance;
        if (cam == null || !Frozen)
        {
            EndZoom();
            return;
        }

        float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - _zoomStart) / ZoomSeconds));
        // Max, so the camera is never pulled closer than the player has put it.
        cam.m_distance = Mathf.Max(cam.m_distance, _zoomFromDistance + ZoomBack * t);
    }

    private void EndZoom()
    {
        if (!_zoomed)
        {
            return;
        }
        _zoomed = false;

        GameCamera cam = GameCamera.instance;
        if (cam == null)
        {
            return;
        }

        cam.m_maxDistance = _zoomFromMax;
        // The old distance comes back, but never past the restored limit.
        cam.m_distance = Mathf.Min(_zoomFromDistance, _zoomFromMax);
    }

    // ------------------------------------------------------------------ audio

    private void Play(AudioClip clip)
    {
        if (clip == null)
        {
            return;
        }
        EnsureSources();
        _sfx.PlayOneShot(clip);
    }

    /// <summary>
    /// Plays the song for the length of the show, looping if the show is the
    /// longer of the two, and fades it out over the last seconds.
    /// Cut short in <see cref="StopShow"/> if the show ends first.
    /// </summary>
    private void PlayMusic(float seconds)
    {
        if (Audio.Music == null)
        {
            return;
        }
        EnsureSources();
        _music.clip = Audio.Music;
        // The clip loops only when the show outlasts it by more than 0.1 s.
        _music.loop = seconds > Audio.Music.length + 0.1f;
        _music.time = 0f;
        _music.volume = 1f;
        _music.Play();
        StartCoroutine(FadeMusic(seconds));
    }

    private IEnumerator FadeMusic(float seconds)
    {
        // The music fades linearly over the last SettleSeconds; in a 60 s show the fade starts at
        // 58 s. StopShow's StopAllCoroutines cancels the fade.
        yield return new WaitForSeconds(Mathf.Max(0f, seconds - SettleSeconds));
        for (float t = 0f; t < SettleSeconds && _music != null; t += Time.deltaTime)
        {
            _music.volume = 1f - t / SettleSeconds;
            yield return null;
        }
        if (_music != null)
        {
            _music.Stop();
        }
    }

    private void EnsureSources()
    {
        // Both sources are made together, so a non-null _sfx means _music exists too.
        if (_sfx != null)
        {
            return;
        }

        GameObject holder = new("RM_oiia_audio");
        holder.transform.SetParent(transform, false);
        _sfx = MakeSource(holder, Audio.SfxGroup, 6f);
        _music = MakeSource(holder, Audio.MusicGroup, 15f);
    }

    private static AudioSource MakeSource(GameObject holder, AudioMixerGroup group, float minDistance)
    {
        AudioSource source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;   // 3D, so it fades with distance from the seal
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = minDistance;
        // Silent at ShowRange, the same 60 m that decides who counts as near.
        source.maxDistance = ShowRange;
        source.dopplerLevel = 0f;
        source.outputAudioMixerGroup = group;   // the game's own route, so the slider is obeyed
        return source;
    }

    // ----------------------------------------------------------------- rainbow

    private void StartRainbow()
    {
        // A second start would copy the copies and lose the real originals.
        if (_rainbowRenderers != null)
        {
            return;
        }

        // Particle renderers keep their own colours.
        _rainbowRenderers = [.. _visual.GetComponentsInChildren<Renderer>(true)
            .Where(r => r is not ParticleSystemRenderer)];
        _rainbowOriginals = new Material[_rainbowRenderers.Length][];

        for (int i = 0; i < _rainbowRenderers.Length; i++)
        {
            // Each renderer gets its own copies, so tinting never reaches materials shared with
            // other objects. The originals are kept to be put back.
            _rainbowOriginals[i] = _rainbowRenderers[i].sharedMaterials;
            _rainbowRenderers[i].sharedMaterials =
            [
                .. _rainbowOriginals[i].Select(m => m != null ? new Material(m) : null)
            ];
        }
    }

    private void Rainbow(float now)
    {
        for (int r = 0; r < _rainbowRenderers.Length; r++)
        {
            Renderer renderer = _rainbowRenderers[r];
            if (renderer == null)
            {
                continue;
            }

            Material[] materials = renderer.sharedMaterials;
            for (int m = 0; m < materials.Length; m++)
            {
                if (materials[m] == null)
                {
                    continue;
                }

                Color colour = Color.HSVToRGB(
                    Mathf.Repeat(now * RainbowHz + (r * 0.13f) + (m * 0.07f), 1f),
                    RainbowSaturation,
                    1f);

                if (materials[m].HasProperty("_Color"))
                {
                    materials[m].SetColor("_Color", colour);
                }
                if (materials[m].HasProperty("_EmissionColor"))
                {
                    // The keyword has to be on, or a shader with this property may not show
                    // emission.
                    materials[m].EnableKeyword("_EMISSION");
                    materials[m].SetColor("_EmissionColor", colour * RainbowGlow);
                }
            }
        }
    }

    private void EndRainbow()
    {
        if (_rainbowRenderers == null)
        {
            return;
        }

        for (int i = 0; i < _rainbowRenderers.Length; i++)
        {
            Renderer renderer = _rainbowRenderers[i];
            if (renderer == null)
            {
                continue;
            }

            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null)
                {
                    // Only the copies made in StartRainbow are destroyed here. The originals are
                    // restored next.
                    Destroy(material);
                }
            }
            renderer.sharedMaterials = _rainbowOriginals[i];
        }

        _rainbowRenderers = null;
        _rainbowOriginals = null;
    }

    // ------------------------------------------------------------------ dark

    /// <summary>Fade the light in and out, hue and all.</summary>
    private void UpdateDark(float now, float dt)
    {
        // Only the square with the seal in it goes dark; everyone else's sun
        // keeps burning. So the show is felt and heard by whoever is there,
        // not forgone by them.
        Player player = Player.m_localPlayer;
        bool near = player != null && Vector3.Distance(player.transform.position, transform.position) <= ShowRange;
        // A full fade takes DarkFade seconds either way. Walking out of range fades the dark out
        // for that player alone.
        float target = now < _darkUntil && near ? 1f : 0f;
        float old = _dark;
        _dark = Mathf.MoveTowards(_dark, target, dt / DarkFade);

        if (_dark > 0f)
        {
            EnsureLights();
        }

        if (_lights != null)
        {
            _lights.SetActive(_dark > 0f);
            if (_dark > 0f)
            {
                // The same hue cycle the rainbow uses, dimmed for white light, so
                // the seal and the stage agree on what colour it is.
                Color hue = Color.HSVToRGB(Mathf.Repeat(now * RainbowHz * 0.5f, 1f),
                    0.35f, 1f);

                _spot.intensity = 7f * _dark;

                // While the show runs, the beam steps through the colours with
                // the track, one step a bar; otherwise it is white.
                RaveShow rave = GetComponent<RaveShow>();
                if (rave != null && rave.Running)
                {
                    // Four beats make a bar. The colour holds for a bar and blends to the next
                    // over that bar's first beat, moving 0.17 round the hue wheel each bar.
                    float beat = RaveBeat.Beats(rave.Start) / 4f;
                    float pulse = Mathf.Floor(beat)
                        + Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((beat - Mathf.Floor(beat))
                            * 4f));
                    _spot.color = RaveBeat.Hue(pulse * 0.17f, 0.75f);
                }
                else
                {
                    _spot.color = Color.white;
                }

                // The glow rides with the seal and takes the rainbow's hue.
                _glow.intensity = 2.2f * _dark;
                // The glow follows the seal up as it rises.
                _glow.transform.localPosition = Vector3.up * (2f + Rise(now));
                _glow.color = hue;
            }
        }

        // Darkness is shared across all seals, so it is recomputed only when this seal's value
        // changed.
        if (old != _dark)
        {
            RecomputeDarkness();
        }
    }

    private void EnsureLights()
    {
        if (_lights != null)
        {
            return;
        }

        _lights = new GameObject("RM_oiia_lights");
        _lights.transform.SetParent(transform, false);

        // A spot from straight above, the traditional circle of light with
        // everything outside it black. The square around it becomes the
        // stage, and the crowd standing outside it becomes its audience.
        GameObject spotObj = new("spot");
        spotObj.transform.SetParent(_lights.transform, false);
        spotObj.transform.localPosition = Vector3.up * 12f;
        spotObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);   // down
        _spot = spotObj.AddComponent<Light>();
        _spot.type = LightType.Spot;
        _spot.range = 25f;
        // For a spot 12 m up, 2·atan(10/12) ≈ 79.6°, which lights a circle of SpotRadius (10 m) on
        // the ground.
        _spot.spotAngle = 2f * Mathf.Atan(SpotRadius / 12f) * Mathf.Rad2Deg;
        _spot.color = Color.white;
        _spot.shadows = LightShadows.Soft;

        // And a small coloured light glowing around the seal itself, so it is
        // not standing inside a torch - it is the thing the stage is for.
        GameObject glowObj = new("glow");
        glowObj.transform.SetParent(_lights.transform, false);
        glowObj.transform.localPosition = Vector3.up * 2f;
        _glow = glowObj.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.range = 10f;
    }

    private static void RecomputeDarkness()
    {
        float darkest = 0f;
        foreach (SealRave seal in Live)
        {
            darkest = Mathf.Max(darkest, seal._dark);
        }
        Darkness = darkest;
    }

    /// <summary>Nothing of the show should outlive the seal - or the host's patience.</summary>
    private void StopShow()
    {
        _spinUntil = 0f;
        _spinOnceStart = -100f;
        _riseEnd = 0f;
        _rainbowUntil = 0f;
        _darkUntil = 0f;
        EndRainbow();

        if (_music != null)
        {
            _music.Stop();
        }
        if (_sfx != null)
        {
            _sfx.Stop();
        }
        StopAllCoroutines();
    }

    // ------------------------------------------------------------------ patches

    /// <summary>While the show is running, the seal stands still.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "UpdateWalking")]
    private static class Stare
    {
        private static void Prefix(Character __instance)
        {
            // This runs for every character every frame, so it exits at once when no seal is
            // loaded.
            if (Live.Count == 0) return;
            SealRave seal = Of(__instance);
            if (seal == null || !seal.Frozen) return;

            // Zero first, so the animator and anything reading the speed agree.
            __instance.m_moveDir = Vector3.zero;
            __instance.m_run = false;
        }

        /// <summary>
        /// Turns the frozen seal slowly towards the direction it was given on
        /// rung 4.
        /// </summary>
        private static void Postfix(Character __instance, float dt)
        {
            if (Live.Count == 0) return;
            SealRave seal = Of(__instance);
            // A zero facing would give LookRotation nothing to aim at.
            if (seal == null || !seal.Frozen || seal._faceDir.sqrMagnitude < 0.01f) return;

            Quaternion want = Quaternion.LookRotation(seal._faceDir, Vector3.up);
            Quaternion turned = Quaternion.RotateTowards(__instance.transform.rotation, want,
                TurnDegreesPerSecond * dt);
            __instance.transform.rotation = turned;
            // The look direction is kept on the new rotation so walking code does not turn the
            // seal back.
            __instance.SetLookDir(turned * Vector3.forward);
        }
    }

    /// <summary>
    /// The whole square goes dark: sun and ambient swallowed, fog taken to
    /// black, the aurora put out. Whatever else the environment computed that
    /// frame is levelled down towards that, in proportion to Darkness.
    /// While Darkness is zero the patch changes nothing.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EnvMan), "SetEnv")]
    private static class DimTheWorld
    {
        private static void Postfix(EnvMan __instance)
        {
            float dark = Darkness;
            // At zero, the frame's environment is left exactly as computed.
            if (dark <= 0f)
            {
                return;
            }

            Light sun = __instance.m_dirLight;

            if (sun != null)
            {
                sun.intensity *= 1f - dark;
            }

            // Ambient light is lerped towards 1.5% of itself.
            RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight,
                RenderSettings.ambientLight * 0.015f, dark);

            RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, Color.black, dark);
            __instance.m_sunFogColor = Color.Lerp(__instance.m_sunFogColor, Color.black, dark);
            // Fog is thickened to at least DarkFog but never thinned.
            RenderSettings.fogDensity = Mathf.Lerp(
                RenderSettings.fogDensity, Mathf.Max(RenderSettings.fogDensity, DarkFog), dark);

            // The shader globals, so the sky and the atmosphere agree...
            Shader.SetGlobalColor(SunFogColour, __instance.m_sunFogColor);
            // The sun's shader colour carries the dimmed intensity. With no sun it is black.
            Shader.SetGlobalColor(SunColour, sun != null ? sun.color * sun.intensity : Color.black);
            Shader.SetGlobalColor(AmbientColour, RenderSettings.ambientLight);

            // ...and out goes the night sky, which is what makes it a stage.
            Shader.SetGlobalFloat(Aurora, Shader.GetGlobalFloat(Aurora) * (1f - dark));
        }
    }

    // ------------------------------------------------------------------ console

    /// <summary>
    /// The five rungs by hand: "rift_oiia 1" .. "rift_oiia 5" on the nearest seal.
    /// </summary>
    internal class Command : ConsoleCommand
    {
        public override string Name => "rift_oiia";
        public override string Help => "[1-5] - play a rung of the seal's secret on the nearest seal";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (args.Length < 1 || !int.TryParse(args[0], out int step))
            {
                step = 1;
            }
            // A missing or unreadable argument plays rung 1.
            step = Mathf.Clamp(step, 1, 5);

            // This picks the nearest loaded seal at any distance. The message below shows only
            // when none are loaded.
            SealRave seal = Live
                .Where(r => r != null && r._nview.IsValid())
                .OrderBy(r => Vector3.Distance(r.transform.position, player.transform.position))
                .FirstOrDefault();

            if (seal == null)
            {
                Console.instance.Print("No seal nearby.");
                return;
            }

            // This skips Advance, so the rung need not follow the counter. The owner still records
            // it in RPC_Show.
            seal._nview.InvokeRPC(ZNetView.Everybody, Rpc, step, player.GetLookDir());
            Console.instance.Print($"Rung {step}. Sounds loaded: noise {Audio.Noise != null}, music {Audio.Music != null}, slow {Audio.Slow != null}.");
        }
    }

    // ------------------------------------------------------------------ sounds

    /// <summary>
    /// The three Oiia clips, shipped as embedded resources and unpacked to the
    /// temporary cache the first time they are needed - the mod is one dll,
    /// so audio cannot come from the usual asset bundle.
    /// </summary>
    internal static class Audio
    {
        private static readonly string[] Extensions = ["ogg", "wav", "mp3"];
        private static readonly AudioType[] Types = [AudioType.OGGVORBIS, AudioType.WAV, AudioType.MPEG];
        private const string ResourcePrefix = "RiftMagic.easter.";

        internal static AudioClip Noise { get; private set; }
        internal static AudioClip Music { get; private set; }
        internal static AudioClip Slow { get; private set; }

        private static bool _started;
        private static AudioMixerGroup _sfxGroup;

        // The game's own seal sound decides the output route.
        internal static AudioMixerGroup SfxGroup
        {
            get
            {
                if (_sfxGroup == null && ZNetScene.instance != null)
                {
                    GameObject idle = ZNetScene.instance.GetPrefab("sfx_seal_idle");
                    // The route is cached once found. Before ZNetScene exists this stays null and
                    // is tried again on the next read.
                    _sfxGroup = idle != null ? idle.GetComponentInChildren<AudioSource>(true)?.outputAudioMixerGroup : null;
                }
                return _sfxGroup;
            }
        }

        /// <summary>
        /// Without a music source, music goes out on the seal's sound route.
        /// </summary>
        internal static AudioMixerGroup MusicGroup =>
            MusicMan.instance != null && MusicMan.instance.m_musicSource != null
                ? MusicMan.instance.m_musicSource.outputAudioMixerGroup
                : SfxGroup;

        internal static void Load()
        {
            if (_started)
            {
                return;
            }
            // The flag is set before loading, so a clip that fails is never retried.
            _started = true;

            GameObject runner = new("RM_oiia_loader");
            // The loader outlives scene changes, so its coroutine is not cut off mid-load.
            DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<Runner>().StartCoroutine(LoadAll(runner));
        }

        private static IEnumerator LoadAll(GameObject runner)
        {
            // The clips load one after another and stay null until ready. Play and PlayMusic skip
            // a null clip.
            yield return LoadOne("oiia", c => Noise = c);
            yield return LoadOne("oiia_rave", c => Music = c);
            yield return LoadOne("oiia_slow", c => Slow = c);
            Destroy(runner);
        }

        private static IEnumerator LoadOne(string name, Action<AudioClip> done)
        {
            Assembly assembly = typeof(SealRave).Assembly;

            string resource = null;
            AudioType type = AudioType.UNKNOWN;
            // The first match in ogg, wav, mp3 order wins. Extensions and Types must stay
            // index-aligned.
            for (int i = 0; i < Extensions.Length; i++)
            {
                string candidate = ResourcePrefix + name + "." + Extensions[i];
                if (assembly.GetManifestResourceInfo(candidate) != null)
                {
                    resource = candidate;
                    type = Types[i];
                    break;
                }
            }

            if (resource == null)
            {
                yield break;   // not shipped - the show keeps its visuals
            }

            // For example, "RiftMagic.easter.oiia.ogg" unpacks to "rm_oiia.ogg". File.Create
            // overwrites any earlier copy.
            string path = Path.Combine(Application.temporaryCachePath,
                "rm_" + resource.Substring(ResourcePrefix.Length));
            try
            {
                using Stream source = assembly.GetManifestResourceStream(resource);
                using FileStream target = File.Create(path);
                source.CopyTo(target);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Could not unpack a sound: " + e.Message);
                yield break;
            }

            using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Jotunn.Logger.LogWarning("Could not load a sound: " + request.error);
                yield break;
            }

            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            // An empty clip counts as a failure, and done is not called.
            if (clip == null || clip.length <= 0f)
            {
                Jotunn.Logger.LogWarning($"Sound '{name}' could not be decoded.");
                yield break;
            }

            clip.name = name;
            Jotunn.Logger.LogInfo($"Loaded sound '{name}' ({clip.length:0.0} s).");
            done(clip);
        }

        private class Runner : MonoBehaviour { }
    }
}
