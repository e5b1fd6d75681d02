/*
 * Settles weapon fire on the host for modes that one instant ray can't cover. Rockets, bolts and
 * arrows become swept projectiles, beams and piercing rounds damage several enemies along one
 * line, and mines become orbs that can home, stick to what they touch, beep and then explode. Fire
 * either resolves a hit at once or queues a Projectile in the shared static list. Tick advances
 * that list, and Blast applies radius damage, crate knockback and a broadcast effect. Each
 * projectile's WeaponShot is made current through WeaponShots.Use around its tick and its blast.
 * SyncMines tells clients where mines are and how often they have beeped, at most every tenth of a
 * second unless forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company;

/// <summary>Weapon behaviour that needs server-side projectiles, explosions or ticking.</summary>
public static class ArsenalCombat
{
    /// <summary>
    /// One server projectile; Detonate above zero means it has stopped and waits to explode, while
    /// mines also step a fixed 1/30 s sim through LastTick and Ticks and schedule beeps through
    /// NextBeep and BeepInterval, in thirtieths of a second.
    /// </summary>
    sealed class Projectile
    {
        public ulong Client;
        public Vector3 Position, Velocity;
        public int Power;
        public WeaponShot Shot;
        public float Expires, Detonate;
        public EnemyAI Target, Attached;
        public Vector3 LocalContact;
        public float LastTick, NextBeep;
        public int Beeps;
        public int BeepInterval = 17;
        public int Ticks;
        public bool Homing;
        public Vector3 Facing;
        public string Mode = "";
    }

    /// <summary>
    /// Shared by Fire, Tick, the mine methods and ClearMines; Tick walks a copy, so entries can be
    /// removed during the loop.
    /// </summary>
    static readonly List<Projectile> shots = new();

    /// <summary>
    /// Returns true for a hit that lands now; projectile modes return false because Tick settles
    /// their hit later. Checks run in order: mine launch, projectile launch, medallion parry,
    /// shooting a live mine, beam, pierce, then a normal shot.
    /// </summary>
    public static bool Fire(ulong client, PlayerControllerB player, Vector3 origin, Vector3 direction, WeaponSpec weapon, int power)
    {
        string mode = weapon.Mode;
        if (mode == "mine")
        {
            // LaunchMine does nothing off the host or when 64 mines already exist.
            LaunchMine(client, origin, direction, power);
            return false;
        }

        if (mode.Contains("rocket") || mode == "mine" || mode == "bolt" || mode == "arrow")
        {
            // Starts 0.3 units past the origin, travels 38 units/s for arrows or 28 otherwise, and
            // expires after 5 s.
            shots.Add(new Projectile
            {
                Client = client,
                Position = origin + direction * 0.3f,
                Velocity = direction * (mode == "arrow" ? 38f : 28f),
                Power = power,
                Shot = WeaponShots.Current,
                Mode = mode,
                Expires = Time.time + 5
            });
            // Amount 1 marks the trail as an arrow's for clients.
            Session.Instance.Broadcast(new Packet { Op = "trail", Point = origin, Text = UiDataJson.Write(direction),
                Amount = mode == "arrow" ? 1 : 0 });
            return false; // The projectile owns the hit.
        }

        // A medallion in the line of fire takes the shot before anything else.
        if (Medallions.Ray(client, origin, direction, weapon.Range)) return true;
        // Arrows and bolts cannot set off a mine; other rounds can.
        if (mode != "arrow" && mode != "bolt" && ShootMine(origin, direction, weapon.Range)) return true;

        if (mode == "beam")
        {
            bool hit = Director.Instance.CrateRayFor(client, origin, direction, weapon.Range, 0, false);
            // The laser keeps cutting through everyone in line.
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (enemy.isEnemyDead) continue;
                Vector3 chest = enemy.transform.position + Vector3.up;
                // An enemy's chest counts when it is within range, within about 22 degrees of the
                // aim (cosine 0.93) and not behind world geometry.
                if (Vector3.Distance(origin, chest) <= weapon.Range
                    && Vector3.Dot((chest - origin).normalized, direction) >= 0.93f
                    && !Physics.Linecast(origin, chest, Controller.WorldMask))
                {
                    Hit(client, enemy, power, direction, chest);
                    hit = true;
                }
            }
            // The effect spans the full range whatever was hit.
            Session.Instance.Broadcast(new Packet { Op = "beamfx", Point = origin, Text = UiDataJson.Write(direction * weapon.Range) });
            return hit;
        }

        if (mode == "pierce")
        {
            bool breakableHit = Director.Instance.CrateRayFor(client, origin, direction, weapon.Range, 0, false);
            float length = weapon.Range;
            // The piercing ray stops at the first world surface.
            if (Physics.Raycast(origin, direction, out RaycastHit structureHit, weapon.Range, Controller.WorldMask, QueryTriggerInteraction.Ignore)) length = structureHit.distance;
            // One hit per enemy, up to the weapon's penetration budget.
            int through = WeaponShots.Current?.Weapon == 4 && !WeaponShots.Current.Exclusive
                ? 2 : 5;
            // The penetration budget is 2 enemies for weapon 4 when not exclusive, otherwise 5.
            // Hits are sorted by distance and grouped per enemy, so with three enemies and a
            // budget of 2, the two nearest each take their nearest hit point.
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, length, ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance)
                .Where(h => h.collider.GetComponentInParent<EnemyAI>() is { } enemy && !enemy.isEnemyDead)
                .GroupBy(h => h.collider.GetComponentInParent<EnemyAI>())
                .Take(through)
                .Select(g => g.First())
                .ToArray();
            foreach (RaycastHit hit in hits) Hit(client, hit.collider.GetComponentInParent<EnemyAI>(), power, direction, hit.point);
            return breakableHit || hits.Length > 0;
        }

        // A normal hit pierces any number of spawned crates, then resolves against the world or an enemy.
        return Director.Instance.CrateRayFor(client, origin, direction, weapon.Range, 0, true)
            || Director.Instance.Shoot(client, origin, direction, weapon.Range, power, false);
    }

    static void Hit(ulong client, EnemyAI enemy, int power, Vector3 direction = default, Vector3 point = default, string kind = "heavy")
        => CombatImpact.Hit(client, enemy, power, direction, point, kind);

    /// <summary>
    /// Outside a session everything is dropped; clients only animate mine visuals; the host
    /// advances projectiles.
    /// </summary>
    public static void Tick()
    {
        if (!Session.Connected) { shots.Clear(); MineVisuals.Clear(); return; }
        if (!Session.Host) { MineVisuals.Tick(); return; }
        foreach (Projectile shot in shots.ToArray())
        {
            // Keep the completed discharge's component list through its final blast.
            using var use = WeaponShots.Use(shot.Shot);
            // A projectile whose owner has left is dropped without exploding.
            if (Session.FindPlayer(shot.Client) == null) { shots.Remove(shot); continue; }
            if (shot.Mode == "mine") { TickMine(shot); continue; }
            // A stuck bolt waits out its fuse and does not move.
            if (shot.Detonate > 0)
            {
                if (Time.time >= shot.Detonate) { Blast(shot); shots.Remove(shot); }
                continue;
            }

            // Cap the largest swept step.
            float stepTime = Mathf.Min(Time.deltaTime, 0.1f);
            // With the 0.1 s cap, a rocket at 28 units/s sweeps at most 2.8 units per tick.
            Vector3 step = shot.Velocity * stepTime;
            // A medallion in this step's path parries the projectile.
            if (Medallions.Ray(shot.Client, shot.Position, step.normalized, step.magnitude))
            {
                if (shot.Mode != "arrow") Blast(shot); // A parried arrow just never lands.
                shots.Remove(shot);
                continue;
            }
            // Exploding weapons must not pass through enemies between ticks.
            RaycastHit hit = Physics.SphereCastAll(shot.Position, 0.035f, step.normalized,
                    step.magnitude, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == null
                    && (!h.collider.isTrigger || h.collider.GetComponentInParent<EnemyAI>() != null
                        || h.collider.GetComponentInParent<Re4CrateTarget>() != null))
                .OrderBy(h => h.distance)
                .FirstOrDefault();
            // The sweep ignores players and any trigger that isn't part of an enemy or a crate.
            if (hit.collider != null)
            {
                // The projectile moves to the contact point, so the blast or the stuck bolt sits
                // there.
                shot.Position = hit.point;
                if (shot.Mode == "arrow")
                {
                    // An arrow deals its own bullet hit instead of exploding.
                    if (hit.collider.GetComponentInParent<EnemyAI>() is EnemyAI arrowTarget)
                        Hit(shot.Client, arrowTarget, shot.Power, shot.Velocity.normalized, hit.point, "bullet");
                    // A box, not its surroundings.
                    if (hit.collider.GetComponentInParent<Re4CrateTarget>() != null
                        && Session.FindPlayer(shot.Client) is not null)
                        Director.Instance.CrateRayFor(shot.Client,
                            shot.Position - shot.Velocity.normalized * 0.1f,
                            shot.Velocity.normalized, 0.5f, 0, true);
                    // An arrow is removed on any contact, whether it hit an enemy, a crate or a
                    // wall.
                    shots.Remove(shot);
                }
                else if (shot.Mode == "mine" || shot.Mode == "bolt")
                {
                    // A bolt stops dead and detonates 0.8 s later.
                    shot.Velocity = Vector3.zero;
                    shot.Detonate = Time.time + (shot.Mode == "mine" ? 2f : 0.8f);
                }
                else { Blast(shot); shots.Remove(shot); }
            }
            else
            {
                // Arrows and bolts drop under gravity of 4 units/s².
                shot.Position += step;
                if (shot.Mode == "arrow" || shot.Mode == "bolt") shot.Velocity += Vector3.down * 4f * stepTime;
                // On expiry rockets and bolts burst in the air; arrows just vanish.
                if (Time.time >= shot.Expires) { if (shot.Mode != "arrow") Blast(shot); shots.Remove(shot); }
            }
        }
        SyncMines();
        MineVisuals.Tick();
    }

    /// <summary>
    /// Applies one explosion at the projectile's position, with the projectile's shot placed there
    /// as current for medallions, crates and every enemy hit.
    /// </summary>
    static void Blast(Projectile shot)
    {
        // One server explosion.
        using var use = WeaponShots.Use(shot.Shot?.At(shot.Position));
        // Radius falls back to 4 units when the projectile has no shot.
        float radius = shot.Shot?.BlastRadius ?? 4f;
        Medallions.Blast(shot.Client, shot.Position, radius);
        // The blast hurts and knocks back spawned boxes.
        Director.Instance.BlastCratesFor(shot.Client, shot.Position + Vector3.up * 0.05f, radius);
        // Distinct keeps an enemy with several colliders to one hit.
        foreach (EnemyAI enemy in Physics.OverlapSphere(shot.Position, radius, ~0, QueryTriggerInteraction.Ignore)
            .Select(c => c.GetComponentInParent<EnemyAI>()).Where(e => e != null && !e.isEnemyDead).Distinct())
        {
            Vector3 chest = enemy.transform.position + Vector3.up;
            float distance = Vector3.Distance(chest, shot.Position);
            // World geometry between the blast and the chest shields the enemy entirely.
            if (Physics.Linecast(shot.Position + Vector3.up * 0.05f, chest, Controller.WorldMask, QueryTriggerInteraction.Ignore)) continue;
            // Damage falls linearly from full at the centre to 20% at the edge; with radius 4 and
            // a chest 2 units away the factor is 0.6, so power 100 deals 60.
            float factor = Mathf.Lerp(1f, 0.2f, Mathf.Clamp01(distance / radius));
            // The impact scales with the same falloff as the damage.
            WeaponShot burst = WeaponShots.Current?.At(shot.Position);
            // Each enemy gets its own shot copy carrying that enemy's falloff factor.
            if (burst != null) burst.NativeImpactScale = factor;
            using var nativeImpact = WeaponShots.Use(burst);
            Hit(shot.Client, enemy, (int)(shot.Power * factor), (chest - shot.Position).normalized, chest, "blast");
        }
        // Clients draw the explosion effect.
        Session.Instance.Broadcast(new Packet { Op = "blastfx", Point = shot.Position });
    }

    // ----- Proximity mines: orbs that come to rest, arm, track, then attach -----

    public static bool CanLaunchMine => shots.Count(s => s.Mode == "mine") < 64;
    /// <summary>
    /// Passed to MineRules for speed, turning and target checks.
    /// </summary>
    const double mineScale = 1.3600353002548218;

    static void LaunchMine(ulong client, Vector3 origin, Vector3 direction, int power)
    {
        if (!Session.Host || !CanLaunchMine) return;
        // Without a current shot a new one is created, and its Id becomes the mine's identity for
        // clients.
        WeaponShot shot = WeaponShots.Current ?? WeaponShots.Create(15, 0, origin);
        Projectile mine = new()
        {
            Client = client, Position = origin + direction * 0.3f, Facing = direction,
            Velocity = direction * (float)MineRules.Speed(shot.Exclusive, mineScale),
            Power = power, Shot = shot,
            Mode = "mine", Homing = shot.Exclusive, LastTick = Time.time
        };
        // A mine launched through a wall starts 0.04 units in front of that wall.
        if (Physics.Linecast(origin, mine.Position, out RaycastHit wallHit, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            mine.Position = wallHit.point + wallHit.normal * 0.04f;
        shots.Add(mine);
        // A homing mine picks a target right away, with the initial flag set for MineRules.
        if (mine.Homing) FindMineTarget(mine, true);
        // Forced so clients see the new mine at once.
        SyncMines(true);
    }

    static void TickMine(Projectile mine)
    {
        // When the ship leaves, mines are dropped without exploding.
        if (StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving) { shots.Remove(mine); return; }
        if (mine.Detonate > 0)
        {
            // Catches up on every beep due since the last call; the gap shrinks by one thirtieth
            // per beep, from 17/30 s down to 5/30 s.
            while (mine.NextBeep > 0 && Time.time >= mine.NextBeep && mine.NextBeep < mine.Detonate)
            {
                mine.Beeps++;
                mine.NextBeep += mine.BeepInterval / 30f;
                mine.BeepInterval = Math.Max(5, mine.BeepInterval - 1);
            }
            if (mine.Attached != null)
            {
                // An attached mine follows the enemy's body through the stored local contact
                // point.
                mine.Position = mine.Attached.transform.TransformPoint(mine.LocalContact);
                // Don't hold the live target's place in a corpse.
                if (mine.Attached.isEnemyDead) { Blast(mine); shots.Remove(mine); return; }
            }
            // The fuse runs out and the mine explodes where it sits.
            if (Time.time >= mine.Detonate) { Blast(mine); shots.Remove(mine); }
            return;
        }
        // Counts whole 1/30 s steps since LastTick, capped at MineRules.Rate; after 0.05 s that is
        // floor(1.5) = 1 step. LastTick advances only per step, so the leftover time carries into
        // the next call, and the tiny epsilon keeps an exact multiple from rounding down.
        int steps = Mathf.Min(MineRules.Rate, Mathf.Max(0, (int)Math.Floor((Time.time - mine.LastTick) * 30f + 1e-6)));
        while (steps-- > 0)
        {
            mine.LastTick += 1f / 30f;
            // A mine that flies its full tick budget without touching anything explodes in the
            // air.
            if (++mine.Ticks >= MineRules.FlightTicks) { Blast(mine); shots.Remove(mine); return; }
            // Steering is in the sim, so lag can't bend the path behind.
            if (mine.Homing && mine.Ticks > MineRules.InitialWait)
            {
                // The current target is kept while it stays eligible.
                FindMineTarget(mine, false);
                if (mine.Target != null)
                {
                    var delta = MineAim(mine.Target) - mine.Position;
                    // Losing sight of the target or its eligibility drops it, and the mine flies
                    // straight this step.
                    if (!EligibleMineEnemy(mine.Target) || Physics.Linecast(mine.Position, MineAim(mine.Target), Controller.WorldMask, QueryTriggerInteraction.Ignore))
                        mine.Target = null;
                    else if (delta.sqrMagnitude > 1e-9f)
                    {
                        float turn = (float)MineRules.Turn(Vector3.Dot(mine.Velocity.normalized, delta.normalized), delta.magnitude, mineScale);
                        // Turns by at most turn radians toward the target while keeping its speed.
                        if (turn > 0) mine.Velocity = Vector3.RotateTowards(mine.Velocity, delta.normalized * mine.Velocity.magnitude, turn, 0);
                    }
                }
            }

            Vector3 step = mine.Velocity / 30f;
            // Mines pass through players and other mines.
            RaycastHit hit = Physics.SphereCastAll(mine.Position, 0.035f, step.normalized, step.magnitude, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == null
                    && h.collider.GetComponentInParent<Re4MineTarget>() == null
                    && (!h.collider.isTrigger || h.collider.GetComponentInParent<EnemyAI>() != null
                        || h.collider.GetComponentInParent<Re4CrateTarget>() != null))
                .OrderBy(h => h.distance).FirstOrDefault();
            mine.Facing = mine.Velocity.normalized;
            if (hit.collider != null)
            {
                // Rests 0.025 units off the surface it touched.
                mine.Position = hit.point + hit.normal * 0.025f;
                // Fastened where it came to rest — not the sim position, not
                // the collider's center (which for an enemy is its root).
                mine.Attached = hit.collider.GetComponentInParent<EnemyAI>();
                if (mine.Attached != null) mine.LocalContact = mine.Attached.transform.InverseTransformPoint(mine.Position);
                mine.Velocity = Vector3.zero;
                // Fuse and first beep are timed from sim time, not frame time.
                mine.Detonate = mine.LastTick + MineRules.AttachedTicks / 30f;
                mine.NextBeep = mine.LastTick + 1f / 30f;
                return;
            }
            else mine.Position += step;
        }
    }

    /// <summary>
    /// Only a living, active enemy whose type can die is a valid target.
    /// </summary>
    static bool EligibleMineEnemy(EnemyAI enemy) => enemy != null && !enemy.isEnemyDead && enemy.enemyHP > 0 && enemy.gameObject.activeInHierarchy && enemy.enemyType != null && enemy.enemyType.canDie;
    static Vector3 MineAim(EnemyAI enemy) => enemy.transform.position + Vector3.up;

    /// <summary>
    /// Picks the enemy most in line with the mine's heading that MineRules accepts and the mine can
    /// see. Best starts at 0, so an enemy behind the mine (negative dot) is never chosen, and an
    /// enemy exactly at the mine's position is taken at once.
    /// </summary>
    static void FindMineTarget(Projectile mine, bool initial)
    {
        if (EligibleMineEnemy(mine.Target)) return;
        mine.Target = null;
        float best = 0;
        var roster = RoundManager.Instance?.SpawnedEnemies;
        if (roster == null) return;
        foreach (EnemyAI enemy in roster)
        {
            if (!EligibleMineEnemy(enemy)) continue;
            Vector3 aim = MineAim(enemy), towards = aim - mine.Position;
            if (towards.sqrMagnitude < 1e-9f) { mine.Target = enemy; return; }
            float dot = Vector3.Dot(mine.Velocity.normalized, towards.normalized);
            if (dot < best || !MineRules.Candidate(dot, towards.magnitude, mineScale, initial)) continue;
            if (Physics.Linecast(mine.Position, aim, Controller.WorldMask, QueryTriggerInteraction.Ignore)) continue;
            best = dot;
            mine.Target = enemy;
        }
    }

    /// <summary>Tells clients where the server's mines are and how often they have beeped.</summary>
    static void SyncMines(bool force = false)
    {
        // Unforced syncs go out at most every 0.1 s.
        if (!Session.Host || (!force && Time.time < nextMines)) return;
        nextMines = Time.time + .1f;
        List<MineVisualFrame> frames = shots.Where(s => s.Mode == "mine").Select(s =>
            new MineVisualFrame { Id = s.Shot.Id, Position = s.Position,
                                 Direction = s.Facing, Beeps = s.Beeps }).ToList();
        // One empty list goes out after the last mine is gone, so clients clear theirs, and then
        // sending stops.
        if (frames.Count == 0 && !hadMines) return;
        hadMines = frames.Count > 0;
        Session.Instance.Broadcast(new Packet { Op = "mines", Mines = frames });
    }

    static float nextMines;
    static bool hadMines;

    /// <summary>
    /// Removes all mines without blasts and resets the sync state, so the next sync is not delayed
    /// or skipped.
    /// </summary>
    public static void ClearMines()
    {
        // They're explosives the client draws, so a match that ends with one in it
        // would flash a blast in the next lobby.
        shots.RemoveAll(s => s.Mode == "mine");
        nextMines = 0;
        hadMines = false;
    }

    /// <summary>
    /// Returns true when a shot on the host detonates a mine in its path.
    /// </summary>
    public static bool ShootMine(Vector3 origin, Vector3 direction, float range)
    {
        if (!Session.Host || !shots.Any(s => s.Mode == "mine")) return false;
        // The mine takes the hit if nothing solid is in front of it.
        if (Physics.Raycast(origin, direction, out RaycastHit w, range, Controller.WorldMask, QueryTriggerInteraction.Ignore)) range = w.distance;

        // A bullet can't clear an enemy or a crate to reach the mine behind it.
        foreach (RaycastHit h in Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            // Hits are walked nearest first, so any living enemy or crate before the mine stops
            // the bullet.
            if (h.collider.GetComponentInParent<EnemyAI>() is { } enemy && !enemy.isEnemyDead) return false;
            if (h.collider.GetComponentInParent<Re4CrateTarget>() != null) return false;
            if (h.collider.GetComponentInParent<Re4MineTarget>() is not { } target) continue;
            // The mine is matched to its server projectile by shot Id.
            if (shots.FirstOrDefault(s => s.Mode == "mine" && s.Shot?.Id == target.Id) is not { } mine) continue;
            Blast(mine);
            shots.Remove(mine);
            // The copy the client keeps switches off, before the next tick notices.
            SyncMines(true);
            return true;
        }
        return false;
    }
}
