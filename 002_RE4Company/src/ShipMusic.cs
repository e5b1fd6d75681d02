/*
 * Plays a looping background theme while the local player is in the ship during the ship phase,
 * wearing the suit `LeonSuit.IsLeon` checks, with the option enabled and a session connected.
 * `Tick` must run every frame. It creates the audio objects on first need, starts playback once
 * per active period, and fades volume in and out. The full clip plays once as an intro, then a
 * separate clip cut from the loop region repeats. `Dispose` tears down the shared static state so
 * the next `Tick` rebuilds it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using UnityEngine;

namespace RE4Company;

public static class ShipMusic
{
    /// <summary>
    /// Owns both AudioSources; null means `Create` has not run or `Dispose` has cleared it.
    /// </summary>
    private static GameObject root;
    private static AudioSource intro, repeat;
    /// <summary>
    /// Runtime clip holding only the loop region. It is not part of `root`, so `Dispose` destroys
    /// it separately.
    /// </summary>
    private static AudioClip loop;
    /// <summary>
    /// True from scheduling until the fade-out reaches zero. While it stays true, wanting the music
    /// again only raises the volume and does not restart playback.
    /// </summary>
    private static bool running;
    /// <summary>
    /// Current volume shared by both sources.
    /// </summary>
    private static float gain;

    [SuppressMessage("Style", "IDE1006", Justification = "Original RE4 save-theme loop markers")]
    [SuppressMessage("Performance", "CA1812", Justification = "Deserialized")]
    [Serializable]
    private sealed class Definition
    {
        /// <summary>
        /// `loop_start` and `loop_length` are sample frames within the full clip.
        /// </summary>
        public int index;
        public int loop_start;
        public int loop_length;
    }

    public static void Tick()
    {
        var player = Controller.Player;
        var round = StartOfRound.Instance;
        bool want = Plugin.OrbitMusic.Value && Session.Connected && round != null &&
            round.inShipPhase && player != null && player.isPlayerControlled &&
            !player.isPlayerDead && player.isInHangarShipRoom && LeonSuit.IsLeon(player);
        if (want && root == null) Create();
        if (root == null) return;
        if (want && !running)
        {
            running = true;
            double schedule = AudioSettings.dspTime + .12;
            var definition = UiDataJson.Read<Definition>(
                File.ReadAllText(Path.Combine(Plugin.AssetPath, "audio", "ship_music.json")), "ship music");
            // The switch time is the end of the loop region, in seconds. For example, with start
            // 44100, length 88200 and 44100 Hz, the repeat clip starts 3 s after `schedule`.
            double loopAt = schedule + (double)(definition.loop_start + definition.loop_length) / intro.clip.frequency;
            intro.PlayScheduled(schedule);
            // Cutting the intro at the same DSP time the repeat starts gives a gapless handover.
            intro.SetScheduledEndTime(loopAt);
            repeat.PlayScheduled(loopAt);
        }
        // Moves 0.3 per unscaled second toward 0.05, so a full fade-in or fade-out takes about
        // 0.17 s.
        gain = Mathf.MoveTowards(gain, want ? .05f : 0, Time.unscaledDeltaTime * .3f);
        intro.volume = repeat.volume = gain;
        // Sources stop only after the fade reaches silence. The objects are kept, so the next
        // start replays from the intro.
        if (!want && running && gain <= 0) { intro.Stop(); repeat.Stop(); running = false; }
    }

    private static void Create()
    {
        var definition = UiDataJson.Read<Definition>(
            File.ReadAllText(Path.Combine(Plugin.AssetPath, "audio", "ship_music.json")), "ship music");
        var full = Assets.Sound("bio4bgm", definition.index);
        // The region must lie inside the full clip, or `GetData` would read past its end.
        if (definition.loop_start < 0 || definition.loop_length <= 0 ||
            definition.loop_start + definition.loop_length > full.samples)
            throw new InvalidOperationException("Invalid save-theme loop region");
        // `GetData` returns interleaved samples, so the buffer holds `loop_length` frames times
        // the channel count.
        var data = new float[definition.loop_length * full.channels];
        if (!full.GetData(data, definition.loop_start))
            throw new InvalidOperationException("Could not read save-theme PCM");
        loop = AudioClip.Create("Original RE4 save-theme loop", definition.loop_length,
            full.channels, full.frequency, false);
        loop.SetData(data, 0);
        root = new GameObject("RE4 ship save theme");
        UnityEngine.Object.DontDestroyOnLoad(root);
        intro = Source(full, false);
        repeat = Source(loop, true);
    }

    public static void Dispose()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        if (loop != null) UnityEngine.Object.Destroy(loop);
        root = null; repeat = intro = null; loop = null;
        running = false; gain = 0;
    }

    internal static AudioSource Source(AudioClip sound, bool looping)
    {
        var source = root.AddComponent<AudioSource>();
        source.playOnAwake = false; source.clip = sound; source.loop = looping;
        source.spatialBlend = 0; source.spatialize = false; source.dopplerLevel = 0; source.volume = 0;
        // When no player or item audio exists, this assigns null and the source uses Unity's
        // default output.
        source.outputAudioMixerGroup = Controller.Player?.itemAudio?.outputAudioMixerGroup;
        return source;
    }
}
