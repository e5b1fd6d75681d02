/*
 * Defines immutable weapon data and the value types it uses, each checking its arguments in the
 * constructor and throwing ArgumentException, so an out-of-range weapon cannot be built.
 * WeaponDefinition wraps an ItemDefinition and takes its ID from it. It also checks numeric stats
 * against fixed ranges, validates the held-model transform, and accepts a bounded list of
 * WeaponUpgradeStep entries. ModelTransform and WeaponUpgradeStep reject bad values on their own,
 * while WeaponAudioContext carries sound playback details without any checks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
namespace ResidentEvil.API;

/// <summary>An immutable, finite model transform.</summary>
public readonly struct ModelTransform
{
    public Position Offset { get; } public Position EulerAngles { get; } public float Scale { get; }
    /// <summary>
    /// A default-constructed struct has Scale 0 and so reports false here, which is why
    /// WeaponDefinition re-checks the held transform.
    /// </summary>
    public bool IsValid => Offset.IsFinite && EulerAngles.IsFinite &&
        System.Single.IsFinite(Scale) && Scale > 0 && Scale <= 100f;
    public ModelTransform(Position offset, Position eulerAngles, float scale = 1f)
    { if (!offset.IsFinite || !eulerAngles.IsFinite || !System.Single.IsFinite(scale) || scale <= 0 || scale > 100f) throw new System.ArgumentException("Invalid model transform"); Offset = offset; EulerAngles = eulerAngles; Scale = scale; }
    /// <summary>
    /// Zero offset and rotation with the default scale of 1.
    /// </summary>
    public static ModelTransform Identity => new(new Position(0f, 0f, 0f), new Position(0f, 0f, 0f));
}

public sealed class WeaponUpgradeStep
{
    public WeaponUpgrade Stat { get; }
    public float Value { get; }
    public int Price { get; }
    public WeaponUpgradeStep(WeaponUpgrade stat, float value, int price)
    {
        // Value must be finite and in (0, 1e6]; Capacity steps must also be whole numbers up to
        // 9999, so 5 passes while 2.5 or 10000 is rejected.
        if (!System.Enum.IsDefined(typeof(WeaponUpgrade), stat) ||
            !System.Single.IsFinite(value) || value <= 0 || value > 1e6f ||
            price < 0 || stat == WeaponUpgrade.Capacity &&
            (value != (int)value || value > 9999))
            throw new System.ArgumentException("Invalid weapon upgrade");
        Stat = stat; Value = value; Price = price;
    }
}

public sealed class WeaponAudioContext
{
    public string WeaponId { get; }
    public WeaponSound Sound { get; }
    public Position Position { get; }
    public bool IsLocal { get; }
    public float Volume { get; }
    public WeaponAudioContext(string id, WeaponSound sound, Position position,
        bool local, float volume = 1f)
    { WeaponId = id; Sound = sound; Position = position; IsLocal = local; Volume = volume; }
}

public sealed class WeaponDefinition
{
    /// <summary>
    /// The optional stats have defaults (range 65, one pellet, burst of one, muzzle path "Muzzle")
    /// and are validated together below.
    /// </summary>
    public WeaponDefinition(ItemDefinition item, WeaponTemplate template, int capacity, float damage, float interval, float reloadSeconds, string? ammoId = null, float range = 65f, float spread = 0f, int pellets = 1, int burst = 1, bool automatic = false, bool infinite = false, System.Func<object>? createHeldModel = null, ModelTransform? heldTransform = null, System.Action<WeaponAudioContext>? playSound = null, System.Collections.Generic.IEnumerable<WeaponUpgradeStep>? upgrades = null, string muzzlePath = "Muzzle")
    {
        // The wrapped item must stack to 1 and have no Use; interval lies in [0.02, 120] seconds,
        // reload in (0, 120], range in (0, 1000], spread in [0, 1], pellets 1 to 32 and burst 1 to
        // 16, with Good requiring a finite positive number.
        if (item is null || item.StackLimit != 1 || item.Use is not null ||
            !System.Enum.IsDefined(typeof(WeaponTemplate), template) ||
            capacity is < 1 or > 9999 || !Good(damage) || damage > 1e6f ||
            !Good(interval) || interval < .02f || interval > 120f ||
            !Good(reloadSeconds) || reloadSeconds > 120f ||
            !Good(range) || range > 1000f || !System.Single.IsFinite(spread) ||
            spread < 0 || spread > 1 || pellets < 1 || pellets > 32 ||
            burst < 1 || burst > 16)
            throw new System.ArgumentException("Invalid weapon definition");
        // Ammo must have the module:item form but is not looked up in any registry.
        if (ammoId is not null) Ids.ValidateItem(ammoId);
        if (muzzlePath is null || muzzlePath.Length > 512) throw new System.ArgumentException("Invalid muzzle path");
        MuzzlePath = muzzlePath;
        Item = item; Template = template; Capacity = capacity; Damage = damage; Interval = interval;
        ReloadSeconds = reloadSeconds; AmmoId = ammoId; Range = range; Spread = spread; Pellets = pellets;
        Burst = burst; Automatic = automatic; Infinite = infinite;
        // A null transform falls back to Identity, while an explicitly passed
        // default(ModelTransform) fails the validity check below.
        CreateHeldModel = createHeldModel; HeldTransform = heldTransform ?? ModelTransform.Identity;
        if (!HeldTransform.IsValid) throw new System.ArgumentException("Invalid held model transform");
        PlaySound = playSound;
        WeaponUpgradeStep[] steps = (upgrades ?? System.Array.Empty<WeaponUpgradeStep>()).ToArray();
        // Null steps are rejected before GroupBy reads Stat; at most 40 steps overall and 10 per
        // stat.
        if (steps.Length > 40 || steps.Any(s => s is null) ||
            steps.GroupBy(s => s.Stat).Any(g => g.Count() > 10))
            throw new System.ArgumentException("Too many upgrade levels");
        // Firing speed and reload speed upgrade values are held to the same limits as Interval's
        // minimum and ReloadSeconds' maximum.
        if (steps.Any(s => s.Stat == WeaponUpgrade.FiringSpeed && s.Value < .02f ||
                           s.Stat == WeaponUpgrade.ReloadSpeed && s.Value > 120f))
            throw new System.ArgumentException("Invalid timing upgrade");
        // Copying to an array first means later changes to the caller's sequence do not reach
        // Upgrades.
        Upgrades = new ReadOnlyCollection<WeaponUpgradeStep>(steps);
    }
    public ItemDefinition Item { get; }
    public string Id => Item.Id;
    public WeaponTemplate Template { get; }
    public string? AmmoId { get; }
    public int Capacity { get; }
    public float Damage { get; }
    public float Interval { get; }
    public float ReloadSeconds { get; }
    public float Range { get; }
    public float Spread { get; }
    public int Pellets { get; }
    public int Burst { get; }
    public bool Automatic { get; }
    public bool Infinite { get; }
    public string MuzzlePath { get; }
    public System.Func<object>? CreateHeldModel { get; }
    public ModelTransform HeldTransform { get; }
    public System.Action<WeaponAudioContext>? PlaySound { get; }
    public IReadOnlyList<WeaponUpgradeStep> Upgrades { get; }
    private static bool Good(float n) => System.Single.IsFinite(n) && n > 0;
}
