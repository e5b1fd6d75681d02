/*
 * Builds and animates exploration loot objects and holds the numbers behind facility and crate
 * loot. Treasure and Crate assemble trigger-collider objects from models, and Re4CrateTarget sends
 * crate hits either to the host's Director or out as a request. Break spawns seeded plank
 * fragments into a shared static debris list; Tick steps that list each call and Clear empties it.
 * Harmony prefixes tell the host's Director when a level loads and when scrap values sync.
 * FacilityLootRules picks rows by walking cumulative percentages, and FcvClip parses a binary
 * curve clip into three-axis tracks sampled by Hermite interpolation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company;

internal static class ExplorationVisuals
{
    /// <summary>
    /// Filled on first use of Art; if reading or parsing throws, it stays null and the next access
    /// tries again.
    /// </summary>
    private static ExplorationArt art;

    private static ExplorationArt Art => art ??= UiDataJson.Read<ExplorationArt>(File.ReadAllText(Path.Combine(Plugin.AssetPath, "exploration.json")), "exploration art");

    /// <summary>
    /// Looked up by name among loaded clips; if none is found it stays null, so every Break
    /// searches again.
    /// </summary>
    private static AudioClip impact;
    /// <summary>
    /// Shared by the crate collider here and by fragment scale, speed and gravity in Break and
    /// Tick.
    /// </summary>
    public static readonly Vector3 CrateSize = new(0.5343676f, 0.68f, 1.1444184f);
    public const float CrateScale = 1.1467117f;
    /// <summary>
    /// Live fragments. Break adds to it, and Tick and Clear destroy and remove entries.
    /// </summary>
    private static readonly List<Piece> debris = [];
    /// <summary>
    /// Velocity and Floor are in the parent's local space when Root has a parent, because Tick
    /// moves localPosition. Spin is Euler degrees per second, and Until is a Time.time deadline.
    /// </summary>
    private sealed class Piece { public GameObject Root; public Vector3 Velocity, Spin; public float Until, Floor; }

    /// <summary>
    /// The model is scaled so its height equals worldHeight (0.05 when unset), and it is placed so
    /// its base sits on the holder's origin.
    /// </summary>
    public static GameObject Treasure(string kind)
    {
        ItemModel m = ItemCatalog.Get(kind);
        GameObject g = new("Original RE4 hidden treasure");
        GameObject visual = Assets.Model(m.world);
        visual.transform.SetParent(g.transform, false);
        SkinnedMeshRenderer skin = visual.GetComponent<SkinnedMeshRenderer>();
        Bounds bounds = skin != null ? Assets.PickupBounds(skin) : visual.GetComponent<MeshFilter>().sharedMesh.bounds;
        float height = m.worldHeight > 0f ? m.worldHeight : .05f;
        // For example, a bounds height of 0.2 with worldHeight 0.1 gives scale 0.5. The Max guards
        // against zero-height bounds.
        float scale = height / Mathf.Max(.001f, bounds.size.y);
        visual.transform.localScale = Vector3.one * scale;
        // Centres the bounds on x and z and puts their bottom at y=0. The offset is multiplied by
        // scale because the bounds are measured before scaling.
        visual.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * scale;
        BoxCollider hit = g.AddComponent<BoxCollider>();
        hit.isTrigger = true;
        hit.center = Vector3.up * (height * .5f);
        // The trigger wraps the scaled model and is lifted by half its height so it starts at the
        // base.
        hit.size = bounds.size * scale;
        return g;
    }

    public static GameObject Crate(CrateFrame state)
    {
        GameObject root = new("Original RE4 supply crate " + state.Id);
        root.layer = 6;
        GameObject visual = Assets.Model("exploration_crate");
        visual.transform.SetParent(root.transform, false);
        visual.transform.localScale = Vector3.one * CrateScale;
        BoxCollider hit = root.AddComponent<BoxCollider>();
        hit.isTrigger = true;
        hit.center = Vector3.up * 0.34f;
        hit.size = CrateSize;
        // The Id lets a hit on this collider be matched back to its crate state.
        root.AddComponent<Re4CrateTarget>().Id = state.Id;
        return root;
    }

    /// <summary>
    /// The same seed always reproduces the same velocities and spins. With ship set, fragments are
    /// parented to the elevator so they move with it.
    /// </summary>
    public static void Break(Vector3 point, float yaw = 0f, bool ship = false, int seed = 0)
    {
        if ((object)impact == null) impact = Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(c => c.name == "HitWood");
        if (impact != null) AudioSource.PlayClipAtPoint(impact, point, .5f);
        Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
        System.Random random = new(seed);
        // Uniform value in [-1, 1).
        float Signed() { return (float)random.NextDouble() * 2f - 1f; }
        foreach (string plank in Art.fragments)
        {
            GameObject g = Assets.Model(plank);
            g.transform.localScale = Vector3.one * CrateScale;
            Bounds bounds = Assets.PickupBounds(g.GetComponent<SkinnedMeshRenderer>());
            Vector3 local = bounds.center;
            // Points from the art centre to the plank's bounds centre. The centre is taken with z
            // negated and scaled by .001.
            Vector3 outward = (local - new Vector3(Art.center[0], Art.center[1], -Art.center[2]) * .001f).normalized;
            // Speed is (burst + jitter) × .03 × CrateScale, turned by the yaw. For example, burst
            // 10, random 2 and Signed 0.5 give 11 × .03 × 1.1467 ≈ 0.378.
            Vector3 v = rotation * (outward * (Art.burst + Signed() * Art.random) * .03f * CrateScale);
            g.transform.SetPositionAndRotation(point, rotation);
            if (ship)
            {
                Transform ship_part = StartOfRound.Instance?.elevatorTransform;
                if ((object)ship_part != null) g.transform.SetParent(ship_part, true);
            }
            // The wrapper sits at the plank's own bounds centre, so Tick spins each plank about
            // itself rather than about the crate origin.
            GameObject piece = new("RE4 fractured plank");
            piece.transform.SetPositionAndRotation(point + rotation * (local * CrateScale), rotation);
            // The wrapper takes over any ship parent, and the plank is moved under it keeping its
            // world pose.
            if (g.transform.parent != null) piece.transform.SetParent(g.transform.parent, true);
            g.transform.SetParent(piece.transform, true);
            // The velocity and impact height are converted into the parent's space when parented,
            // and the fragment expires 2.5 seconds after spawning.
            debris.Add(new Piece { Root = piece, Velocity = ship && piece.transform.parent != null ? piece.transform.parent.InverseTransformDirection(v) : v, Spin = new Vector3(Signed(), Signed(), Signed()) * Art.rotation * 30f, Floor = ship && piece.transform.parent != null ? piece.transform.parent.InverseTransformPoint(point).y : point.y, Until = Time.time + 2.5f });
        }
    }

    public static void Tick()
    {
        TreasureGlints.Tick();
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = debris.Count - 1; i >= 0; i--)
        {
            Piece piece = debris[i];
            // A fragment is dropped when something else destroyed it, when its time is up, or when
            // the session disconnects.
            if (piece.Root == null || Time.time >= piece.Until || !Session.Connected)
            {
                if (piece.Root != null) UnityEngine.Object.Destroy(piece.Root);
                debris.RemoveAt(i);
                continue;
            }
            // The step is capped at .05 s, so one long frame cannot move a fragment far through
            // geometry.
            float dt = Mathf.Min(Time.deltaTime, .05f);
            Transform transform = piece.Root.transform;
            Vector3 next = transform.localPosition + piece.Velocity * dt;
            // Casts from the current world position to the next one against the world mask,
            // ignoring triggers.
            if (Physics.Linecast(transform.position, transform.parent != null ? transform.parent.TransformPoint(next) : next, out RaycastHit hit, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            {
                // Puts the fragment .025 off the surface, reflects its velocity scaled by
                // bounce[0], and halves its spin.
                next = transform.parent != null ? transform.parent.InverseTransformPoint(hit.point + hit.normal * .025f) : hit.point + hit.normal * .025f;
                piece.Velocity = Vector3.Reflect(piece.Velocity, transform.parent != null ? transform.parent.InverseTransformDirection(hit.normal) : hit.normal) * Art.bounce[0];
                piece.Spin *= .5f;
            }
            // Keeps the fragment at least .025 above its floor and bounces it upward scaled by
            // bounce[1], losing 20% of horizontal speed and spin.
            if (next.y < piece.Floor + .025f)
            {
                next.y = piece.Floor + .025f;
                piece.Velocity.y = Mathf.Abs(piece.Velocity.y) * Art.bounce[1];
                piece.Velocity.x *= .8f; piece.Velocity.z *= .8f; piece.Spin *= .8f;
            }
            transform.localPosition = next;
            transform.Rotate(piece.Spin * dt, Space.Self);
            // Damping is raised to dt × 30, one damping factor per thirtieth of a second. For
            // example, damping .98 at dt 1/60 multiplies the velocity by about .99.
            piece.Velocity = (piece.Velocity + Vector3.up * (Art.gravity * .9f * CrateScale * dt)) * Mathf.Pow(Art.damping, dt * 30f);
        }
    }
    public static void Clear() { TreasureGlints.Clear(); foreach (Piece piece in debris) if (piece.Root != null) UnityEngine.Object.Destroy(piece.Root); debris.Clear(); }
}

public sealed class Re4CrateTarget : MonoBehaviour, IHittable
{
    public int Id;
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX = false, int hitID = -1)
    {
        // Ignores zero or negative force and hits from anyone but the local player.
        if (force <= 0 || playerWhoHit == null || playerWhoHit != Controller.Player) return false;
        // The host breaks the crate directly and returns the Director's result. A client sends a
        // "cratehit" request and reports true without waiting for a reply.
        if (Session.Host) return Director.Instance.BreakNearCrate(playerWhoHit, Id);
        Session.Request("cratehit", Id, default, "");
        return true;
    }
}

[HarmonyPatch(typeof(RoundManager), "LoadNewLevel")] internal static class FacilityLootVisit { [HarmonyPrefix] static void Before() { if (Session.Host) Director.Instance?.BeginFacilityVisit(); } }
/// <summary>
/// __0 is the RPC's first argument, the array of scrap network references, recorded only on the
/// host.
/// </summary>
[HarmonyPatch(typeof(RoundManager), "SyncScrapValuesClientRpc")] internal static class FacilityScrapManifest { [HarmonyPrefix] static void Before(NetworkObjectReference[] __0) { if (Session.Host) Director.Instance?.RecordFacilityScrap(__0); } }
/// <summary>
/// Percent is the row's slice width on the 0–100 scale that Pick walks.
/// </summary>
public sealed class LootChance { public readonly string Kind; public readonly int Count; public readonly double Percent; public LootChance(string kind, int count, double percent) { Kind = kind; Count = count; Percent = percent; } }
public static class FacilityLootRules
{
    /// <summary>
    /// Kinds starting with @ stand for a crate or an ammo roll rather than an item.
    /// </summary>
    public const string Crate = "@crate", Ammo = "@ammo";
    /// <summary>
    /// 2 × 1.2^(players−1), with players treated as at least 1. For example, 3 players give 2 ×
    /// 1.44 = 2.88.
    /// </summary>
    public static double SpawnMultiplier(int players) { return 2d * Math.Pow(1.2, Math.Max(1, players) - 1); }
    /// <summary>
    /// The count is the whole part of min(spots, baseline × multiplier), plus one when roll falls
    /// under the fractional part. For example, baseline 3 with 3 players gives 8.64 and 10 spots
    /// give 8, or 9 when roll &lt; .64. Non-finite or non-positive values give 0.
    /// </summary>
    public static int ScaledCount(double baseline, int spots, int players, double roll) { double expected = Math.Min(Math.Max(0, spots), Math.Max(0d, baseline) * SpawnMultiplier(players)); if(!double.IsFinite(expected) || expected <= 0d) return 0; int whole = (int)Math.Floor(expected); return whole + (roll >= 0d && roll < expected - whole ? 1 : 0); }
    public static int RollCount(int scrap, int spots, int players = 1, double roll = .5) => ScaledCount(Math.Max(0, scrap) * .5, spots, players, roll);
    /// <summary>
    /// The percentages add up to exactly 100. A row with an empty kind and count 0 means nothing
    /// drops.
    /// </summary>
    public static readonly LootChance[] Facility =
    [
        new("Green herb", 1, 2.5), new("Red herb", 1, 2.5), new("Handgun ammo", 15, 1.25), new("TMP ammo", 30, 1.25),
        new("Rifle ammo", 5, 1.25), new("Shotgun shells", 5, 1.25), new("Pesetas", 1500, 7.5), new("Shotgun", 1, 1), new("Punisher", 1, .5), new("Broken Butterfly", 1, .25), new("Hatchet", 1, 7.5), new("Sickle", 1, 5),
        new("Hand grenade", 1, 5d / 6d), new("Incendiary grenade", 1, 5d / 6d), new("Flash grenade", 1, 5d / 6d), new("Chicken egg", 1, .5), new("Brown chicken egg", 1, .5),
        new("Gold chicken egg", 1, .25), new(Crate, 1, 50),
        new("", 0, 14.5)
    ];
    /// <summary>
    /// These two initialisers must stay above CrateContents and Ceiling, because static fields
    /// initialise in textual order.
    /// </summary>
    public static readonly string[] SocketGems = TreasureCombinations.Rows.Select(r => r.Item2).Where(k => GemRules.Get(k) != null).Distinct().ToArray();
    public static readonly string[] StandaloneGems = GemRules.Loose.Where(g => !SocketGems.Contains(g.Kind)).Select(g => g.Kind).ToArray();
    public static readonly LootChance[] CrateContents = BuildCrate();
    public static readonly LootChance[] Ceiling = BuildCeiling();
    private static LootChance[] BuildCrate()
    {
        var rows = new List<LootChance> { new(Ammo, 0, 50), new("Green herb", 1, 12.5), new("Red herb", 1, 12.5) };
        // Each gem group shares a fixed total evenly (2 for standalone gems, 8 for socket gems).
        // With every group present, the table adds up to 100; an empty group drops its share, and
        // rolls past the end get Pick's empty row.
        rows.AddRange(StandaloneGems.Select(k => new LootChance(k, 1, 2d / StandaloneGems.Length)));
        rows.AddRange(SocketGems.Select(k => new LootChance(k, 1, 8d / SocketGems.Length)));
        rows.AddRange(new[]{"Hand grenade","Incendiary grenade","Flash grenade"}.Select(k=>new LootChance(k,1,20d/6)));
        rows.Add(new("Combat Knife", 1, 2)); rows.Add(new("", 0, 3));
        return rows.ToArray();
    }
    private static LootChance[] BuildCeiling()
    {
        var ceiling = new Dictionary<string, double>();
        // Samples 10000 picks at .009 each, about 90 in total, so gems keep the relative
        // frequencies of GemRules.Pick.
        for (int i = 0; i < 10000; i++) { string kind = GemRules.Pick(i); ceiling[kind] = ceiling.TryGetValue(kind, out double p) ? p + .009 : .009; }
        // Each of the six discoveries that is not the first item of any combination row adds
        // 100/60. Repeated kinds accumulate.
        for (int i = 0; i < 6; i++) { string kind = TreasureCombinations.Discovery(i); if (!TreasureCombinations.Rows.Any(r => r.Item1 == kind)) ceiling[kind] = ceiling.TryGetValue(kind, out double p) ? p + (100d / 60d) : 100d / 60d; }
        // Normalises the weights to percentages summing to 100. For example, with all six
        // discoveries counted, the total is 100 and no scaling happens.
        double total = ceiling.Values.Sum(); return ceiling.Select(p => new LootChance(p.Key, 1, p.Value * 100 / total)).ToArray();
    }
    public static LootChance Pick(IReadOnlyList<LootChance> rows, double roll)
    {
        // A roll must be in [0, 1). Invalid rolls, and rolls past the table's total, return an
        // empty row with count 0.
        if (!double.IsFinite(roll) || roll < 0d || roll >= 1d) return new LootChance("", 0, 0);
        double low = 0, p = roll * 100;
        // On Facility, roll .6 gives p 60. The cumulative total is 35.5 before the crate row and
        // 85.5 after it, so the crate row is chosen.
        foreach (LootChance row in rows) { low += row.Percent; if (p < low) return row; }
        return new LootChance("", 0, 0);
    }
    /// <summary>
    /// The index pairs each WeaponSpec.All entry with the same index in the loadout. Weapons using
    /// Rockets or no ammo are excluded, and kinds are deduplicated.
    /// </summary>
    public static string[] CarriedAmmo(Loadout state) { return WeaponSpec.All.Select((w, i) => (w, i)).Where(p => state.Owns(p.i) && !state.Unlimited(p.i) && p.w.Ammo != "Rockets" && p.w.Ammo.Length > 0).Select(p => p.w.Ammo).Distinct().ToArray(); }
    public static int AmmoAmount(string kind) { return kind switch { "Handgun ammo" => 15, "TMP ammo" => 30, "Shotgun shells" => 5, "Rifle ammo" => 5, "Arrows" => 10, _ => 2 }; }
    /// <summary>
    /// Ceiling division done in long so count + limit − 1 cannot overflow. For example, 31 and 15
    /// give 3.
    /// </summary>
    public static int Stacks(int count, int limit) { return count > 0 && limit > 0 ? (int)Math.Min(int.MaxValue, ((long)count + limit - 1) / limit) : 0; }
    /// <summary>
    /// 10% per stack, capped at 1. For example, 4 stacks give .4.
    /// </summary>
    public static double AmmoNothingChance(long stacks) { return Math.Min(1d, Math.Max(0L, stacks) * .1); }
    /// <summary>
    /// Maps the roll to an index clamped to the last kind. For example, .5 with three kinds picks
    /// index 1.
    /// </summary>
    public static string AmmoChoice(string[] kinds, double roll) { return kinds.Length > 0 && double.IsFinite(roll) && roll >= 0 && roll < 1 ? kinds[Math.Min(kinds.Length - 1, (int)(roll * kinds.Length))] : ""; }
}

public sealed class FcvClip
{
    public sealed class Axis
    {
        public ushort[] Frames = Array.Empty<ushort>(); public float[] Values = Array.Empty<float>(), In = Array.Empty<float>(), Out = Array.Empty<float>();
        /// <summary>
        /// Frames outside the key range clamp to the first or last value.
        /// </summary>
        public float At(float frame)
        {
            if (Frames.Length == 0) return 0; if (frame <= Frames[0]) return Values[0]; int last = Frames.Length - 1; if (frame >= Frames[last]) return Values[last];
            // The frame is truncated to a ushort for the search, and ~i − 1 gives the key before
            // the insertion point. The loop then steps past keys sharing a frame.
            int i = Array.BinarySearch(Frames, (ushort)frame); if (i < 0) i = ~i - 1;
            while (i < last && frame >= Frames[i + 1]) i++;
            if (i >= last) return Values[last];
            // u is the 0–1 position between the two keys. Max(1, …) keeps a zero-width span from
            // dividing by zero.
            float u = (frame - Frames[i]) / Math.Max(1, Frames[i + 1] - Frames[i]), u2 = u * u, u3 = u2 * u;
            // Cubic Hermite using the left key's Out and the right key's In as tangents. At u=.5
            // the weights are .5, .125, .5 and −.125.
            return (2 * u3 - 3 * u2 + 1) * Values[i] + (u3 - 2 * u2 + u) * Out[i] + (-2 * u3 + 3 * u2) * Values[i + 1] + (u3 - u2) * In[i + 1];
        }
    }
    /// <summary>
    /// Kind is the flag's low byte, Channel is bits 8–11, and Part comes from the header byte
    /// array.
    /// </summary>
    public sealed class Track { public int Kind, Part, Channel; public Axis[] Axes = Array.Empty<Axis>(); }
    public readonly int MaxFrame; public readonly Track[] Tracks;
    /// <summary>
    /// Straight-line change of the first Kind-1 track between frame 0 and MaxFrame, scaled by .001,
    /// or 0 if there is no such track.
    /// </summary>
    public float RootDistance { get { foreach (Track t in Tracks) if (t.Kind == 1) { double d = 0; foreach (Axis a in t.Axes) { float v = a.At(MaxFrame) - a.At(0); d += v * v; } return (float)Math.Sqrt(d) * .001f; } return 0; } }
    public FcvClip(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data));
        // MaxFrame keeps the low 14 bits. Truncated data makes BinaryReader throw
        // EndOfStreamException.
        MaxFrame = r.ReadUInt16() & 16383; int count = r.ReadByte(); if (count < 1 || count > 128 || MaxFrame > 10000) throw new InvalidDataException("Invalid FCV header");
        // Seeks to the 3-byte header plus 3 bytes per track, rounded up to 4. For example, 3
        // tracks give (12 + 3) & ~3 = 12. One uint32 is skipped before the offset table.
        var flags = new ushort[count]; for (int i = 0; i < count; i++) flags[i] = r.ReadUInt16(); byte[] part = r.ReadBytes(count); r.BaseStream.Position = (3 + 3 * count + 3) & ~3; r.ReadUInt32();
        var offsets = new uint[count]; for (int i = 0; i < count; i++) offsets[i] = r.ReadUInt32(); Tracks = new Track[count];
        for (int i = 0; i < count; i++)
        {
            // The top four bits pick the value and tangent encodings, each 0–2. Format 15 stores
            // float values with no tangents, so In and Out stay zero.
            int format = flags[i] >> 12, value = format / 4, tan = format % 4; if (format != 15 && (value > 2 || tan > 2)) throw new InvalidDataException("Invalid FCV compression");
            if (offsets[i] >= data.Length) throw new InvalidDataException("FCV track outside file"); r.BaseStream.Position = offsets[i]; var track = Tracks[i] = new Track { Kind = flags[i] & 255, Part = part[i], Channel = flags[i] >> 8 & 15, Axes = new Axis[3] };
            for (int j = 0; j < 3; j++)
            {
                int n = r.ReadUInt16(); if (n < 1 || n > 10001) throw new InvalidDataException("Invalid FCV key count");
                var axis = track.Axes[j] = new Axis { Frames = new ushort[n], Values = new float[n], In = new float[n], Out = new float[n] };
                // Key frames must be non-decreasing and at most MaxFrame, which the binary search
                // in At relies on.
                for (int k = 0; k < n; k++) { axis.Frames[k] = r.ReadUInt16(); if (axis.Frames[k] > MaxFrame || k > 0 && axis.Frames[k] < axis.Frames[k - 1]) throw new InvalidDataException("Invalid FCV key times"); }
                for (int k = 0; k < n; k++) { axis.Values[k]=ReadValue(format==15?0:value,r); if(format!=15){axis.In[k]=ReadValue(tan,r);axis.Out[k]=ReadValue(tan,r);} if(float.IsNaN(axis.Values[k])||float.IsInfinity(axis.Values[k]))throw new InvalidDataException("Invalid FCV value"); }
            }
        }
    }
    /// <summary>
    /// 0 reads a float, 1 reads an Int16 × .0001, and 2 reads an SByte × .0001.
    /// </summary>
    private static float ReadValue(int format,BinaryReader r){return format switch{0=>r.ReadSingle(),1=>r.ReadInt16()*.0001f,2=>r.ReadSByte()*.0001f,_=>throw new InvalidDataException("Invalid FCV value format")};}
}
