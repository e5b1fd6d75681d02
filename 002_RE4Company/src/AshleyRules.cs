/*
 * Decision rules for the companion: spawn odds, follow speed and running, sight checks, who may
 * command her and what a command does, saving, and leaving a level. Order, ResumeMode and Depart
 * change an AshleyFrame in place. NoLeader (ulong.MaxValue) stands for no client in the leader,
 * HUD owner and item fields.
 */
using System;

namespace RE4Company;

public static class AshleyRules
{
    public const ulong NoLeader = ulong.MaxValue;

    /// <summary>
    /// Indoor and outdoor percentages are added, scaled by facility size and clamped to 0..1: 30 +
    /// 20 at size 1.5 gives 0.75. Any non-finite input gives 0.
    /// </summary>
    public static double SpawnChance(double indoor, double outdoor, double facilitySize = 1)
    {
        if (!double.IsFinite(indoor + outdoor) || !double.IsFinite(facilitySize))
            return 0d;
        return Math.Min(1d, Math.Max(0d, indoor + outdoor) * Math.Max(0d, facilitySize) / 100d);
    }

    public static bool RollSpawn(double indoor, double outdoor, double roll, double facilitySize = 1)
        => roll >= 0d && roll < SpawnChance(indoor, outdoor, facilitySize);

    /// <summary>
    /// Speed ramps from 0 at a scaled distance of 0.31 to full speed at 0.60. At distance 0.455
    /// with scale 1 the factor is 0.5, giving 1.5 when walking or 2.4 when running.
    /// </summary>
    public static double FollowSpeed(double distance, bool running, double scale)
    {
        double normalized = distance / scale;
        return Math.Max(0d, Math.Min(1d, (normalized - .31d) / .29d)) * (running ? 4.8d : 3d) * scale;
    }

    /// <summary>
    /// Hysteresis: running starts beyond 3 scaled units or when the leader runs, and once started
    /// it continues until she is closer than 0.55.
    /// </summary>
    public static bool Run(bool alreadyRunning, bool leaderRunning,
        double distance, double scale)
        => leaderRunning || distance > 3d * scale || alreadyRunning && distance >= .55d * scale;

    /// <summary>
    /// A dot of at least 0.5 keeps the target within 60 degrees of the facing direction.
    /// </summary>
    public static bool Visible(double distance, double dot,
        bool clear, double range = 30)
        => distance <= range && distance >= 0d && dot >= .5d && clear;

    /// <summary>
    /// The owner may command her from up to 35 units unless she is cowering; anyone else, or anyone
    /// while she cowers, must be within 5 units and seen.
    /// </summary>
    public static bool CanCommand(AshleyMode mode, bool alive, bool busy,
        bool sameArea, double distance, bool seen, bool owner)
        => mode is AshleyMode.Waiting or AshleyMode.Following or AshleyMode.Cowering or AshleyMode.Collecting &&
            alive && !busy && sameArea &&
            (owner && mode != AshleyMode.Cowering ? distance <= 35d : distance <= 5d && seen);

    /// <summary>
    /// Without scrap, an owner toggles Following to Waiting and every other case becomes Following;
    /// with scrap, only the owner can switch her to Collecting.
    /// </summary>
    public static AshleyMode Command(AshleyMode mode,
        bool owner, bool scrap, bool empty)
        => !scrap ? owner && mode == AshleyMode.Following ? AshleyMode.Waiting : AshleyMode.Following
            : !owner ? mode : AshleyMode.Collecting;

    public static bool TrackHead(AshleyFrame frame)
        => frame.Mode is AshleyMode.Waiting or AshleyMode.Following or AshleyMode.Cowering or AshleyMode.Collecting
            && !frame.RootMotion
            && frame.PairStage == AshleyPairStage.None
            && frame.Motion is not "hurt" and not "death" and not "get_up" and not "cower_exit";

    public static int CommandVoice(bool leon, bool collecting, bool waiting)
        => leon && !collecting ? waiting ? 1 : 0 : 2;

    public static int HealthAfter(int health, int damage)
        => Math.Max(0, health - Math.Max(0, damage));

    /// <summary>
    /// Saves her as rescued only when she is alive inside the ship. Health is clamped and stored on
    /// both scales with HealthVersion 1, so Restore skips its extra multiply.
    /// </summary>
    public static SavedAshley Save(AshleyFrame frame)
    {
        int health = Math.Clamp(frame.NativeHealth, 0, AshleyHealth.Initial);
        return new SavedAshley { HealthVersion = 1,
            Rescued = frame.Rescued && frame.InShip && health > 0, Costume = frame.Costume,
            Health = AshleyHealth.Display(health), NativeHealth = health };
    }

    /// <summary>
    /// A scrap order only sets Collecting, and only for the current rescued leader; nothing else
    /// changes. Otherwise, a repeat order from a leader whose follow request is active makes her
    /// wait. Any other order takes over leader and HUD owner and makes her follow.
    /// </summary>
    public static void Order(AshleyFrame frame, ulong client, bool scrap)
    {
        bool current = frame.Leader == client;
        if (scrap)
        {
            if (current && frame.Rescued)
                frame.Mode = AshleyMode.Collecting;
            return;
        }

        bool wasFollowing = current && frame.Mode == AshleyMode.Following && frame.FollowRequested;
        frame.FollowRequested = !wasFollowing;
        frame.Mode = wasFollowing ? AshleyMode.Waiting : AshleyMode.Following;
        frame.Leader = client;
        frame.HudOwner = client;
        frame.Rescued = true;
    }

    public static AshleyMode ResumeMode(AshleyFrame frame)
        => frame.FollowRequested && frame.Leader != NoLeader ? AshleyMode.Following : AshleyMode.Waiting;

    /// <summary>
    /// Leaving a level clears the leader and item. She stays rescued and waiting only if she is
    /// alive in the ship; otherwise she becomes Absent and unrescued.
    /// </summary>
    public static void Depart(AshleyFrame frame)
    {
        AshleyHealth.Normalize(frame);
        frame.FollowRequested = false;
        frame.Leader = NoLeader;
        frame.Item = NoLeader;
        if (!frame.InShip || frame.NativeHealth <= 0)
        {
            frame.Mode = AshleyMode.Absent;
            frame.Rescued = false;
            return;
        }
        frame.Mode = AshleyMode.Waiting;
    }
}
