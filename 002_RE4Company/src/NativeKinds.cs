namespace RE4Company;

/// <summary>Which kind of hit asks a native enemy to flinch; NativeFlinchRules maps each to a window.</summary>
public enum NativeFlinchSource { Handgun, Automatic, Burst, Shotgun, Rifle, Magnum, Explosion, Energy, Knife, Egg, Kick, Melee }

/// <summary>Where a shot lands on a native enemy; Body is the fallback.</summary>
public enum NativeHitRegion { Body, Head, Leg }

/// <summary>What a native interaction is doing; None is the default and blocks nothing.</summary>
public enum NativeInteractionKind { None, Vehicle, Special, Emote, Equipment }

/// <summary>Progress of the ship path search; Waiting is the default while it runs.</summary>
public enum ShipPathStatus { Waiting, Ready, Failed }

/// <summary>
/// Native hit forces handed to EnemyAI.HitEnemyOnLocalClient (and to CombatImpact.Consumable),
/// on the game's scale where one melee blow is 1.
/// </summary>
public static class NativeDamage
{
    public const int RegularSword = 1, RegularKnife = 1, Egg = 1, Flash = 1, Fire = 1, APlus = 1, Grenade = 5, Medallion = 5;
}

public static class NativeStatus
{
    /// <summary>Longest stun in milliseconds; receivers divide by 1000 and openings last at most 2 s.</summary>
    public const int MaxAmount = 2000;
}

/// <summary>Re4Rig bone ids, as listed in NativeBoneNames.</summary>
public static class RigBones
{
    public const int Spine2 = 2, HeadTop = 4, RightHand = 10;
}

public static class PlayablePersona
{
    /// <summary>Every pl00 bank character maps to persona 0.</summary>
    public const int LeonGC = 0;
}
