/*
 * Keeps one process-wide registry of add-on modules and the items, weapons and characters they
 * define, and routes gameplay calls to a backend that may be absent. A module is registered first,
 * and the ModuleInfo instance it returns then proves ownership for every later registration,
 * subscription and data call. Content registration is refused while a session is connected.
 * Callbacks live in four lists guarded by one lock, and dispatch copies a list under that lock
 * before invoking handlers outside it, reporting handler exceptions instead of propagating them.
 * Manifest turns all registered content into canonical text and hashes it, and the hash is cached
 * until content changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ResidentEvil.API;

public static class GameApi
{
    public const string RequiredPluginId = "re4company.overhaul";
    public const string MinimumRuntimeVersion = "0.35.0";
    public const int ContractMajor = 1;
    /// <summary>
    /// Null until a backend is attached; the gameplay calls below then return a failure Result or
    /// null, and IsReady reports false.
    /// </summary>
    internal static IGameBackend? Backend;
    internal static Action<string>? Diagnostic;
    internal static Action? ContentChanged;
    /// <summary>
    /// Keyed by full ID with ordinal comparison, so IDs that differ only in case are separate
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, WeaponDefinition> weapons = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, CharacterDefinition> characters = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ModuleInfo> modules = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds custom items and also the Item of each registered weapon, which is how a weapon ID
    /// collides with an existing item ID.
    /// </summary>
    private static readonly Dictionary<string, ItemDefinition> items = new(StringComparer.Ordinal);
    /// <summary>
    /// Taken around the four callback lists; the content dictionaries are read and written without
    /// it.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Deduplication keys for Report, capped at 128 entries.
    /// </summary>
    private static readonly HashSet<string> reported = [];
    private static readonly List<Callback> combat = [];
    private static readonly List<Callback> events = [];
    private static readonly List<Callback> commands = [];
    private static readonly List<Callback> replies = [];
    /// <summary>
    /// Key is the command name for command callbacks and empty in the other lists.
    /// </summary>
    private sealed class Callback { public int Priority; public Delegate Handler = null!; public string Owner = "", Key = ""; }
    /// <summary>
    /// Dispose swaps the removal action for null atomically, so disposing twice or from two threads
    /// removes the callback only once.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private Action? action; public Subscription(Action action) => this.action = action;
        public void Dispose() => Interlocked.Exchange(ref action, null)?.Invoke();
    }
    public static string ApiVersion => "0.2.0";
    /// <summary>
    /// Base64 SHA-256 of the manifest text; each registration that changes content resets it to
    /// null.
    /// </summary>
    private static string? cachedManifest;
    /// <summary>
    /// Each read copies and sorts by ID, so callers get a stable order and a snapshot that later
    /// registrations leave untouched.
    /// </summary>
    public static IReadOnlyList<WeaponDefinition> Weapons => Array.AsReadOnly(weapons.Values.OrderBy(w => w.Id, StringComparer.Ordinal).ToArray());
    public static IReadOnlyList<CharacterDefinition> Characters => Array.AsReadOnly(characters.Values.OrderBy(c => c.Id, StringComparer.Ordinal).ToArray());
    internal static bool HasEventListeners => events.Count > 0;
    internal static bool HasCombatAdapters => combat.Count > 0;
    public static bool IsReady => Backend is not null;
    public static bool IsConnected => Backend?.Connected == true;
    public static bool IsContentCompatible => Backend?.Compatible == true;
    public static bool IsHost => Backend?.IsHost == true;
    public static ulong? LocalClientId => Backend?.LocalClient;
    public static IReadOnlyList<ModuleInfo> Modules => Array.AsReadOnly(modules.Values.OrderBy(m => m.Id, StringComparer.Ordinal).ToArray());
    /// <summary>
    /// Built-in items from the backend are concatenated with custom ones and the whole list is
    /// sorted by ID, so the two kinds interleave.
    /// </summary>
    public static IReadOnlyList<ItemDefinition> Items => Array.AsReadOnly((Backend?.Builtins ?? Array.Empty<ItemDefinition>()).Concat(items.Values).OrderBy(i => i.Id, StringComparer.Ordinal).ToArray());
    /// <summary>
    /// A repeated ID throws and leaves the first registration in place.
    /// </summary>
    public static ModuleInfo RegisterModule(string id, string name, string version)
    {
        if (IsConnected) throw new InvalidOperationException("Register modules before joining a session");
        var module = new ModuleInfo(id, name, version);
        if (modules.ContainsKey(id)) throw new ArgumentException("Duplicate module ID: " + id);
        modules.Add(id, module); cachedManifest = null; return module;
    }
    public static void RegisterItem(ModuleInfo module, ItemDefinition definition)
    {
        // Ownership is checked before session state, so an unregistered module fails with
        // ArgumentException even while connected.
        Owner(module);
        if (IsConnected) throw new InvalidOperationException("Register items before joining a session");
        if (definition is null) throw new ArgumentNullException(nameof(definition));
        // The ID must start with the module ID plus a colon, e.g. module "acme" may register
        // "acme:herb" but not "other:herb" or "acmeherb".
        if (!definition.Id.StartsWith(module.Id + ":", StringComparison.Ordinal) || items.ContainsKey(definition.Id))
            throw new ArgumentException("Item IDs must be unique and owned by their module");
        items.Add(definition.Id, definition); cachedManifest = null;
    }
    public static void RegisterWeapon(ModuleInfo module, WeaponDefinition definition)
    {
        Owner(module);
        if (IsConnected) throw new InvalidOperationException("Register weapons before joining a session");
        if (definition is null) throw new ArgumentNullException(nameof(definition));
        // Uniqueness is checked against items because every weapon is also stored there as its
        // Item.
        if (!definition.Id.StartsWith(module.Id + ":", StringComparison.Ordinal) || items.ContainsKey(definition.Id))
            throw new ArgumentException("Weapon ID must be unique and owned by the module");
        // At most 128 weapons across all modules.
        if (weapons.Count >= 128) throw new InvalidOperationException("Weapon registration limit reached");
        items.Add(definition.Id, definition.Item); weapons.Add(definition.Id, definition); cachedManifest = null;
        // If a ContentChanged listener throws, both entries are removed and the cache is cleared
        // again before rethrowing, undoing the registration.
        try { ContentChanged?.Invoke(); } catch { items.Remove(definition.Id); weapons.Remove(definition.Id); cachedManifest = null; throw; }
    }
    public static void RegisterCharacter(ModuleInfo module, CharacterDefinition definition)
    {
        Owner(module);
        if (IsConnected) throw new InvalidOperationException("Register characters before joining a session");
        if (definition is null) throw new ArgumentNullException(nameof(definition));
        if (!definition.Id.StartsWith(module.Id + ":", StringComparison.Ordinal) || characters.ContainsKey(definition.Id))
            throw new ArgumentException("Character ID must be unique and owned by the module");
        // At most 64 characters across all modules.
        if (characters.Count >= 64) throw new InvalidOperationException("Character registration limit reached");
        characters.Add(definition.Id, definition); cachedManifest = null;
        try { ContentChanged?.Invoke(); }
        catch { characters.Remove(definition.Id); cachedManifest = null; throw; }
    }
    public static bool TryGetWeapon(string id, out WeaponDefinition definition) => weapons.TryGetValue(id, out definition!);
    public static bool TryGetCharacter(string id, out CharacterDefinition definition) => characters.TryGetValue(id, out definition!);
    /// <summary>
    /// A custom item shadows a built-in one with the same ID; built-ins are searched only when no
    /// custom entry matches and a backend is present.
    /// </summary>
    public static ItemDefinition? FindItem(string id) =>
        items.TryGetValue(id, out var custom) ? custom : Backend?.Builtins.FirstOrDefault(i => i.Id == id);
    public static PlayerSnapshot? GetPlayer(ulong client) => Backend?.Player(client);
    /// <summary>
    /// The null-conditional call plus ?? turns a missing backend into a failure Result rather than
    /// an exception.
    /// </summary>
    public static Result GiveItem(ulong client, string id, int count = 1) => Backend?.Give(client, id, count) ?? Result.Fail("RE4 Gameplay is not ready");
    public static Result ConsumeItem(ulong client, string id, int count = 1) => Backend?.Consume(client, id, count) ?? Result.Fail("RE4 Gameplay is not ready");
    public static Result SpawnPickup(string id, int count, Position point) => Backend?.Spawn(id, count, point) ?? Result.Fail("RE4 Gameplay is not ready");
    /// <summary>
    /// Player data is stored under the module's ID, so each module reads and writes only its own
    /// slot.
    /// </summary>
    public static string? GetPlayerData(ModuleInfo module, ulong client) { Owner(module); return Backend?.GetData(client, module.Id); }
    public static Result SetPlayerData(ModuleInfo module, ulong client, string value) { Owner(module); return Backend?.SetData(client, module.Id, value) ?? Result.Fail("RE4 Gameplay is not ready"); }
    public static string SendCommand(ModuleInfo module, string command, string payload = "")
    {
        Owner(module); Ids.ValidateToken(command);
        // A null payload fails the same check as one over 2048 characters.
        if (payload is null || payload.Length > 2048) throw new ArgumentException("Payload maximum is 2048 characters");
        // A fresh 32-hex-digit GUID per call lets the caller match the later reply to this
        // request.
        var correlation = Guid.NewGuid().ToString("N");
        var result =
            Backend?.Request(module.Id, command, payload, correlation) ??
            Result.Fail("RE4 Gameplay is not ready");
        // An immediate failure, including having no backend, reaches the module's reply
        // subscribers synchronously, before the correlation ID is returned to the caller.
        if (!result.Success)
            DispatchReply(new CommandReply(module.Id, command, correlation, result));
        return correlation;
    }

    public static IDisposable RegisterCombatAdapter(ModuleInfo module, ICombatAdapter adapter, int priority = 0)
    {
        Owner(module); if (adapter is null) throw new ArgumentNullException(nameof(adapter));
        // The adapter method is wrapped as a Func so TryDamage can invoke every adapter through
        // the same cast.
        return Add(combat, module.Id, "", new Func<DamageContext, bool>(adapter.TryHandle), priority);
    }
    public static IDisposable Subscribe(ModuleInfo module, Action<ApiEvent> callback) { Owner(module); return Add(events, module.Id, "", callback); }
    public static IDisposable SubscribeCommandReplies(ModuleInfo module, Action<CommandReply> callback) { Owner(module); return Add(replies, module.Id, "", callback); }
    public static IDisposable RegisterCommand(ModuleInfo module, string command, Func<CommandContext, Result> handler)
    {
        Owner(module); Ids.ValidateToken(command);
        // Only the same module reusing a name is rejected; two modules may register the same
        // command, since lookup is by owner and name.
        if (commands.Any(c => c.Owner == module.Id && c.Key == command)) throw new ArgumentException("Command already registered");
        return Add(commands, module.Id, command, handler);
    }
    /// <summary>
    /// Requires the exact instance returned by RegisterModule: a new ModuleInfo with the same ID
    /// fails the ReferenceEquals test.
    /// </summary>
    private static void Owner(ModuleInfo module)
    { if (module is null || !modules.TryGetValue(module.Id, out var current) || !ReferenceEquals(module, current)) throw new ArgumentException("Module must be registered with this runtime"); }
    private static IDisposable Add(List<Callback> list, string owner, string key, Delegate handler, int priority = 0)
    {
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        var callback = new Callback { Owner = owner, Key = key, Handler = handler, Priority = priority };
        lock (gate) list.Add(callback);
        // The handle removes this particular callback object, so a handler registered twice is
        // removed one registration at a time.
        return new Subscription(() => { lock (gate) list.Remove(callback); });
    }
    internal static bool TryDamage(DamageContext context)
    {
        // Reentrancy guard: a damage call raised from inside an adapter returns false instead of
        // running the adapters again.
        if (handlingDamage) return false;
        handlingDamage = true;
        try
        {
            Callback[] ordered;
            // Highest priority first, ties broken by owner ID; e.g. (b,5), (a,5), (c,0) run as a,
            // b, c. The copied array lets handlers subscribe or dispose without altering this
            // pass.
            lock (gate) ordered = combat.OrderByDescending(c => c.Priority).ThenBy(c => c.Owner, StringComparer.Ordinal).ToArray();
            foreach (var callback in ordered)
            {
                // The first adapter returning true consumes the damage and the rest are skipped; a
                // throwing adapter is reported and the next one is tried.
                try { if (((Func<DamageContext, bool>)callback.Handler)(context)) return true; }
                catch (Exception error) { Report(callback.Owner, error); }
            }
            return false;
        }
        finally { handlingDamage = false; }
    }
    internal static Result RunCommand(string module, string command, CommandContext context)
    {
        // Matches both module and command name; the first match wins.
        Callback? callback; lock (gate) callback = commands.FirstOrDefault(x => x.Owner == module && x.Key == command);
        if (callback is null) return Result.Fail("Unknown add-on command");
        try { return ((Func<CommandContext, Result>)callback.Handler)(context); }
        catch (Exception error) { Report(module, error); return Result.Fail("Add-on command failed"); }
    }
    internal static void Publish(ApiEvent value)
    {
        // Events published while handlers are running are dropped, not queued.
        if (publishing) return;
        publishing = true;
        try
        {
            Callback[] snapshot; lock (gate) snapshot = events.ToArray();
            foreach (var callback in snapshot) try { ((Action<ApiEvent>)callback.Handler)(value); } catch (Exception error) { Report(callback.Owner, error); }
        }
        finally { publishing = false; }
    }

    internal static void DispatchReply(CommandReply reply)
    {
        Callback[] snapshot;
        lock (gate)
            snapshot = replies.Where(c => c.Owner == reply.ModuleId).ToArray();
        foreach (var callback in snapshot)
            try { ((Action<CommandReply>)callback.Handler)(reply); }
            catch (Exception error) { Report(callback.Owner, error); }
    }
    internal static IEnumerable<ItemDefinition> CustomItems => items.Values;
    public static bool TryGetCustomItem(string id, out ItemDefinition definition) => items.TryGetValue(id, out definition!);
    internal static void Report(string module, Exception error)
    { try { var key = module + ":" + error.GetType().Name + ":" + error.Message; if (reported.Count < 128 && reported.Add(key)) Diagnostic?.Invoke(key); } catch {} }
    /// <summary>
    /// Round-trip format with invariant culture keeps the text identical across locales, and -0 is
    /// mapped to 0 so both hash alike; e.g. -0f yields "0".
    /// </summary>
    private static string Num(float value) => (value == 0f ? 0f : value).ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Percent is encoded first so that the escapes added afterwards are not re-encoded; e.g.
    /// "a|b%" becomes "a%7Cb%25", which keeps pipes and newlines free to act as field and line
    /// separators.
    /// </summary>
    private static string Esc(string value) => value.Replace("%", "%25").Replace("|", "%7C").Replace("\n", "%0A").Replace("\r", "%0D");
    /// <summary>
    /// Seven comma-separated numbers: offset X, Y, Z, rotation X, Y, Z, then scale.
    /// </summary>
    private static string TransformKey(ModelTransform t) => string.Join(",", new[] { t.Offset.X, t.Offset.Y, t.Offset.Z, t.EulerAngles.X, t.EulerAngles.Y, t.EulerAngles.Z, t.Scale }.Select(Num));
    internal static string Manifest
    {
        get
        {
            if (cachedManifest is not null) return cachedManifest;
            // Lines come in a fixed order, modules as id@version, then items, weapons and
            // characters, each group sorted ordinally, so the text and hash are the same whatever
            // the registration order.
            var text = string.Join("\n",
                modules.Values.OrderBy(m => m.Id, StringComparer.Ordinal).Select(m => m.Id + "@" + m.Version)
                .Concat(items.Values.OrderBy(i => i.Id, StringComparer.Ordinal).Select(i => i.Id + "|" + i.Width + "|" + i.Height + "|" + i.StackLimit + "|" + i.PurchasePrice + "|" + i.SellPrice))
                .Concat(weapons.Values.OrderBy(w => w.Id, StringComparer.Ordinal).Select(w =>
                    string.Join("|", new[] {
                        "weapon", w.Id, ((int)w.Template).ToString(), w.AmmoId ?? "",
                        w.Capacity.ToString(), Num(w.Damage), Num(w.Interval),
                        Num(w.ReloadSeconds), Num(w.Range), Num(w.Spread),
                        w.Pellets.ToString(), w.Burst.ToString(),
                        w.Automatic.ToString(), w.Infinite.ToString(),
                        TransformKey(w.HeldTransform), Esc(w.MuzzlePath),
                        string.Join(";", w.Upgrades.Select(u => ((int)u.Stat) + ":" + Num(u.Value) + ":" + u.Price))
                    })))
                .Concat(characters.Values.OrderBy(c => c.Id, StringComparer.Ordinal).Select(c =>
                    "character|" + c.Id + "|" + Esc(c.Name) + "|" +
                    ((int)c.Template) + "|" + TransformKey(c.ModelTransform) + "|" +
                    Esc(c.RightHandPath) + "|" + Esc(c.HeadPath) + "|" + Esc(c.ChestPath))));
            // Hashing the UTF-8 text yields a fixed-size value that changes whenever any field in
            // the text changes.
            using var sha = SHA256.Create();
            return cachedManifest = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }

    internal static bool HasAddons => modules.Count > 0;
    /// <summary>
    /// Clears every registry, callback list, flag and cache under the lock, returning the class to
    /// its initial state.
    /// </summary>
    internal static void ResetForTests()
    { lock (gate) { Backend = null; Diagnostic = null; ContentChanged = null; weapons.Clear(); characters.Clear(); modules.Clear(); items.Clear(); combat.Clear(); events.Clear(); commands.Clear(); replies.Clear(); reported.Clear(); cachedManifest = null; publishing = handlingDamage = false; } }
    private static bool publishing, handlingDamage;
}

internal static class Ids
{
    /// <summary>
    /// Accepts 1 to 96 characters from a-z, 0-9, '-', '.' and '_'; e.g. "my_mod.v2" passes, while
    /// "MyMod" and "a b" fail.
    /// </summary>
    internal static void ValidateToken(string id)
    { if (string.IsNullOrEmpty(id) || id.Length > 96 || id.Any(c => (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '.' && c != '_')) throw new ArgumentException("IDs use lowercase ASCII letters/digits, dots, hyphens or underscores"); }
    /// <summary>
    /// Rejects "re4" and "lc" after the token check.
    /// </summary>
    internal static void ValidateModule(string id) { ValidateToken(id); if (id == "re4" || id == "lc") throw new ArgumentException("Reserved module ID"); }
    /// <summary>
    /// Needs exactly one colon with a valid token on each side: "acme:shell" passes, while
    /// "acme:a:b" and "shell" fail; a null ID fails the part-count check.
    /// </summary>
    internal static void ValidateItem(string id) { var parts = id?.Split(':'); if (parts?.Length != 2) throw new ArgumentException("Item ID must be module:item"); ValidateToken(parts[0]); ValidateToken(parts[1]); }
}
