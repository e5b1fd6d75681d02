/*
 * Plays paired clips in which the companion is lifted, carried or struck by an enemy. Each
 * AshleyPairStage becomes a clip name, a frame for a given age, and a position and yaw offset.
 * Clip data comes from the Resolve delegate, which must be set before any lookup, and is cached by
 * name so each clip is resolved once. Clips run at 30 frames per second: carry and exit loop, and
 * the other stages hold their last frame. Vectors here are System.Numerics types, not Unity's.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RE4Company;

public static class AshleyPairMotion
{
    public static Func<string, FcvClip> Resolve;
    static readonly Dictionary<string, FcvClip> clips = [];

    public static string Clip(AshleyPairStage stage) => stage switch
    {
        AshleyPairStage.VillageLift => "ashley_enemy_village_victim_lift",
        AshleyPairStage.VillageCarry or AshleyPairStage.VillageExit => "ashley_enemy_village_victim_carry",
        AshleyPairStage.VillageDrop => "ashley_enemy_village_victim_drop",
        AshleyPairStage.RegeneratorHit => "ashley_enemy_regenerator_hit",
        AshleyPairStage.RegeneratorFatal => "ashley_enemy_regenerator_fatal",
        _ => ""
    };

    /// <summary>
    /// Stages in which she is being held, as opposed to reacting to a hit.
    /// </summary>
    public static bool Held(AshleyPairStage stage)
        => stage is AshleyPairStage.VillageLift or AshleyPairStage.VillageCarry or AshleyPairStage.VillageExit;

    /// <summary>
    /// Caches whatever Resolve returns; a null Resolve or a null result throws instead of caching.
    /// </summary>
    public static FcvClip Data(string name)
        => clips.TryGetValue(name, out FcvClip value) ? value : clips[name] =
            Resolve?.Invoke(name) ?? throw new InvalidOperationException("No original Ashley motion resolver");

    public static double Duration(AshleyPairStage stage)
        => (Data(Clip(stage)).MaxFrame + 1) / 30d;

    /// <summary>
    /// Example: age 2.5 s is frame 75, so a looping clip with MaxFrame 60 plays frame 15, while a
    /// one-shot clip with MaxFrame 60 stays on frame 60.
    /// </summary>
    public static float Frame(AshleyPairStage stage, double age)
    {
        FcvClip clip = Data(Clip(stage));
        float frame = (float)Math.Max(0d, age) * 30f;
        return stage is AshleyPairStage.VillageCarry or AshleyPairStage.VillageExit
            ? frame % Math.Max(1, clip.MaxFrame) : Math.Min(frame, clip.MaxFrame);
    }

    /// <summary>
    /// Returns the first track of the given kind, or null; Sample turns null into a zero vector.
    /// </summary>
    static FcvClip.Track Track(FcvClip clip, int kind)
    {
        foreach (FcvClip.Track track in clip.Tracks)
            if (track.Kind == kind)
                return track;
        return null;
    }

    static Vector3 Sample(FcvClip.Track track, float frame)
        => track is null ? Vector3.Zero : new Vector3(track.Axes[0].At(frame),
            track.Axes[1].At(frame), track.Axes[2].At(frame));

    /// <summary>
    /// Offset of root track kind 1 from its frame-0 value, scaled by 0.001 with X negated, so every
    /// clip's root starts at the origin.
    /// </summary>
    public static Vector3 Root(string name, float frame)
    {
        Vector3 value = Sample(Track(Data(name), 1), frame) - Sample(Track(Data(name), 1), 0f);
        return new Vector3(-value.X * 0.001f, value.Y * 0.001f, value.Z * 0.001f);
    }

    static float RootYaw(FcvClip clip, float frame)
        => Track(clip, 64)?.Axes[1].At(frame) ?? 0f;

    /// <summary>
    /// Lift turns from initialYaw toward 180 and fades the caller's adjustment. Each factor is 0.8
    /// or 0.7 raised to (elapsed frames + 1), capped at 10. So at age 0 the adjustment is at 80%
    /// and 30% of the turn is done; from frame 9 on they sit near 11% and 97%.
    /// </summary>
    public static (Vector3 Position, float Yaw) Pose(AshleyPairStage stage, double age,
        float scale, Vector3 adjustment, float initialYaw)
    {
        float frame = Frame(stage, age);
        Data(Clip(stage));
        if (stage == AshleyPairStage.VillageLift)
        {
            float settle = (float)Math.Pow(.8d, Math.Min(10d, Math.Floor(Math.Max(0d, age) * 30d) + 1d));
            // Lift movement is the victim clip's root motion minus the enemy lift clip's root
            // motion, so only the relative motion moves her.
            Vector3 movement = Root(Clip(stage), frame) - Root("ashley_enemy_village_lift", frame);
            float turn = (float)Math.Pow(.7d, Math.Min(10d, Math.Floor(Math.Max(0d, age) * 30d) + 1d));
            return (new Vector3(.19422f, 0f, .58205f) * scale + movement * scale
                + adjustment * settle, initialYaw
                + DeltaAngle(initialYaw, 180f) * (1f - turn));
        }
        // Carry and exit use fixed offsets and a fixed yaw; their looping clips add no root motion
        // here.
        if (stage == AshleyPairStage.VillageCarry)
            return (new Vector3(.17617f, 0f, .04095f) * scale, 180f);
        if (stage == AshleyPairStage.VillageExit)
            return (new Vector3(.11687f, 0f, .04067f) * scale, 180f);
        return Reaction(Clip(stage), frame, scale, initialYaw);
    }

    /// <summary>
    /// Rotates the root offset about Y by the clip's starting yaw in radians, then converts the yaw
    /// change to degrees and subtracts it from initialYaw.
    /// </summary>
    public static (Vector3 Position, float Yaw) Reaction(string name, float frame, float scale, float initialYaw)
    {
        FcvClip clip = Data(name);
        float start = RootYaw(clip, 0f);
        float yaw = RootYaw(clip, frame);
        return (Vector3.Transform(Root(name, frame), Quaternion.CreateFromAxisAngle(Vector3.UnitY, start))
            * scale, initialYaw - (yaw - start) * 180f / (float)Math.PI);
    }

    /// <summary>
    /// Wraps the difference into [-180, 180] so the lift turns the short way: from 350 to 10 gives
    /// -340, then 20.
    /// </summary>
    static float DeltaAngle(float from, float to)
    {
        float value = (to - from) % 360f;
        if (value > 180f)
            value -= 360f;
        if (value < -180f)
            value += 360f;
        return value;
    }
}
