/*
 * Defines the shared data types through which add-on modules and the game plug-in exchange
 * information. These are immutable snapshots of players and items, definitions of items and
 * characters that can carry optional callbacks, call results, events, command and damage contexts,
 * and the IGameBackend interface the plug-in implements. Every type exposes only get-only
 * properties set once in its constructor. Some constructors turn null strings into empty ones, so
 * readers of those properties need no null check, while others store their arguments exactly as
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ResidentEvil.API;

/// <summary>A point or direction in world space.</summary>
public readonly struct Position
{
    public float X { get; } public float Y { get; } public float Z { get; }
    public Position(float x, float y, float z) { X = x; Y = y; Z = z; }
    /// <summary>
    /// False as soon as any component is NaN or an infinity; for example, (1, NaN, 0) gives false
    /// even though X and Z are ordinary numbers.
    /// </summary>
    public bool IsFinite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
}

/// <summary>A registered add-on module; the registry compares instances by reference.</summary>
public sealed class ModuleInfo
{
    public string Id { get; } public string Name { get; } public string Version { get; }
    /// <summary>
    /// The id goes to Ids.ValidateModule before any property is assigned. A null name or version is
    /// stored as an empty string, but the id is stored exactly as passed.
    /// </summary>
    public ModuleInfo(string id, string name, string version)
    { Ids.ValidateModule(id); Id = id; Name = name ?? ""; Version = version ?? ""; }
}

/// <summary>Outcome of an API call; Message is never null.</summary>
public sealed class Result
{
    public bool Success { get; } public string Message { get; }
    /// <summary>
    /// A null message is stored as an empty string, which keeps the summary's promise that Message
    /// is never null.
    /// </summary>
    private Result(bool success, string? message) { Success = success; Message = message ?? ""; }
    /// <summary>
    /// With no argument, Ok gives Success true and an empty Message.
    /// </summary>
    public static Result Ok(string message = "") => new(true, message);
    /// <summary>
    /// Fail accepts a null message as well, and it also ends up empty rather than null.
    /// </summary>
    public static Result Fail(string message) => new(false, message);
}

public sealed class ItemUseContext
{
    public PlayerSnapshot Player { get; } public ItemSnapshot Item { get; }
    public ItemUseContext(PlayerSnapshot player, ItemSnapshot item) { Player = player; Item = item; }
}

public sealed class ItemUseResult
{
    /// <summary>
    /// Unlike Result, Message here may stay null. Consume and RestoreHealth default to 0, and the
    /// sample add-on's bandage returns 1 and 20.
    /// </summary>
    public bool Success { get; } public string? Message { get; } public int Consume { get; } public int RestoreHealth { get; }
    public ItemUseResult(bool success, string? message = null, int consume = 0, int restoreHealth = 0)
    { Success = success; Message = message; Consume = consume; RestoreHealth = restoreHealth; }
}

public sealed class ItemDefinition
{
    public string Id { get; } public string Name { get; } public int Width { get; } public int Height { get; }
    /// <summary>
    /// PurchasePrice is nullable, so an absent price stays distinct from a price of 0. SellPrice
    /// has no such null state and defaults to 0.
    /// </summary>
    public int StackLimit { get; } public string Description { get; } public int? PurchasePrice { get; }
    public string? IconPath { get; } public int SellPrice { get; }
    /// <summary>
    /// Both callbacks stay null when not supplied, so callers must check before invoking them.
    /// </summary>
    public Func<object>? CreateWorldModel { get; } public Func<ItemUseContext, ItemUseResult>? Use { get; }
    public ItemDefinition(string id, string name, int width, int height, int stackLimit, string description = "",
        int? purchasePrice = null, string? iconPath = null, int sellPrice = 0, Func<object>? createWorldModel = null,
        Func<ItemUseContext, ItemUseResult>? use = null)
    {
        // Only Description is normalised from null to an empty string. Id and Name are stored as
        // passed, and width, height and stack limit are not range-checked.
        Id = id; Name = name; Width = width; Height = height; StackLimit = stackLimit; Description = description ?? "";
        PurchasePrice = purchasePrice; IconPath = iconPath; SellPrice = sellPrice; CreateWorldModel = createWorldModel; Use = use;
    }
}

public sealed class ItemSnapshot
{
    public string CaseId { get; } public string Id { get; } public string Name { get; } public int Count { get; }
    public int X { get; } public int Y { get; } public int Width { get; } public int Height { get; } public bool IsNative { get; }
    public ItemSnapshot(string caseId, string id, string name, int count, int x, int y, int width, int height, bool isNative)
    { CaseId = caseId; Id = id; Name = name; Count = count; X = x; Y = y; Width = width; Height = height; IsNative = isNative; }
}

public sealed class PlayerSnapshot
{
    public ulong Client { get; } public bool IsResidentEvilMode { get; } public bool IsDead { get; } public string CharacterId { get; }
    public int Health { get; } public int MaxHealth { get; } public int Pesetas { get; } public int CaseWidth { get; } public int CaseHeight { get; }
    /// <summary>
    /// Items is typed as a read-only list, and NativePlayer is an untyped handle to the game's own
    /// player object.
    /// </summary>
    public string WeaponId { get; } public IReadOnlyList<ItemSnapshot> Items { get; } public object NativePlayer { get; }
    public PlayerSnapshot(ulong client, bool isResidentEvilMode, bool isDead, string characterId, int health, int maxHealth,
        int pesetas, int caseWidth, int caseHeight, string weaponId, IEnumerable<ItemSnapshot> items, object nativePlayer)
    {
        Client = client; IsResidentEvilMode = isResidentEvilMode; IsDead = isDead; CharacterId = characterId; Health = health;
        MaxHealth = maxHealth; Pesetas = pesetas; CaseWidth = caseWidth; CaseHeight = caseHeight; WeaponId = weaponId;
        // The items are copied into a new array once, at construction, and wrapped read-only.
        // Later changes to the source sequence are not seen through Items, and a null sequence
        // makes ToArray throw ArgumentNullException.
        Items = Array.AsReadOnly(items.ToArray()); NativePlayer = nativePlayer;
    }
}

/// <summary>What the plug-in hands the API so add-ons can reach the running game.</summary>
public interface IGameBackend
{
    /// <summary>
    /// LocalClient is nullable, so a missing local client reads as null rather than as client 0.
    /// </summary>
    bool Connected { get; } bool Compatible { get; } bool IsHost { get; } ulong? LocalClient { get; }
    IReadOnlyList<ItemDefinition> Builtins { get; }
    /// <summary>
    /// Returns null when the backend has no snapshot for that client.
    /// </summary>
    PlayerSnapshot? Player(ulong client);
    /// <summary>
    /// The write operations report their outcome through Result instead of a bare value.
    /// </summary>
    Result Give(ulong client, string id, int count);
    Result Consume(ulong client, string id, int count);
    Result Spawn(string id, int count, Position point);
    /// <summary>
    /// Per-client, per-module data is exchanged as a single string, and reading it can give null.
    /// </summary>
    string? GetData(ulong client, string module);
    Result SetData(ulong client, string module, string value);
    /// <summary>
    /// The correlation string is passed through with the request. CommandReply carries module id,
    /// command and correlation fields alongside its Result.
    /// </summary>
    Result Request(string module, string command, string payload, string correlation);
}

/// <summary>
/// Members take the values 0 to 4 in the order listed.
/// </summary>
public enum ApiEventKind { ConnectionStarted, ConnectionStopped, Update, ModeChanged, PlayerUpdated }

public sealed class ApiEvent
{
    /// <summary>
    /// DeltaTime defaults to 0 and Player to null, so only some kinds of event need to fill them.
    /// </summary>
    public ApiEventKind Kind { get; } public bool IsHost { get; } public float DeltaTime { get; } public PlayerSnapshot? Player { get; }
    public ApiEvent(ApiEventKind kind, bool isHost, float deltaTime = 0f, PlayerSnapshot? player = null)
    { Kind = kind; IsHost = isHost; DeltaTime = deltaTime; Player = player; }
}

public sealed class CommandContext
{
    public PlayerSnapshot Player { get; } public string Payload { get; } public string Request { get; }
    public CommandContext(PlayerSnapshot player, string payload, string request) { Player = player; Payload = payload; Request = request; }
}

public sealed class CommandReply
{
    public string ModuleId { get; } public string Command { get; } public string Correlation { get; } public Result Result { get; }
    public CommandReply(string moduleId, string command, string correlation, Result result)
    { ModuleId = moduleId; Command = command; Correlation = correlation; Result = result; }
}

/// <summary>
/// The adapter returns whether it handled the damage.
/// </summary>
public interface ICombatAdapter { bool TryHandle(DamageContext context); }

public sealed class DamageContext
{
    /// <summary>
    /// Enemy is an untyped game object, next to its network id.
    /// </summary>
    public ulong Client { get; } public ulong EnemyNetworkId { get; } public object Enemy { get; } public string WeaponId { get; }
    public string Kind { get; } public int Power { get; } public int PowerLevel { get; } public bool Exclusive { get; }
    /// <summary>
    /// Direction and Point use Position. Its IsFinite property can reject NaN or infinite values
    /// before they are used.
    /// </summary>
    public long ShotId { get; } public Position Direction { get; } public Position Point { get; }
    public DamageContext(ulong client, ulong enemyNetworkId, object enemy, string weaponId, string kind, int power,
        int powerLevel, bool exclusive, long shotId, Position direction, Position point)
    {
        Client = client; EnemyNetworkId = enemyNetworkId; Enemy = enemy; WeaponId = weaponId; Kind = kind; Power = power;
        PowerLevel = powerLevel; Exclusive = exclusive; ShotId = shotId; Direction = direction; Point = point;
    }
}

/// <summary>Upgrade stats; the values are the tune categories the plug-in indexes.</summary>
public enum WeaponUpgrade { Power = 0, FiringSpeed = 1, ReloadSpeed = 2, Capacity = 3 }

/// <summary>One member per built-in weapon row, in the plug-in's order.</summary>
public enum WeaponTemplate
{
    /// <summary>
    /// Members take implicit values from 0 upward: Handgun is 0 and AdaChicagoTypewriter is 23, for
    /// 24 rows. Inserting or reordering members shifts every later value.
    /// </summary>
    Handgun, Shotgun, Rifle, Tmp, Punisher, Red9, Blacktail, Matilda, BrokenButterfly, Killer7, Handcannon, RiotGun,
    Striker, SemiAutoRifle, ChicagoTypewriter, MineThrower, RocketLauncher, InfiniteRocketLauncher, RocketLauncherSpecial,
    Prl412, Bowgun, KrauserBow, AdaShotgun, AdaChicagoTypewriter
}

public enum WeaponSound { Shot, Reload }

/// <summary>One member per built-in playable character row, in the plug-in's order.</summary>
public enum CharacterTemplate { Leon, Ada, Hunk, Wesker, Krauser, LeonShirt, LeonVest, LeonRpd, LeonMafia }

public sealed class CharacterDefinition
{
    public string Id { get; } public string Name { get; } public CharacterTemplate Template { get; }
    /// <summary>
    /// Only ModelTransform.Identity is shown of ModelTransform; it is the fallback used when no
    /// transform is given.
    /// </summary>
    public ModelTransform ModelTransform { get; } public string RightHandPath { get; } public string HeadPath { get; } public string ChestPath { get; }
    public Func<object>? CreateModel { get; } public Action<CharacterAnimationContext>? Animate { get; }
    public CharacterDefinition(string id, string name, CharacterTemplate template, Func<object>? createModel = null,
        ModelTransform? modelTransform = null, string rightHandPath = "", string headPath = "", string chestPath = "",
        Action<CharacterAnimationContext>? animate = null)
    {
        // A null name becomes an empty string, and a null model transform becomes
        // ModelTransform.Identity. CreateModel is stored as given and may stay null.
        Id = id; Name = name ?? ""; Template = template; CreateModel = createModel; ModelTransform = modelTransform ?? ModelTransform.Identity;
        // Null bone paths become empty strings, and Animate stays null when omitted.
        RightHandPath = rightHandPath ?? ""; HeadPath = headPath ?? ""; ChestPath = chestPath ?? ""; Animate = animate;
    }
}

public sealed class CharacterAnimationContext
{
    /// <summary>
    /// Root and Player are untyped game objects; the remaining values describe the frame being
    /// animated.
    /// </summary>
    public object Root { get; } public object Player { get; } public string CharacterId { get; } public string WeaponId { get; }
    public string Action { get; } public float Age { get; } public float Duration { get; } public float DeltaTime { get; }
    public bool Armed { get; } public bool Aiming { get; } public bool Crouching { get; } public bool Climbing { get; }
    public bool Airborne { get; } public bool Native { get; } public Position Velocity { get; } public Position Direction { get; }
    public string CaptureClip { get; } public float RestrainedAge { get; }
    public CharacterAnimationContext(object root, object player, string characterId, string weaponId, string action, float age,
        float duration, float deltaTime, bool armed, bool aiming, bool crouching, bool climbing, bool airborne, bool native,
        Position velocity, Position direction, string captureClip, float restrainedAge)
    {
        Root = root; Player = player; CharacterId = characterId; WeaponId = weaponId; Action = action; Age = age; Duration = duration;
        DeltaTime = deltaTime; Armed = armed; Aiming = aiming; Crouching = crouching; Climbing = climbing; Airborne = airborne;
        Native = native; Velocity = velocity; Direction = direction; CaptureClip = captureClip; RestrainedAge = restrainedAge;
    }
}
