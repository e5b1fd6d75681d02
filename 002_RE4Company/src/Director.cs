/*
 * Runs a host-authoritative layer of pickups, crates, hanging treasures and thrown grenades, all
 * held in one WorldFrame that the host simulates and broadcasts through Sync and that clients
 * adopt in Accept. Tick is the per-frame driver. On the host it detects landing, schedules outside
 * eggs and facility generation, and steps grenades, fires and falling pickups. On every peer it
 * rebuilds and places the GameObjects kept in the id-keyed drops, crates and grenadeModels
 * dictionaries. Player actions such as throwing, shooting, melee, dropping, picking up and crate
 * breaking change World and then call Sync. Grenades, loot and crates all draw their ids from the
 * shared nextId counter.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RE4Company;

public sealed class Director
{
    /// <summary>
    /// Maps a grenade id to its spawned model. PresentGrenades adds and removes entries to match
    /// World.Grenades, and ClearGrenades destroys them all.
    /// </summary>
    private readonly Dictionary<int, GameObject> grenadeModels = [];
    /// <summary>
    /// Active incendiary areas, host only. Each one lasts 2.5 s and enlists enemies into
    /// fireVictims.
    /// </summary>
    readonly List<FireArea> fires = [];
    /// <summary>
    /// Enemies that are burning right now. The Any check in TickGrenades keeps any enemy in this
    /// list at most once, even when several fire areas overlap it.
    /// </summary>
    readonly List<FireVictim> fireVictims = [];
    /// <summary>
    /// Time at which the outside eggs spawn. A value of 0 means no spawn is pending. It is set 2 s
    /// after landing and cleared once the spawn has run.
    /// </summary>
    float outsideEggsAt;
    /// <summary>
    /// Set by the constructor, so the most recently built Director is the one that static helpers
    /// such as RelativeLootPosition read.
    /// </summary>
    public static Director Instance;
    public WorldFrame World = new();
    /// <summary>
    /// Maps a loot id to its visual root object, on both host and clients.
    /// </summary>
    readonly Dictionary<int, GameObject> drops = [];
    /// <summary>
    /// landed becomes true on the first host frame off the ship phase. landingAt is the time
    /// facility generation starts, with 0 meaning not scheduled. nextSync limits periodic
    /// broadcasts to one every 0.2 s.
    /// </summary>
    bool landed;
    float landingAt, nextSync;
    /// <summary>
    /// One id counter shared by grenades, loot and crates, so their ids never collide with one
    /// another. Clear resets it to 0, and RestoreShipCargo resets it to the highest restored loot
    /// id.
    /// </summary>
    int nextId;
    /// <summary>
    /// Maps an enemy to the time until which a stun opening stays available for a kick or knife
    /// finisher. Entries last at most 2 s.
    /// </summary>
    readonly Dictionary<EnemyAI, float> nativeStaggers = [];
    /// <summary>
    /// Maps a crate id to its visual. Only crates that are not broken have an entry.
    /// </summary>
    readonly Dictionary<int, GameObject> crates = [];
    /// <summary>
    /// The values at the last Sync. Tick compares against them so that one more frame is sent after
    /// motion stops, and so that a change in the merchant flag is broadcast.
    /// </summary>
    bool lastDynamicWorld, lastMerchantTrading;
    /// <summary>
    /// When scrapManifest is set, the count of network ids in generatedScrap replaces a scene
    /// search for scrap. facilityGeneration is the generator that Tick steps a little at a time.
    /// serverOffset is the client's Time.time minus the host time stamped on the last accepted
    /// frame.
    /// </summary>
    bool scrapManifest; readonly HashSet<ulong> generatedScrap = []; IEnumerator<int> facilityGeneration; float serverOffset;

    public Director() => Instance = this;

    /// <summary>
    /// Host only. Refuses in orbit, while the ship is leaving, for kinds that cannot be thrown, or
    /// with 64 grenades already in flight. On success it queues a GrenadeFrame, syncs and returns
    /// true.
    /// </summary>
    public bool ThrowGrenade(GameNetcodeStuff.PlayerControllerB player, string kind, Vector3 direction)
    {
        if (!Session.Host || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase ||
            StartOfRound.Instance.shipIsLeaving || !CampaignConsumables.Throwable(kind) || World.Grenades.Count >= 64)
            return false;
        const float visualScale = 1.3600353f;
        // Rule values are expressed in thousandths and scaled by visualScale. For example, 500 *
        // unit = 0.5 * 1.3600353 ≈ 0.68 world units.
        const float unit = 0.001f * visualScale;
        var origin = player.transform.position + Vector3.up * Controller.BodyHeight(player) * .5f;
        var throwPoint = Avatars.HandPoint(player);
        // If a wall lies between the body centre and the hand, the throw point moves 500 units
        // (about 0.68) off the wall along its normal, so the grenade does not start inside
        // geometry.
        if (Physics.Linecast(origin, throwPoint, out var block, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            throwPoint = block.point + block.normal * (500 * unit);
        // Asin of direction.y gives the aim pitch in radians, and dividing by π/4 maps 45° to 1,
        // clamped to [-1, 1]. For example, direction.y = 0.5 gives 30°, which maps to about 0.667.
        // The second argument is a random spread in [-1, 1].
        var nativeVelocity = OriginalGrenadeRules.Velocity(Mathf.Clamp(Mathf.Asin(Mathf.Clamp(direction.y, -1, 1)) / (Mathf.PI * .25f), -1, 1), Random.Range(-1f, 1f), OriginalPickupRules.Egg(kind));
        var horizontal = new Vector3(direction.x, 0, direction.z);
        // When the player looks almost straight up or down, the flat direction collapses to nearly
        // zero, so the body's forward vector supplies the heading instead.
        if (horizontal.sqrMagnitude < .001f) horizontal = player.thisPlayerBody.forward;
        // The rule velocity is in units per 30 Hz tick. Its X axis is mirrored, it is rotated into
        // the throw heading, and 30 * unit converts it to world units per second.
        var velocity = Quaternion.LookRotation(horizontal) * new Vector3(-nativeVelocity.X, nativeVelocity.Y, nativeVelocity.Z) * (30 * unit);
        // The thrower's own movement is added, so a grenade thrown while running carries that
        // speed.
        velocity += player.thisController != null ? player.thisController.velocity : Vector3.zero;
        // Random radians per tick around X and Z, each with a random sign. Multiplying by Rad2Deg
        // and 30 turns them into degrees per second, which the integrator scales by the step
        // length.
        var spinRate = new Vector3(Random.Range(0.09817477f, 0.2945243f) * (Random.value < .5f ? -1f : 1f), 0f, Random.Range(0.09817477f, 0.19634955f) * (Random.value < .5f ? -1f : 1f));
        var spin = spinRate * Mathf.Rad2Deg * 30f;
        // Detonate is lifetime + 1 ticks at 30 Hz from now. LastTick anchors the fixed-step
        // catch-up in TickGrenades.
        World.Grenades.Add(new GrenadeFrame { Id = ++nextId, Client = player.actualClientId, Kind = kind, Position = throwPoint,
            Velocity = velocity, Scale = visualScale, Spin = spin, Rotation = new(0, Quaternion.LookRotation(horizontal).eulerAngles.y, 0), Detonate = Time.time + (OriginalGrenadeRules.Lifetime(kind) + 1) / 30f, LastTick = Time.time });
        Sync();
        return true;
    }

    /// <summary>
    /// Host only. Advances every grenade in fixed 1/30 s steps and resolves what each one does when
    /// it hits or expires. It then spreads fire from incendiary areas and applies burn ticks to the
    /// enemies caught in them.
    /// </summary>
    void TickGrenades()
    {
        // Iterates over a copy because grenades are removed inside the loop.
        foreach (var grenade in World.Grenades.ToArray())
        {
            if (StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving)
            {
                World.Grenades.Remove(grenade);
                continue;
            }
            bool hit = false, expire = false;
            float unit = .001f * grenade.Scale, step = 1 / 30f;
            // Whole ticks owed since LastTick, capped at 30 so one slow frame catches up at most
            // one second. For example, 0.05 s elapsed gives floor(1.5) = 1 tick. The leftover
            // 0.0167 s carries to the next frame because LastTick only advances by whole steps.
            // The tiny epsilon stops an exact boundary from rounding down.
            var ticks = Mathf.Min(30, Mathf.Max(0, (int)System.Math.Floor((Time.time - grenade.LastTick) * 30 + .000001)));
            while (ticks-- > 0)
            {
                grenade.LastTick += step;
                // When the lifetime runs out, only "Hand grenade" counts as a hit and explodes.
                // Any other kind simply disappears.
                if (grenade.Ticks++ >= OriginalGrenadeRules.Lifetime(grenade.Kind)) { hit = grenade.Kind == "Hand grenade"; expire = true; break; }
                // Gravity is 18000 rule units per second squared.
                grenade.Velocity.y -= 18000 * unit * step;
                var travel = grenade.Velocity * step;
                // Sweeps a sphere of radius 50 units along this tick's travel and keeps the
                // nearest hit. Players never block a grenade. Enemies block only eggs, so other
                // grenades pass through enemies. When travel is near zero, the default hit has a
                // null collider.
                var blocked = travel.sqrMagnitude <= .000000001f ? default : Physics.SphereCastAll(grenade.Position, 50 * unit, travel.normalized, travel.magnitude, Controller.WorldMask, QueryTriggerInteraction.Ignore).Where(h => h.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == null && (OriginalPickupRules.Egg(grenade.Kind) || h.collider.GetComponentInParent<EnemyAI>() == null)).OrderBy(h => h.distance).FirstOrDefault();
                if (blocked.collider != null)
                {
                    // Bounce: the grenade is placed just outside the surface (radius plus 2 mm),
                    // its velocity is reflected at half speed, and its spin reverses at 80%.
                    grenade.Position = blocked.point + blocked.normal * (50 * unit + .002f);
                    grenade.Velocity = Vector3.Reflect(grenade.Velocity, blocked.normal) * .5f;
                    grenade.Spin *= -.8f;
                    // After bouncing off an upward-facing surface steeper than normal.y 0.7, the
                    // grenade keeps at least 1500 units of upward speed.
                    if (blocked.normal.y > 0 && blocked.normal.y < .7f && grenade.Velocity.y < 1500 * unit)
                        grenade.Velocity.y = 1500 * unit;
                    // An egg striking an enemy always counts as a hit. Otherwise the impact fuse
                    // decides from the surface normal and the vertical speed in rule units per
                    // tick. If the fuse does not fire, the bounce position stands and stepping
                    // continues without adding travel.
                    if (!(OriginalPickupRules.Egg(grenade.Kind) && blocked.collider.GetComponentInParent<EnemyAI>() != null) && !OriginalGrenadeRules.ImpactFuse(grenade.Kind, blocked.normal.y, grenade.Velocity.y / (30 * unit)))
                    { grenade.Rotation += grenade.Spin * step; continue; }
                    hit = true; break;
                }
                grenade.Position += travel;
                grenade.Rotation += grenade.Spin * step;
            }
            if (hit || expire)
            {
                World.Grenades.Remove(grenade);
                if (hit)
                {
                    // Eggs affect only the single nearest target within 2000 units (about 2.72).
                    if (OriginalPickupRules.Egg(grenade.Kind))
                    {
                        var target = GrenadeTargets(grenade.Position, 2000 * unit).OrderBy(e => (e.transform.position - grenade.Position).sqrMagnitude).FirstOrDefault();
                        if (target != null)
                        {
                            // Only the gold egg deals damage. For enemy types whose flinch is
                            // handled externally, the other eggs stagger instead. Every remaining
                            // type goes through NativeFlinch.
                            if (grenade.Kind == "Gold chicken egg") DamageScale.FullHit(grenade.Client, target, NativeDamage.Egg, (target.transform.position - grenade.Position).normalized);
                            if (NativeFlinchRules.External(target.GetType()))
                            { if (grenade.Kind != "Gold chicken egg") Instance.Stagger(target); }
                            else NativeFlinch.Try(grenade.Client, target, NativeFlinchSource.Egg, 1.1f);
                        }
                    }
                    else if (grenade.Kind == "Flash grenade")
                    {
                        // Flash reaches every visible enemy within 15000 units. Each enemy is
                        // staggered unless the Consumable hook returns true to claim it.
                        foreach (var e in GrenadeTargets(grenade.Position, 15000 * unit))
                            if (CombatImpact.Consumable?.Invoke(grenade.Client, e, NativeDamage.Flash, grenade.Position) != true) Instance.Stagger(e);
                        Session.Instance.Broadcast(new Packet { Op = "flashfx", Point = grenade.Position });
                    }
                    else if (grenade.Kind == "Incendiary grenade")
                    {
                        // Incendiary grenades start a fire area lasting 2.5 s. Its Next starts at
                        // now, so the first scan for enemies runs this frame.
                        fires.Add(new FireArea { Client = grenade.Client, Point = grenade.Position, Until = Time.time + 2.5f, Next = Time.time });
                        Session.Instance.Broadcast(new Packet { Op = "blastfx", Point = grenade.Position });
                    }
                    else
                    {
                        // Every other kind is a blast of radius 6000 units (about 8.16). It hits
                        // medallions, crates, hanging treasures and enemies. Each enemy gets blast
                        // damage unless the Consumable hook claims it.
                        Medallions.Blast(grenade.Client, grenade.Position, 6000 * unit);
                        BlastCratesFor(grenade.Client, grenade.Position, 6000 * unit);
                        foreach (var e in GrenadeTargets(grenade.Position, 6000 * unit))
                            if (CombatImpact.Consumable?.Invoke(grenade.Client, e, NativeDamage.Grenade, grenade.Position) != true) DamageScale.BlastHit(grenade.Client, e, NativeDamage.Medallion, (e.transform.position - grenade.Position).normalized);
                        Session.Instance.Broadcast(new Packet { Op = "blastfx", Point = grenade.Position });
                    }
                }
            }
        }
        foreach (var area in fires.ToArray())
        {
            // Areas end on timeout, in orbit or while the ship is leaving. A live area scans for
            // enemies at most once per 1/30 s.
            if (StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving || Time.time >= area.Until) { fires.Remove(area); continue; }
            if (Time.time < area.Next) continue;
            area.Next = Time.time + 1 / 30f;
            foreach (var enemy in GrenadeTargets(area.Point, 3.4000883f))
            {
                var id = enemy.GetInstanceID();
                // Caught is kept per area, so an enemy whose burn has finished is not re-ignited
                // by the same area. A different area can still ignite it.
                if (area.Caught.Contains(id) || fireVictims.Any(v => v.Enemy == enemy)) continue;
                area.Caught.Add(id);
                fireVictims.Add(new FireVictim { Client = area.Client, Enemy = enemy, Point = area.Point, Next = Time.time });
            }
        }
        foreach (var victim in fireVictims.ToArray())
        {
            if (victim.Enemy == null || victim.Enemy.isEnemyDead || StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving) { fireVictims.Remove(victim); continue; }
            // Burn ticks due since Next. The + 1 lets a fresh victim, whose Next equals now, take
            // its first tick at once. The cap is 30 per frame.
            var ticks = Mathf.Min(30, Mathf.Max(0, (int)System.Math.Floor((Time.time - victim.Next) * 30) + 1));
            // A burn runs 50 ticks, about 1.67 s. The Consumable hook is offered on every tick.
            // When it does not claim the tick, full damage lands only on ticks 0 and 25.
            while (ticks-- > 0 && victim.Tick < 50)
            {
                if (CombatImpact.Consumable?.Invoke(victim.Client, victim.Enemy, NativeDamage.Fire, victim.Point) != true && victim.Tick % 25 == 0)
                    DamageScale.FullHit(victim.Client, victim.Enemy, NativeDamage.APlus, Vector3.up);
                victim.Tick++; victim.Next += 1 / 30f;
            }
            if (victim.Tick >= 50) fireVictims.Remove(victim);
        }
    }

    /// <summary>
    /// Returns living enemies whose point 1 m above their root is within radius and visible from
    /// 0.1 m above the blast point. It uses the round's spawned list, or a scene search when
    /// RoundManager is absent.
    /// </summary>
    private static EnemyAI[] GrenadeTargets(Vector3 point, float radius)
    {
        IEnumerable<EnemyAI> enemies = RoundManager.Instance?.SpawnedEnemies;
        return (enemies ?? UnityEngine.Object.FindObjectsOfType<EnemyAI>()).Where(e => e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position + Vector3.up, point) <= radius && !Physics.Linecast(point + Vector3.up * .1f, e.transform.position + Vector3.up, Controller.WorldMask, QueryTriggerInteraction.Ignore)).ToArray();
    }

    /// <summary>
    /// Destroys grenade models and drops all fire state. World.Grenades itself is left alone; Clear
    /// replaces World separately.
    /// </summary>
    void ClearGrenades()
    {
        foreach (var model in grenadeModels.Values) if (model != null) UnityEngine.Object.Destroy(model);
        grenadeModels.Clear(); fires.Clear(); fireVictims.Clear();
    }

    /// <summary>
    /// Runs on every peer. It destroys models whose grenade id has left World.Grenades and builds
    /// missing ones. Colliders are disabled so the model takes no part in physics queries. Eggs are
    /// shown at half scale.
    /// </summary>
    void PresentGrenades()
    {
        foreach (var id in grenadeModels.Keys.Where(id => !World.Grenades.Any(g => g.Id == id)).ToArray()) { if (grenadeModels[id] != null) UnityEngine.Object.Destroy(grenadeModels[id]); grenadeModels.Remove(id); }
        foreach (var grenade in World.Grenades)
        {
            if (!grenadeModels.TryGetValue(grenade.Id, out var model) || model == null)
            {
                model = Assets.Model(CampaignConsumables.Model(grenade.Kind)); model.transform.localScale = Vector3.one * grenade.Scale * (OriginalPickupRules.Egg(grenade.Kind) ? .5f : 1);
                foreach (var collider in model.GetComponentsInChildren<Collider>()) collider.enabled = false;
                grenadeModels[grenade.Id] = model;
            }
            var position = grenade.Position;
            if (!Session.Host)
            {
                // On clients, dt is the local time since the host stamped this frame, converted
                // through serverOffset and clamped to 0–0.15 s. The gravity term 18 * Scale * 0.5
                // * dt² equals the host's 18000 * unit, since 18000 * 0.001 = 18.
                var dt = Mathf.Clamp(Time.time - serverOffset - World.ServerTime, 0, .15f);
                position += grenade.Velocity * dt + Vector3.down * (18 * grenade.Scale * .5f * dt * dt);
                // Keeps the extrapolated position from passing through a wall, stopping 4 cm short
                // along the wall's normal.
                if (Physics.Linecast(grenade.Position, position, out var wall, Controller.WorldMask, QueryTriggerInteraction.Ignore)) position = wall.point + wall.normal * .04f;
            }
            // Clients also advance rotation by Spin over the same clamped dt. The host uses the
            // simulated rotation as is.
            model.transform.position = position; model.transform.rotation = Quaternion.Euler(grenade.Rotation + grenade.Spin * (Session.Host ? 0 : Mathf.Clamp(Time.time - serverOffset - World.ServerTime, 0, .15f)));
        }
    }

    /// <summary>
    /// Host only, and fires once per landing. It resets whenever there is no moon to walk on:
    /// orbit, leaving, or the company building. Until outside AI nodes exist it retries every
    /// second.
    /// </summary>
    void TickOutsideEggs()
    {
        var ship = StartOfRound.Instance;
        if (ship == null || ship.inShipPhase || ship.shipIsLeaving || ship.currentLevel?.sceneName == "CompanyBuilding")
        {
            outsideEggsAt = 0;
            return;
        }
        if (outsideEggsAt <= 0 || Time.time < outsideEggsAt) return;
        var nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (nodes.Length == 0)
        {
            outsideEggsAt = Time.time + 1;
            return;
        }
        outsideEggsAt = 0;
        // Shuffles the nodes and takes a target count scaled by the moon loot scale and the player
        // count. Each of the first target nodes then spawns an egg with a 50% chance, skipping
        // points inside the ship room. The two egg kinds are equally likely.
        var available = nodes.OrderBy(_ => Random.value).ToArray();
        var outsideTarget = FacilityLootRules.ScaledCount(2f * MoonLootScale.Current, available.Length, LootPlayers, Random.value);
        for (var i = 0; i < outsideTarget && i < available.Length; i++)
        {
            if (Random.value >= .5f)
                continue;
            var point = available[i].transform.position;
            var shipRoom = ship.shipInnerRoomBounds;
            if (shipRoom != null && shipRoom.bounds.Contains(point))
                continue;
            AddExactLoot(Random.value < .5f ? "Chicken egg" : "Brown chicken egg", 1, point);
        }
    }

    /// <summary>
    /// Per-frame driver for host and clients. Simulation and world changes happen only on the host.
    /// Drops, crates, exploration visuals and grenade models are refreshed on every peer.
    /// </summary>
    public void Tick()
    {
        var ship = StartOfRound.Instance;
        if (!Session.Connected)
        {
            // While disconnected, Clear runs only when something is left over, so repeated frames
            // do no work.
            if (drops.Count > 0 || World.Crates.Count > 0 || grenadeModels.Count > 0 || fires.Count > 0 || World.Grenades.Count > 0) Clear();
            landed = false;
            return;
        }
        if (ship == null) return;
        if (Session.Host)
        {
            TickOutsideEggs(); TagShipLoot(); ClearTestingCargo(); TickLoosePickups(); TickGrenades();
        }
        // On returning to orbit, everything outside the ship is cleared and synced once, only if a
        // landing had been seen.
        if (Session.Host && (ship.inShipPhase || ship.shipIsLeaving))
        {
            if (landed) { ClearOutsideShip(); Sync(); }
            landed = false; landingAt = 0;
        }
        else if (Session.Host && !landed)
        {
            landed = true;
            outsideEggsAt = Time.time + 2;
            landingAt = Time.time + 12;
            Plugin.Log("Landing detected; Leon supplies scheduled.");
        }
        // Generation waits until the ship has landed and the dungeon has finished generating. A
        // missing RoundManager counts as still generating.
        if (Session.Host && landingAt > 0 && Time.time > landingAt && !ship.inShipPhase && !ship.shipIsLeaving && ship.shipHasLanded && !(RoundManager.Instance?.dungeonIsGenerating ?? true))
        {
            var nodes = GameObject.FindGameObjectsWithTag("AINode");
            // If there are no "AINode" tags, scrap spawn points act as the node list.
            if (nodes.Length == 0)
                nodes = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>().Select(s => s.gameObject).ToArray();
            // Moons without enemies and scrap, and the company building, cancel generation. If no
            // nodes exist yet, it retries in 3 s.
            if (ship.currentLevel == null || ship.currentLevel.sceneName == "CompanyBuilding" || !ship.currentLevel.spawnEnemiesAndScrap)
                landingAt = 0;
            else if (nodes.Length > 0) { Spawn(nodes); landingAt = 0; }
            else landingAt = Time.time + 3;
        }
        if (Session.Host && !ship.inShipPhase && !ship.shipIsLeaving)
            TickFacilityGeneration();
        if (Session.Host && Time.time > nextSync)
        {
            nextSync = Time.time + .2f;
            // Periodic broadcasts happen only while something changes over time: falling loot,
            // grenades, the frame right after those stop (lastDynamicWorld), a change in the
            // merchant flag, or generation in progress.
            if (World.Loot.Any(l => l.Falling) || World.Grenades.Count > 0 || lastDynamicWorld || World.MerchantTrading != lastMerchantTrading || facilityGeneration != null) Sync();
        }
        // Drops stagger openings whose enemy is gone, dead or past its deadline.
        foreach (var enemy in nativeStaggers.Keys.Where(e => e == null || e.isEnemyDead || nativeStaggers[e] <= Time.time).ToArray())
            nativeStaggers.Remove(enemy);
        foreach (var loot in World.Loot)
        {
            // Rebuilds a missing or destroyed visual before placing it, so every loot id keeps one
            // object.
            if (!drops.TryGetValue(loot.Id, out var root) || root == null) { CreateDrop(loot); root = drops[loot.Id]; }
            PlaceDrop(loot, root);
        }
        SyncCrates();
        ExplorationVisuals.Tick();
        PresentGrenades();
    }

    /// <summary>
    /// Host only. Removes every loot entry marked TestDisplay together with its visual, and syncs
    /// if any were found.
    /// </summary>
    private void ClearTestingCargo()
    {
        var changed = false;
        foreach (var loot in World.Loot.Where(l => l.TestDisplay).ToArray())
        {
            World.Loot.Remove(loot);
            if (drops.TryGetValue(loot.Id, out var root)) { UnityEngine.Object.Destroy(root); drops.Remove(loot.Id); }
            changed = true;
        }
        if (changed) Sync();
    }

    /// <summary>
    /// Any earlier generator is discarded. The new one runs lazily through TickFacilityGeneration.
    /// </summary>
    void Spawn(GameObject[] nodes)
    {
        facilityGeneration?.Dispose();
        facilityGeneration = GenerateFacility(nodes).GetEnumerator();
    }

    /// <summary>
    /// Crates and hanging treasures along the ray take the shot first. Otherwise the shot hits the
    /// nearest living enemy in front of the first wall, searching all layers including triggers.
    /// The extra 0.05 past the wall still counts an enemy collider flush with the wall. Returns
    /// whether anything was hit.
    /// </summary>
    public bool Shoot(ulong client, Vector3 origin, Vector3 direction, float range, int power, bool knife)
    {
        if (CrateRayFor(client, origin, direction, range)) return true;
        var wallDistance = range;
        if (Physics.Raycast(origin, direction, out var wall, range, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            wallDistance = wall.distance + .05f;
        var hit = Physics.RaycastAll(origin, direction, wallDistance, ~0, QueryTriggerInteraction.Collide)
            .OrderBy(h => h.distance).FirstOrDefault(h => h.collider.GetComponentInParent<EnemyAI>() != null && !h.collider.GetComponentInParent<EnemyAI>().isEnemyDead);
        if (hit.collider == null) return false;
        var enemy = hit.collider.GetComponentInParent<EnemyAI>();
        if (knife)
            DamageScale.MeleeHit(client, enemy, NativeDamage.RegularSword, direction);
        else CombatImpact.Hit(client, enemy, power, direction, hit.point, CombatImpact.Kind(client));
        return true;
    }

    /// <summary>
    /// Checks in order: an enemy attached to the player takes a full hit. A slash tries knife
    /// objects, then a sweep. A kick tries a centipede clinging to a player, then the nearest
    /// stunned enemy with an opening, which takes a finisher and loses its opening.
    /// </summary>
    public bool Melee(ulong client, GameNetcodeStuff.PlayerControllerB player, Vector3 direction, bool kick)
    {
        _ = Controller.CombatOrigin(player) - Vector3.up * .15f;
        if (NativeMelee.Attached(player) is EnemyAI enemy) { DamageScale.FullHit(client, enemy, NativeDamage.RegularSword, direction); return true; }
        if (!kick)
        {
            if (NativeKnifeObjects.Hit(client, player, direction)) return true;
            if (NativeMelee.Sweep(player, direction) is not EnemyAI enemyA) return false;
            DamageScale.MeleeHit(client, enemyA, NativeDamage.RegularSword, direction);
            return true;
        }
        if (NativeMelee.Sweep(player, direction) is CentipedeAI { clingingToPlayer: not null } swept) { DamageScale.FullHit(client, swept, NativeDamage.RegularSword, direction); return true; }
        foreach (var pair in nativeStaggers.OrderBy(pair => pair.Key == null ? float.MaxValue : Vector3.SqrMagnitude(pair.Key.transform.position - player.transform.position)).ToArray())
            if (NativeOpening(player, pair.Key, pair.Value, direction))
            { DamageScale.MeleeHit(client, pair.Key, NativeDamage.RegularKnife, direction, true); nativeStaggers.Remove(pair.Key); return true; }
        return false;
    }

    /// <summary>
    /// Host only. Applies only to stunnable enemies that are not already stunned and whose
    /// post-stun invincibility timer is negative. It opens a 2 s finisher window and broadcasts the
    /// stun to peers.
    /// </summary>
    public void Stagger(EnemyAI enemy)
    {
        if (!Session.Host || enemy == null || enemy.isEnemyDead || enemy.enemyType == null || !enemy.enemyType.canBeStunned || enemy.stunNormalizedTimer > 0 || enemy.postStunInvincibilityTimer >= 0) return;
        nativeStaggers[enemy] = Time.time + 2;
        Session.Instance.Broadcast(new Packet { Op = "nativestun", Client = enemy.NetworkObjectId, Amount = NativeStatus.MaxAmount });
    }

    /// <summary>
    /// Clients record a stagger reported by the host. The duration is clamped to [0, 2] s.
    /// </summary>
    public void ReceiveNativeStagger(EnemyAI enemy, float duration)
    {
        if (enemy != null && !enemy.isEnemyDead) nativeStaggers[enemy] = Time.time + Mathf.Clamp(duration, 0, 2);
    }

    /// <summary>
    /// An opening needs the enemy still stunned before the deadline, within 2.5 m, and an unblocked
    /// line from the combat origin. The flat facing test, a dot of at least 0.25 (about 75° either
    /// side), is skipped when the enemy is within 0.1 m horizontally.
    /// </summary>
    static bool NativeOpening(GameNetcodeStuff.PlayerControllerB player, EnemyAI enemy, float until, Vector3 direction)
    {
        if (enemy == null || enemy.isEnemyDead || until <= Time.time || enemy.stunNormalizedTimer <= 0)
            return false;
        var offset = enemy.transform.position - player.transform.position;
        if (offset.sqrMagnitude >= 2.5f * 2.5f)
            return false;
        offset.y = direction.y = 0;
        if (offset.sqrMagnitude > .01f && Vector3.Dot(offset.normalized, direction.normalized) < .25f)
            return false;
        var origin = Controller.CombatOrigin(player);
        return !Physics.Linecast(origin, enemy.transform.position + Vector3.up, Controller.WorldMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// A kick is offered when an enemy is attached, or when any staggered enemy has an opening in
    /// the direction the body faces.
    /// </summary>
    public bool CanKick(GameNetcodeStuff.PlayerControllerB player)
        => NativeMelee.Attached(player) != null || nativeStaggers.Any(pair => NativeOpening(player, pair.Key, pair.Value, player.thisPlayerBody.forward));

    /// <summary>
    /// "Yellow herb" and "Treasure" are replaced by rolled kinds, and any kind containing "herb" is
    /// forced to count 1. The loot is discarded if no floor is found under pos.
    /// </summary>
    void AddLoot(string kind, int count, Vector3 pos)
    {
        if (kind == "Yellow herb") kind = ContentRules.HerbSpawn(kind, Random.Range(0, 100), GameplaySettings.Current.NonRE4Content);
        if (kind == "Treasure") kind = GemRules.Pick(Random.Range(0, 10000));
        if (kind.Contains("herb")) count = 1;
        if (!PickupGrounding.TryFloor(pos, out pos)) return;
        var loot = new LootFrame { Id = ++nextId, Kind = kind, Count = count, Position = pos };
        TagShip(loot);
        World.Loot.Add(loot);
        CreateDrop(loot);
    }
    /// <summary>
    /// Ship loot is stored relative to the elevator transform. Null means world coordinates.
    /// </summary>
    private static Transform LootShip(LootFrame f)
        => f.InShip && StartOfRound.Instance is { } s && s.elevatorTransform is { } parent ? parent : null;

    /// <summary>
    /// World position of a loot entry. It includes client-side fall extrapolation and the elevator
    /// transform for ship loot.
    /// </summary>
    public static Vector3 LootPosition(LootFrame f)
    {
        var parent = LootShip(f);
        var local = RelativeLootPosition(f);
        return parent != null ? parent.TransformPoint(local) : local;
    }

    /// <summary>
    /// Parents the visual under the elevator for ship loot. Clients ease falling items toward the
    /// target with rate 22/s; at 60 fps that closes 1 - e^(-0.367) ≈ 31% of the gap per frame. snap
    /// jumps straight there. Rotation tilts up onto the stored surface normal, or up if none is
    /// set, and then applies yaw.
    /// </summary>
    private static void PlaceDrop(LootFrame f, GameObject root, bool snap = false)
    {
        if (root == null) return;
        var parent = LootShip(f);
        if (root.transform.parent != parent) root.transform.SetParent(parent, false);
        var target = LootPosition(f);
        root.transform.position = !Session.Host && f.Falling && !snap
            ? Vector3.Lerp(root.transform.position, target, 1 - Mathf.Exp(-Time.deltaTime * 22))
            : target;
        var normal = f.SurfaceNormal.sqrMagnitude > .5f ? f.SurfaceNormal.normalized : Vector3.up;
        var tilt = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0, f.Yaw, 0);
        root.transform.rotation = f.InShip && parent != null ? parent.rotation * tilt : tilt;
    }

    /// <summary>
    /// Starts the host-side loose fall if it applies and replaces any older visual for the same id.
    /// The visual is a glint for hanging treasure, a treasure model for gems, an add-on pickup for
    /// kinds containing ':', and a regular pickup otherwise. Only items that are not hanging get a
    /// Re4PickupTarget, which pickup and fall raycasts use to recognise them.
    /// </summary>
    void CreateDrop(LootFrame f)
    {
        BeginLooseFall(f);
        if (drops.TryGetValue(f.Id, out var old) && old != null) UnityEngine.Object.Destroy(old);
        var root = f.Hanging ? TreasureGlints.Create(f.Id) : GemRules.IsGem(f.Kind) ? ExplorationVisuals.Treasure(f.Kind)
            : f.Kind.Contains(":") ? AddonBridge.Pickup(f.Kind) : Assets.Pickup(f.Kind);
        root.name = "RE4 pickup " + f.Id;
        if (!f.Hanging && GemRules.IsGem(f.Kind)) TreasureGlints.AttachGround(root, f.Id);
        if (!f.Hanging) root.AddComponent<Re4PickupTarget>().Id = f.Id;
        // Keeps the visual through scene loads; Clear and ClearOutsideShip destroy these objects
        // explicitly.
        UnityEngine.Object.DontDestroyOnLoad(root);
        PlaceDrop(f, root, true);
        drops[f.Id] = root;
    }

    public bool Drop(GameNetcodeStuff.PlayerControllerB player, Loadout state, int index)
        => Drop(player, state, index, out _);

    /// <summary>
    /// Host only. The item starts 0.65 m ahead of the hand, or 0.15 m short of a wall, and falls to
    /// the first floor found under three probe points. In orbit that floor must be inside the ship.
    /// The visual is created before the inventory removal, and undone if the removal fails, so the
    /// world never gains an item the case still holds.
    /// </summary>
    public bool Drop(GameNetcodeStuff.PlayerControllerB player, Loadout state, int index, out string failure)
    {
        failure = "That item is no longer in the inventory";
        if (!Session.Host || index < 0 || index >= state.Items.Count) return false;
        var snapshot = EquipmentTransfer.Snapshot(state, index);
        if (snapshot == null) { failure = "That item cannot be dropped"; return false; }
        var hand = Avatars.HandPoint(player);
        // A hand point more than 3 m from the body is treated as invalid and replaced by a point
        // 0.9 m up.
        if (Vector3.Distance(hand, player.transform.position) > 3) hand = player.transform.position + Vector3.up * .9f;
        var forward = player.transform.forward; forward.y = 0; forward.Normalize();
        var requested = hand + forward * .65f;
        if (Physics.Linecast(hand, requested, out var wall, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            requested = wall.point - forward * .15f;
        var inOrbit = StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving;
        bool ShipPoint(Vector3 p) => StartOfRound.Instance.shipInnerRoomBounds != null && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(p + Vector3.up * .15f);
        var point = requested;
        var found = false;
        foreach (var probe in new[] { requested, hand, hand - forward * .2f })
        {
            if (!PickupGrounding.TryFloor(probe, out var floor)) continue;
            if (inOrbit && !ShipPoint(floor)) continue;
            point = floor;
            found = true;
            break;
        }
        if (!found)
        {
            failure = inOrbit ? "Move farther inside the ship to drop this item" : "No safe floor here; move slightly and try dropping again";
            return false;
        }
        var onShip = ShipPoint(point);
        var ship = StartOfRound.Instance.elevatorTransform;
        // Ship drops store elevator-local position, rest point and yaw. Position is the
        // hand-height start and RestPosition is the floor, and Falling makes the item drop between
        // them.
        var loot = new LootFrame { Id = ++nextId, Kind = snapshot.Kind, Count = snapshot.Count,
            InShip = onShip,
            Yaw = onShip ? player.transform.eulerAngles.y - ship.eulerAngles.y : player.transform.eulerAngles.y,
            Position = onShip ? ship.InverseTransformPoint(requested) : requested,
            RestPosition = onShip ? ship.InverseTransformPoint(point) : point, Falling = true, Weapon = snapshot.Weapon,
            Loaded = snapshot.Loaded, PowerLevel = snapshot.PowerLevel, CapacityLevel = snapshot.CapacityLevel,
            SpeedLevel = snapshot.SpeedLevel, ReloadLevel = snapshot.ReloadLevel, Exclusive = snapshot.Exclusive,
            ThermalScope = snapshot.ThermalScope, KnifeDurability = snapshot.KnifeDurability };
        CreateDrop(loot);
        if (!EquipmentTransfer.Remove(state, index, snapshot))
        {
            UnityEngine.Object.Destroy(drops[loot.Id]); drops.Remove(loot.Id);
            failure = "Inventory changed; select the item and try again"; return false;
        }
        World.Loot.Add(loot);
        failure = "";
        Sync();
        return true;
    }

    /// <summary>
    /// Host, on leaving a moon: stops generation, clears damage tracking, crates and stagger
    /// openings, and removes every loot entry not in the ship.
    /// </summary>
    void ClearOutsideShip()
    {
        facilityGeneration?.Dispose(); facilityGeneration = null;
        DamageScale.Clear();
        ClearCrates();
        foreach (var loot in World.Loot.Where(l => !l.InShip).ToArray())
        {
            World.Loot.Remove(loot);
            if (drops.TryGetValue(loot.Id, out var root))
            {
                if (root != null) UnityEngine.Object.Destroy(root);
                drops.Remove(loot.Id);
            }
        }
        nativeStaggers.Clear();
        landingAt = 0;
    }

    /// <summary>
    /// Aims at the centre of the visual's first collider, but never lower than 8 cm above the loot
    /// position. The fallback is that position plus 8 cm.
    /// </summary>
    public Vector3 PickupPoint(LootFrame loot)
    {
        var fallback = LootPosition(loot) + Vector3.up * .08f;
        if (!drops.TryGetValue(loot.Id, out var root) || root == null)
            return fallback;
        var collider = root.GetComponentInChildren<Collider>();
        if (collider == null)
            return fallback;
        var point = collider.bounds.center;
        point.y = Mathf.Max(point.y, LootPosition(loot).y + .08f);
        return point;
    }

    /// <summary>
    /// Rules out hanging or falling items and anything 2.8 m or more from the feet. The ray from
    /// the combat origin stops 1 cm short of the item and ignores the player, the item itself and
    /// dead enemies; any other hit blocks the pickup.
    /// </summary>
    public bool CanReachPickup(GameNetcodeStuff.PlayerControllerB player, LootFrame loot)
    {
        if (loot.Hanging || loot.Falling || Vector3.Distance(LootPosition(loot), player.transform.position) >= 2.8f)
            return false;
        var origin = Controller.CombatOrigin(player);
        var offset = PickupPoint(loot) - origin;
        var distance = offset.magnitude;
        if (distance < .02f)
            return true;
        foreach (var hit in Physics.RaycastAll(origin, offset / distance, Mathf.Max(0, distance - .01f), Controller.WorldMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == player) continue;
            if (hit.collider.GetComponentInParent<Re4PickupTarget>()?.Id == loot.Id) continue;
            var enemy = hit.collider.GetComponentInParent<EnemyAI>(); if (enemy != null && enemy.isEnemyDead) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Takes the nearest reachable item, or only the one with the requested id when requested is 0
    /// or more. Add-on items need the client to be ready for add-ons. Weapons already owned are
    /// refused. If Receive fails, nothing in the world changes.
    /// </summary>
    public void Pickup(ulong client, GameNetcodeStuff.PlayerControllerB player, Loadout state, int requested = -1)
    {
        var loot = World.Loot.Where(l => (requested < 0 || l.Id == requested) && CanReachPickup(player, l)).OrderBy(l => (LootPosition(l) - player.transform.position).sqrMagnitude).FirstOrDefault();
        if (loot == null) return;
        if (loot.Kind.Contains(":") && !AddonBridge.PeerReady(client))
        {
            Session.Instance.Reply(client, "Matching add-ons are required for this pickup", 0, 0);
            return;
        }
        if (loot.Weapon >= 0 && state.Owns(loot.Weapon))
        {
            Session.Instance.Reply(client, "Already carrying this weapon", 0, 0);
            Session.Instance.Deliver(client, new Packet { Op = "pickupfailed", Text = "Already carrying this weapon" });
            return;
        }
        if (!EquipmentTransfer.Receive(state, loot))
        {
            Session.Instance.Reply(client, "Attaché case is full or item cannot be collected", 0, 0);
            Session.Instance.Deliver(client, new Packet { Op = "pickupfailed", Text = "Attaché case is full" });
            return;
        }
        World.Loot.Remove(loot);
        if (drops.TryGetValue(loot.Id, out var root)) { UnityEngine.Object.Destroy(root); drops.Remove(loot.Id); }
        PickupReveal.Observe(client, state, loot.Kind, loot.Count);
        ItemAudio.Pickup(client, loot.Kind, false, WeaponSpec.All.Any(w => w.Name == loot.Kind));
        Session.Instance.Deliver(client, new Packet { Op = "pocketpickup" });
        Session.Instance.Reply(client, $"Picked up {loot.Kind} ×{loot.Count}", 0, 0);
        Sync();
    }

    /// <summary>
    /// Rebuilds World from saved cargo, keeping only ship items. The JSON round trip makes new
    /// frames independent of the list passed in. nextId continues from the highest id so later ids
    /// do not collide.
    /// </summary>
    public void RestoreShipCargo(List<LootFrame> cargo)
    {
        Clear();
        landed = false;
        World.Loot = UiDataJson.Read<List<LootFrame>>(UiDataJson.Write(cargo.Where(l => l.InShip).ToList()), "saved ship cargo");
        nextId = World.Loot.Count == 0 ? 0 : World.Loot.Max(l => l.Id);
    }

    /// <summary>
    /// Sends the full world to one client, stamped with the host time that clients use to compute
    /// serverOffset.
    /// </summary>
    public void SendWorld(ulong client)
    { World.ServerTime = Time.time; Session.Instance.Deliver(client, new Packet { Op = "world", World = World }); }
    /// <summary>
    /// Remembers the dynamic and merchant state for Tick's periodic check, stamps the host time,
    /// and broadcasts the whole world.
    /// </summary>
    internal void Sync()
    { lastDynamicWorld = World.Loot.Any(l => l.Falling) || World.Grenades.Count > 0; lastMerchantTrading = World.MerchantTrading; World.ServerTime = Time.time; Session.Instance.Broadcast(new Packet { Op = "world", World = World }); }

    /// <summary>
    /// Clients only. Null lists are normalised first. Crates that have just turned broken play
    /// their break effect. A visual whose hanging state flipped is destroyed so CreateDrop rebuilds
    /// it as the right kind. serverOffset is updated before World is replaced, so extrapolation
    /// uses the new time base.
    /// </summary>
    public void Accept(WorldFrame frame)
    {
        if (Session.Host) return;
        frame.Loot ??= [];
        frame.Crates ??= [];
        frame.Grenades ??= [];
        foreach (var crate in frame.Crates.Where(c => c.Broken && World.Crates.Any(old => old.Id == c.Id && !old.Broken)))
            ExplorationVisuals.Break(CratePosition(crate), CrateYaw(crate), crate.ShipSample, crate.Id);
        foreach (var loot in frame.Loot)
        {
            var old = World.Loot.FirstOrDefault(old => old.Id == loot.Id);
            if (old != null && old.Hanging != loot.Hanging && drops.TryGetValue(loot.Id, out var stale))
            { UnityEngine.Object.Destroy(stale); drops.Remove(loot.Id); }
        }
        serverOffset = Time.time - frame.ServerTime;
        World = frame;
        // Destroys visuals for loot ids the host no longer lists.
        foreach (var id in drops.Keys.Where(id => !frame.Loot.Any(f => f.Id == id)).ToArray())
        {
            UnityEngine.Object.Destroy(drops[id]);
            drops.Remove(id);
        }
        foreach (var loot in frame.Loot)
        {
            if (!drops.TryGetValue(loot.Id, out var drop) || drop == null) CreateDrop(loot);
            else PlaceDrop(loot, drop);
        }
        SyncCrates();
    }

    /// <summary>
    /// Full reset of world, visuals, timers, generation state and id counter. It runs on
    /// disconnect, on cargo restore and on Dispose.
    /// </summary>
    internal void Clear()
    {
        BeginFacilityVisit(); lastDynamicWorld = lastMerchantTrading = false; serverOffset = 0; nextId = 0;
        ClearGrenades();
        ClearCrates();
        foreach (var drop in drops.Values) if (drop != null) UnityEngine.Object.Destroy(drop);
        drops.Clear(); nativeStaggers.Clear();
        World = new();
        landingAt = outsideEggsAt = 0;
        landed = false;
    }

    public void Dispose() => Clear();

    /// <summary>
    /// Casts horizontally up to 3.5 m from 0.7 m above the node at the given angle. The hit must be
    /// a near-vertical (|normal.y| ≤ 0.35) static surface that is not a door, item, player or
    /// enemy. The point steps back 0.85 m for a crate or 0.32 m otherwise and must ground onto
    /// clear floor outside the ship. It also needs line of sight and a complete navmesh path, and
    /// must sit 1.2 m from loot and 4 m from crates.
    /// </summary>
    private bool Candidate(Vector3 node, float angle, bool crate, out Vector3 point)
    {
        point = default;
        var direction = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
        if (!Physics.Raycast(node + Vector3.up * .7f, direction, out var hit, 3.5f, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            return false;
        if (Mathf.Abs(hit.normal.y) > .35f || hit.collider.attachedRigidbody != null
            || hit.collider.GetComponentInParent<DoorLock>() != null
            || hit.collider.GetComponentInParent<GrabbableObject>() != null
            || hit.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null
            || hit.collider.GetComponentInParent<EnemyAI>() != null)
            return false;
        var surface = hit.point + hit.normal * (crate ? .85f : .32f);
        if (!PickupGrounding.TryFloor(surface, out point)) return false;
        var shipRoom = StartOfRound.Instance.shipInnerRoomBounds;
        if (shipRoom != null && shipRoom.bounds.Contains(point + Vector3.up)) return false;
        var boxHalf = crate ? new Vector3(.63f, .31f, .63f) : new Vector3(.22f, .2f, .22f);
        if (Physics.CheckBox(point + Vector3.up * (crate ? .36f : .22f), boxHalf, Quaternion.identity, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            return false;
        if (Physics.Linecast(node + Vector3.up, point + Vector3.up * .3f, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            return false;
        var path = new NavMeshPath();
        // The path test applies only when the node itself samples onto the navmesh within 1.5 m.
        // If it does not, this check is skipped rather than failed.
        if (NavMesh.SamplePosition(node, out var from, 1.5f, NavMesh.AllAreas) && (!NavMesh.SamplePosition(point, out var to, 1, NavMesh.AllAreas) || !NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, path) ||
            path.status != NavMeshPathStatus.PathComplete)) return false;
        var candidatePoint = point;
        if (World.Loot.Any(l => Vector3.Distance(LootPosition(l), candidatePoint) < 1.2f)
            || World.Crates.Any(c => Vector3.Distance(c.Position, candidatePoint) < 4)) return false;
        return true;
    }

    /// <summary>
    /// Destroys visuals of removed or broken crates, creates any that are missing, then places
    /// every live crate, converting ship-sample crates through the elevator.
    /// </summary>
    void SyncCrates()
    {
        foreach (var id in crates.Keys.Where(id => !World.Crates.Any(c => c.Id == id && !c.Broken)).ToArray())
        { if (crates[id] != null) UnityEngine.Object.Destroy(crates[id]); crates.Remove(id); }
        foreach (var crate in World.Crates.Where(c => !c.Broken))
            if (!crates.TryGetValue(crate.Id, out var root) || root == null) crates[crate.Id] = ExplorationVisuals.Crate(crate);
        foreach (var crate in World.Crates.Where(c => !c.Broken))
            if (crates.TryGetValue(crate.Id, out var root)) root.transform.SetPositionAndRotation(CratePosition(crate), Quaternion.Euler(0, CrateYaw(crate), 0));
    }

    /// <summary>
    /// Claim receives Broken by reference, together with the host flag and whether breaking is
    /// allowed now. Breaking is allowed when the ship is not leaving and either the ship is off the
    /// ship phase or the crate is a ship sample. If Claim allows it, the crate rolls a reward;
    /// ship-sample rewards are stored in ship coordinates as preview items. The break then makes a
    /// noise, plays its effect and syncs.
    /// </summary>
    bool BreakCrate(CrateFrame crate, ulong client = ulong.MaxValue)
    {
        if (!ExplorationRules.Claim(ref crate.Broken, Session.Host, !StartOfRound.Instance.shipIsLeaving && (!StartOfRound.Instance.inShipPhase || crate.ShipSample)))
            return false;
        var (item, amount) = CrateRewards.Roll(client);
        if (amount > 0)
        {
            var loot = new LootFrame { Id = ++nextId, Kind = item, Count = amount, InShip = crate.ShipSample, Preview = crate.ShipSample,
                HiddenTreasure = item == "Treasure", Position = crate.Position + Vector3.up * .003f };
            World.Loot.Add(loot); CreateDrop(loot);
        }
        RoundManager.Instance?.PlayAudibleNoise(CratePosition(crate), 12, .6f);
        ExplorationVisuals.Break(CratePosition(crate), CrateYaw(crate), crate.ShipSample, crate.Id);
        SyncCrates(); Sync();
        return true;
    }

    /// <summary>
    /// Needs a live player within 3 m of a point 0.35 m above the crate, with an unblocked line.
    /// </summary>
    public bool BreakNearCrate(GameNetcodeStuff.PlayerControllerB p, int id)
    {
        var crate = World.Crates.FirstOrDefault(c => c.Id == id && !c.Broken);
        if (crate == null || p.isPlayerDead) return false;
        var point = CratePosition(crate) + Vector3.up * .35f; var origin = Controller.CombatOrigin(p);
        return Vector3.Distance(origin, point) <= 3 && !Physics.Linecast(origin, point, Controller.WorldMask, QueryTriggerInteraction.Ignore) && BreakCrate(crate, p.actualClientId);
    }

    public bool CrateRay(Vector3 origin, Vector3 direction, float range, float radius = 0, bool stopAtEnemy = true)
        => CrateRayFor(ulong.MaxValue, origin, direction, range, radius, stopAtEnemy);

    /// <summary>
    /// Host only. The ray is shortened to the first wall, and hits on all layers including triggers
    /// are walked nearest first. A living enemy stops the ray when stopAtEnemy is set. The first
    /// reachable hanging treasure is released, or the first reachable live crate is broken.
    /// </summary>
    internal bool CrateRayFor(ulong client, Vector3 origin, Vector3 direction, float range, float radius = 0, bool stopAtEnemy = true)
    {
        if (!Session.Host) return false;
        if (Physics.Raycast(origin, direction, out var wall, range, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            range = wall.distance;
        foreach (var hit in (radius > 0 ? Physics.SphereCastAll(origin, radius, direction, range, ~0, QueryTriggerInteraction.Collide)
            : Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Collide)).OrderBy(h => h.distance))
        {
            if (stopAtEnemy && hit.collider.GetComponentInParent<EnemyAI>() is { isEnemyDead: false }) return false;
            var target = hit.collider.GetComponentInParent<Re4CrateTarget>();
            var treasure = hit.collider.GetComponentInParent<Re4HangingTreasureTarget>();
            if (target == null && treasure == null) continue;
            // A sphere cast that starts already overlapping a collider reports a zero point, so
            // the collider's closest point is used instead.
            var point = hit.point == Vector3.zero ? hit.collider.ClosestPoint(origin) : hit.point;
            if (Physics.Linecast(origin, point, Controller.WorldMask, QueryTriggerInteraction.Ignore))
                continue;
            if (treasure != null)
            {
                var loot = World.Loot.FirstOrDefault(l => l.Id == treasure.Id && l.Hanging);
                if (loot == null) continue;
                return ReleaseTreasure(loot);
            }
            var crate = World.Crates.FirstOrDefault(c => c.Id == target.Id && !c.Broken);
            if (crate != null) return BreakCrate(crate, client);
        }
        return false;
    }

    /// <summary>
    /// A knife swing reaches 2.2 m with a 0.5 radius, and only when nothing is attached to the
    /// player.
    /// </summary>
    public bool CrateKnife(GameNetcodeStuff.PlayerControllerB p, Vector3 direction)
        => NativeMelee.Attached(p) == null && CrateRayFor(p.actualClientId, Controller.CombatOrigin(p), direction, 2.2f, .5f);

    public void BlastCrates(Vector3 origin, float radius) => BlastCratesFor(ulong.MaxValue, origin, radius);

    /// <summary>
    /// Releases every hanging treasure and breaks every live crate within radius that has an
    /// unblocked line from origin. Crates are tested 0.35 m above their base.
    /// </summary>
    internal void BlastCratesFor(ulong client, Vector3 origin, float radius)
    {
        foreach (var loot in World.Loot.Where(l => l.Hanging && Vector3.Distance(LootPosition(l), origin) <= radius).ToArray())
            if (!Physics.Linecast(origin, LootPosition(loot), Controller.WorldMask, QueryTriggerInteraction.Ignore)) ReleaseTreasure(loot);
        foreach (var crate in World.Crates.Where(c => !c.Broken && Vector3.Distance(CratePosition(c), origin) <= radius).ToArray())
            if (!Physics.Linecast(origin, CratePosition(crate) + Vector3.up * .35f, Controller.WorldMask, QueryTriggerInteraction.Ignore))
                BreakCrate(crate, client);
    }

    void ClearCrates()
    {
        foreach (var crate in crates.Values) if (crate != null) UnityEngine.Object.Destroy(crate);
        crates.Clear(); World.Crates.Clear(); ExplorationVisuals.Clear();
    }

    /// <summary>
    /// Ship-sample crates store elevator-local positions.
    /// </summary>
    internal static Vector3 CratePosition(CrateFrame crate)
        => crate.ShipSample && StartOfRound.Instance?.elevatorTransform is { } elevator
            ? elevator.TransformPoint(crate.Position)
            : crate.Position;

    internal static float CrateYaw(CrateFrame crate)
        => crate.Yaw + (crate.ShipSample && StartOfRound.Instance?.elevatorTransform is { } elevator
            ? elevator.eulerAngles.y
            : 0);

    /// <summary>
    /// At least 1, so loot scaling never divides by or scales to zero players.
    /// </summary>
    private static int LootPlayers => System.Math.Max(1, Unity.Netcode.NetworkManager.Singleton?.ConnectedClientsIds.Count ?? 1);

    /// <summary>
    /// Resets generation and the scrap manifest for a new facility visit.
    /// </summary>
    internal void BeginFacilityVisit()
    {
        facilityGeneration?.Dispose();
        facilityGeneration = null;
        generatedScrap.Clear();
        scrapManifest = false;
    }

    /// <summary>
    /// Host only. Marks a manifest as present even when it is empty, and skips references whose id
    /// is ulong.MaxValue.
    /// </summary>
    internal void RecordFacilityScrap(NetworkObjectReference[] references)
    {
        if (!Session.Host || references == null)
            return;
        scrapManifest = true;
        foreach (var reference in references)
            if (reference.NetworkObjectId != ulong.MaxValue)
                generatedScrap.Add(reference.NetworkObjectId);
    }

    /// <summary>
    /// Runs up to 8 generator steps per frame. Each step is one spot or direction attempt, so the
    /// physics queries spread over many frames. The world is synced once when the generator
    /// finishes.
    /// </summary>
    private void TickFacilityGeneration()
    {
        if (facilityGeneration == null)
            return;
        for (var steps = 0; steps < 8; steps++)
            if (!facilityGeneration.MoveNext())
            {
                facilityGeneration.Dispose();
                facilityGeneration = null;
                Sync();
                return;
            }
    }

    /// <summary>
    /// The point must ground onto floor outside the ship room and have a clear box sized for a
    /// crate or a pickup. It must sit 1.2 m from resting loot and 1.6 m from live crates, and no
    /// item may overlap the box.
    /// </summary>
    private bool MarkerPosition(Vector3 node, bool crate, out Vector3 point)
    {
        if (!PickupGrounding.TryFloor(node, out point))
            return false;
        var candidate = point;
        var shipRoom = StartOfRound.Instance.shipInnerRoomBounds;
        if (shipRoom != null && shipRoom.bounds.Contains(point + Vector3.up))
            return false;
        var half = crate ? new Vector3(.63f, .31f, .63f) : new Vector3(.22f, .2f, .22f);
        if (Physics.CheckBox(point + Vector3.up * (crate ? .36f : .22f), half, Quaternion.identity, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            return false;
        if (World.Loot.Any(l => !l.Hanging && Vector3.Distance(LootPosition(l), candidate) < 1.2f)
            || World.Crates.Any(c => !c.Broken && Vector3.Distance(CratePosition(c), candidate) < 1.6f))
            return false;
        foreach (var collider in Physics.OverlapBox(point + Vector3.up * (crate ? .36f : .22f), half, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            if (collider.GetComponentInParent<GrabbableObject>() != null)
                return false;
        return true;
    }

    /// <summary>
    /// Seeded from the map seed. Scrap is counted from the manifest if one was recorded, otherwise
    /// from spawned scrap inside the factory. Marker positions are deduplicated on a quarter-metre
    /// grid (for example, x = 1.12 and 1.13 both round to 4) and shuffled. The loot budget comes
    /// from the scrap count, the spot count and the players.
    /// </summary>
    private IEnumerable<int> GenerateFacility(GameObject[] fallback)
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x4E34);
        var existing = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        var scrap = scrapManifest ? generatedScrap.Count
            : existing.Count(i => i != null && i.IsSpawned && i.itemProperties != null && i.itemProperties.isScrap && i.isInFactory && !i.isInShipRoom && !i.isInElevator);
        var nodes = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>().Select(s => s.gameObject).ToArray();
        if (nodes.Length == 0)
            nodes = fallback;
        var spots = nodes.Where(g => g != null).Select(g => g.transform.position)
            .GroupBy(p => (Mathf.RoundToInt(p.x * 4), Mathf.RoundToInt(p.y * 4), Mathf.RoundToInt(p.z * 4)))
            .Select(g => g.First()).OrderBy(_ => random.Next()).ToArray();
        var budget = FacilityLootRules.RollCount(scrap, spots.Length, LootPlayers, random.NextDouble());
        var rolled = 0;
        var placed = 0;
        var cratesPlaced = 0;
        var used = new HashSet<int>();
        for (var index = 0; index < spots.Length && rolled < budget; index++)
        {
            // Yields before each spot so TickFacilityGeneration can stop between physics checks.
            yield return index;
            if (!MarkerPosition(spots[index], false, out var point))
                continue;
            used.Add(index);
            // Every spot with a valid marker uses up one roll, even when the outcome is empty or a
            // crate does not fit.
            rolled++;
            var outcome = FacilityLootRules.Pick(FacilityLootRules.Facility, random.NextDouble());
            if (outcome.Kind.Length == 0) continue;
            // A "@crate" outcome places a crate only if a crate-sized box fits, with yaw a
            // multiple of 90°.
            if (outcome.Kind == "@crate")
            {
                if (MarkerPosition(spots[index], true, out var cratePoint))
                {
                    World.Crates.Add(new CrateFrame { Id = ++nextId, Position = cratePoint, Yaw = random.Next(4) * 90 });
                    cratesPlaced++;
                    SyncCrates();
                }
                continue;
            }
            var weaponIndex = System.Array.FindIndex(WeaponSpec.All, w => w.Name == outcome.Kind);
            var rewardPoint = point;
            // Weapons and knives need crate-sized clearance, and the reward goes at that larger
            // marker. Other items use the small marker.
            if (!(weaponIndex < 0 && KnifeRules.Get(outcome.Kind) == null) && !MarkerPosition(spots[index], true, out rewardPoint))
                continue;
            var loot = new LootFrame { Id = ++nextId, Kind = outcome.Kind, Count = outcome.Count,
                Weapon = weaponIndex, Loaded = weaponIndex >= 0 ? WeaponSpec.All[weaponIndex].Capacity : 0,
                Position = rewardPoint, RestPosition = rewardPoint };
            World.Loot.Add(loot);
            CreateDrop(loot);
            placed++;
        }
        // Ceiling treasures use only spots not already used for loot. At each spot, eight wall
        // directions 45° apart are tried, one yield each. The first that yields a wall spot, a
        // valid marker and a ceiling above it is used, unless another hanging treasure sits within
        // 1.2 m of that ceiling point.
        var hiddenTarget = FacilityLootRules.ScaledCount(ExplorationRules.ExplorationSlots(GameplaySettings.Current.HiddenTreasures) * MoonLootScale.Current, spots.Length, LootPlayers, random.NextDouble());
        var hidden = 0;
        for (var index = 0; index < spots.Length && hidden < hiddenTarget; index++)
        {
            if (used.Contains(index))
                continue;
            for (var direction = 0; direction < 8; direction++)
            {
                yield return index;
                if (!Candidate(spots[index], direction * Mathf.PI / 4, false, out var floor) || !MarkerPosition(floor, false, out var hiddenFloor)
                    || !Ceiling(hiddenFloor, out var ceiling))
                    continue;
                floor = hiddenFloor;
                if (World.Loot.Any(l => l.Hanging && Vector3.Distance(LootPosition(l), ceiling) < 1.2f))
                    continue;
                var reward = FacilityLootRules.Pick(FacilityLootRules.Ceiling, random.NextDouble());
                // The treasure hangs at the ceiling point. RestPosition is the floor below, where
                // ReleaseTreasure's fall ends.
                var loot = new LootFrame { Id = ++nextId, Kind = reward.Kind, Count = 1,
                    Position = ceiling, RestPosition = floor, HiddenTreasure = true, Hanging = true };
                World.Loot.Add(loot);
                CreateDrop(loot);
                hidden++;
                used.Add(index);
                break;
            }
        }
        Plugin.Log($"Facility loot: {scrap} LC scrap items, {spots.Length} unique markers, {rolled}/{budget} shared-pool rolls, {placed} pickups, {cratesPlaced} crates, {hidden}/{hiddenTarget} ceiling treasures.");
    }

    /// <summary>
    /// Casts up to 12 m from 0.6 m above the floor and takes the nearest downward-facing surface
    /// (normal.y ≤ -0.45) that is not an item or a player. The point is placed 6 cm below that
    /// surface.
    /// </summary>
    private static bool Ceiling(Vector3 floor, out Vector3 ceiling)
    {
        ceiling = floor;
        foreach (var hit in Physics.RaycastAll(floor + Vector3.up * .6f, Vector3.up, 12, Controller.WorldMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            if (hit.normal.y <= -.45f && hit.collider.GetComponentInParent<GrabbableObject>() == null && hit.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == null)
            { ceiling = hit.point + hit.normal * .06f; return true; }
        return false;
    }

    /// <summary>
    /// The host returns the stored position. Clients extrapolate a falling item for at most 0.1 s
    /// past FallAt, with half of g (4.905 = 9.81 / 2) as the drop term.
    /// </summary>
    private static Vector3 RelativeLootPosition(LootFrame f)
    {
        if (!f.Falling) return f.Position;
        if (Session.Host) return f.Position;
        var dt = Mathf.Clamp(Time.time - Instance.serverOffset - f.FallAt, 0, .1f);
        return f.Position + f.Velocity * dt + Vector3.down * (4.905f * dt * dt);
    }

    /// <summary>
    /// Host only. Turns a hanging treasure into a falling pickup 15 cm lower with zero velocity.
    /// HasLandingTarget stops its fall at RestPosition. CreateDrop swaps the glint for a pickup
    /// visual, and the change is synced.
    /// </summary>
    bool ReleaseTreasure(LootFrame f)
    {
        if (!Session.Host || !f.Hanging)
            return false;
        f.Hanging = false;
        f.Falling = true;
        f.GravityStarted = false;
        f.HasLandingTarget = true;
        f.Velocity = Vector3.zero;
        f.SurfaceNormal = Vector3.up;
        f.Position += Vector3.down * .15f;
        f.FallAt = Time.time;
        CreateDrop(f);
        Sync();
        return true;
    }

    /// <summary>
    /// Needs a live player within 3 m and an unblocked line to the treasure.
    /// </summary>
    public bool HitTreasure(int id, GameNetcodeStuff.PlayerControllerB player)
    {
        var loot = World.Loot.FirstOrDefault(l => l.Id == id && l.Hanging);
        if (loot == null || player == null || player.isPlayerDead)
            return false;
        var point = LootPosition(loot);
        var origin = Controller.CombatOrigin(player);
        return Vector3.Distance(origin, point) < 3
            && !Physics.Linecast(origin, point, Controller.WorldMask, QueryTriggerInteraction.Ignore)
            && ReleaseTreasure(loot);
    }

    /// <summary>
    /// Host only, once per frame lifetime, and only for kinds that PickupFallRules treats as loose.
    /// An item at rest remembers its spot as RestPosition and is lifted 18 cm so it settles back
    /// down.
    /// </summary>
    private static void BeginLooseFall(LootFrame frame)
    {
        if (!Session.Host || frame.GravityStarted ||
            !PickupFallRules.Loose(frame.Hanging, frame.Preview, frame.TestDisplay))
            return;
        frame.GravityStarted = true;
        frame.Velocity = Vector3.zero;
        if (!frame.Falling)
        {
            frame.RestPosition = frame.Position;
            frame.Position += Vector3.up * .18f;
        }
        frame.Falling = true;
        frame.FallAt = Time.time;
    }

    /// <summary>
    /// Host only. The frame time is capped at 0.25 s and split into steps of roughly 1/60 s, with
    /// at most 15 steps; for example, 0.05 s gives 3 steps of 0.0167 s. Physics runs in world space
    /// and results return to elevator-local space for ship loot.
    /// </summary>
    private void TickLoosePickups()
    {
        if (!Session.Host) return;
        var dt = Mathf.Clamp(Time.deltaTime, 0f, .25f); var steps = Mathf.Max(1, Mathf.CeilToInt(dt * 60)); var stepDt = dt / steps;
        foreach (var loot in World.Loot)
        {
            if (!loot.Falling || !PickupFallRules.Loose(loot.Hanging, loot.Preview, loot.TestDisplay))
                continue;
            loot.GravityStarted = true;
            for (var step = 0; step < steps && loot.Falling; step++)
            {
                var ship = LootShip(loot);
                var point = ship != null ? ship.TransformPoint(loot.Position) : loot.Position;
                var velocity = ship != null ? ship.TransformDirection(loot.Velocity) : loot.Velocity;
                var nativeVelocity = new System.Numerics.Vector3(velocity.x, velocity.y, velocity.z);
                var nativeTravel = PickupFallRules.Travel(ref nativeVelocity, stepDt);
                var travel = new Vector3(nativeTravel.X, nativeTravel.Y, nativeTravel.Z);
                velocity = new Vector3(nativeVelocity.X, nativeVelocity.Y, nativeVelocity.Z);
                var length = travel.magnitude;
                // The sphere of radius 0.075 is centred 0.075 above the point, so its bottom
                // touches the point, and the cast extends 4 mm past the travel. Other pickups,
                // players and enemies are ignored.
                var hit = length <= .000001f ? default : Physics.SphereCastAll(point + Vector3.up * .075f, .075f, travel / length,
                    length + .004f, Controller.WorldMask, QueryTriggerInteraction.Ignore)
                    .Where(h => h.collider != null && h.collider.GetComponentInParent<Re4PickupTarget>() == null &&
                        h.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == null && h.collider.GetComponentInParent<EnemyAI>() == null)
                    .OrderBy(h => h.distance).FirstOrDefault();
                if (hit.collider != null)
                {
                    // A supporting surface met while not rising lands the item 3 mm above the hit.
                    // Any other hit stops 4 mm short and slides, keeping 80% of the velocity along
                    // the surface.
                    if (PickupFallRules.Support(hit.normal.y) && velocity.y <= 0)
                    {
                        point = hit.point + Vector3.up * .003f;
                        velocity = Vector3.zero;
                        loot.Falling = false;
                        loot.SurfaceNormal = ship != null ? ship.InverseTransformDirection(hit.normal) : hit.normal;
                    }
                    else
                    {
                        point += travel.normalized * Mathf.Max(0, hit.distance - .004f);
                        velocity = Vector3.ProjectOnPlane(velocity, hit.normal) * .8f;
                    }
                }
                else point += travel;
                // Hidden treasure that drops 2 cm below its recorded floor snaps back onto it and
                // stops.
                if (loot.HiddenTreasure && loot.HasLandingTarget && loot.Falling && point.y < (ship != null ? ship.TransformPoint(loot.RestPosition) : loot.RestPosition).y - .02f)
                {
                    point = ship != null ? ship.TransformPoint(loot.RestPosition) : loot.RestPosition;
                    velocity = Vector3.zero; loot.Falling = false; loot.SurfaceNormal = Vector3.up;
                }
                loot.Position = ship != null ? ship.InverseTransformPoint(point) : point;
                loot.Velocity = ship != null ? ship.InverseTransformDirection(velocity) : velocity;
                if (!loot.Falling) loot.RestPosition = loot.Position;
            }
            // FallAt is stamped every frame so clients extrapolate only from this latest state.
            loot.FallAt = Time.time;
        }
    }

    /// <summary>
    /// Host only. Needs a positive count and a floor under point, and weapons must have count 1.
    /// The weapon starts loaded to its base capacity. The item is tagged to the ship when it lands
    /// inside.
    /// </summary>
    public bool AddExactLoot(string kind, int count, Vector3 point)
    {
        if (!Session.Host || count <= 0 || !PickupGrounding.TryFloor(point, out point)) return false;
        var weaponIndex = System.Array.FindIndex(WeaponSpec.All, w => w.Name == kind);
        if (weaponIndex >= 0 && count != 1) return false;
        if (kind == "Yellow herb") kind = ContentRules.HerbSpawn(kind, Random.Range(0, 100), GameplaySettings.Current.NonRE4Content);
        var loot = new LootFrame { Id = ++nextId, Kind = kind, Count = count, Position = point,
            Weapon = weaponIndex, Loaded = weaponIndex >= 0 ? WeaponTunes.Capacity(weaponIndex, 0, false) : 0 };
        TagShip(loot);
        CreateDrop(loot);
        World.Loot.Add(loot);
        Sync();
        return true;
    }

    /// <summary>
    /// Converts a loot frame into elevator-local space once, when its point 0.1 m up lies inside
    /// the ship room. Hanging, preview and already-converted items are skipped. Position, rest
    /// point, velocity, normal and yaw are all converted so that LootShip can map them back.
    /// </summary>
    private static bool TagShip(LootFrame f)
    {
        var ship = StartOfRound.Instance;
        if (f.InShip || f.Hanging || f.Preview || ship?.shipInnerRoomBounds == null ||
            ship.elevatorTransform == null ||
            !ship.shipInnerRoomBounds.bounds.Contains(f.Position + Vector3.up * .1f))
            return false;
        f.InShip = true;
        f.Position = ship.elevatorTransform.InverseTransformPoint(f.Position);
        f.RestPosition = ship.elevatorTransform.InverseTransformPoint(f.RestPosition);
        f.Velocity = ship.elevatorTransform.InverseTransformDirection(f.Velocity);
        f.SurfaceNormal = ship.elevatorTransform.InverseTransformDirection(f.SurfaceNormal);
        f.Yaw -= ship.elevatorTransform.eulerAngles.y;
        return true;
    }

    /// <summary>
    /// Runs each host frame, so items that come to rest in the ship switch to ship-local
    /// coordinates and follow the elevator. It syncs only if any item changed.
    /// </summary>
    private void TagShipLoot()
    {
        var changed = false;
        foreach (var loot in World.Loot) changed |= TagShip(loot);
        if (changed) Sync();
    }

    /// <summary>
    /// Caught holds enemy instance ids already enlisted by this area.
    /// </summary>
    private sealed class FireArea
    {
        public ulong Client;
        public Vector3 Point;
        public float Until, Next;
        public readonly HashSet<int> Caught = [];
    }

    /// <summary>
    /// Tick counts the 50 burn ticks. Next is the time the next tick is due, advanced 1/30 s per
    /// tick.
    /// </summary>
    private sealed class FireVictim
    {
        public ulong Client;
        public EnemyAI Enemy;
        public Vector3 Point;
        public int Tick;
        public float Next;
    }
}
