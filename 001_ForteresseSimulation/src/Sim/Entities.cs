/*
 * Plain mutable state holders for one raid: the hero, the monsters, traps, projectiles, ground
 * effects, breakable buildings and loot drops, plus the enum of ground effect kinds. None of these
 * classes carries behaviour beyond small derived properties; other simulation systems read and
 * write their public fields directly on every tick. Liveness is always derived rather than stored.
 * Hero, monster and building state comes from hit points or a tick stamp, and trap state comes
 * from its state machine, so writing those fields is the only way to kill or revive something.
 * Several integer fields use -1 as a "none" value, and the getters test for exactly that
 * convention.
 */
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Sim;

/// <summary>The hero. Lives <em>inside</em> one room of the castle: its position is a deep-dungeon
/// coordinate and its enemies are exactly the monsters of that room — centrale object of the layout.</summary>
public sealed class Hero
{
    public FixVec2 Pos;
    public FixVec2 PrevPos;
    /// <summary>
    /// Defaults to FixVec2.Right, so a hero that has not moved yet still has a non-zero facing for
    /// direction-based work.
    /// </summary>
    public FixVec2 Facing = FixVec2.Right;
    public int Hp;
    public int MaxHp;
    public int Fury;          // 0–100
    public int Potions;
    public HeroState State;
    public int StateTicks;    // ticks remaining in the current state (dash / channel)
    public FixVec2 DashDir;
    public int ChannelTicks;
    public int AttackDamage;  // set once by the RaidSimulation constructor
    // Action timers, decremented by RaidSimulation.UpdateHero before it reads the input.
    public int AttackCooldown;
    public int DodgeCooldown;
    public int PotionCooldown;
    /// <summary>
    /// Derived only from State, with no separate flag: the tick State leaves Dodging, the hero
    /// becomes hittable again.
    /// </summary>
    public bool Invulnerable => State == HeroState.Dodging;
    /// <summary>
    /// Any Hp of zero or below counts as dead; nothing here clamps Hp, so overkill damage can leave
    /// it negative.
    /// </summary>
    public bool Alive => Hp > 0;
    // ── buffs ─────────────────────────────────────────────────
    public int BuffTicks, BuffDamage, BuffArmor, BuffSpeed;  // remaining ticks + amounts (Élan spell)
    public int AttackAnimTicks;   // swing animation, for the client to play the weapon's swing
    // ── presentation: TempDonjon's own fields ──────
    public int SlowTicks;         // remaining ticks of the enemies slow (Froid spell area)
    /// <summary>
    /// Fix.One is the neutral default, so a multiplication by this factor changes nothing while no
    /// slow is active.
    /// </summary>
    public Fix SlowFactor = Fix.One;
    /// <summary>
    /// -1 means no dash is in flight; any slot value 0 or above marks one.
    /// </summary>
    public int DashSpell = -1;    // Nova's dash: slot with a charge actually spent (≥ 0 while the dash is mid-flight)
    /// <summary>
    /// One entry per spell slot, indices 0..3, matching the range ChannelSpell uses. The array
    /// reference is readonly but its entries are written in place.
    /// </summary>
    public readonly int[] SpellCooldowns = new int[Spells.Slots]; // TempDonjon per-slot cooldowns (Apply/Update loops)
    public int ChannelSpell = -1;      // 0..3 while channeling a spell (TempDonjon Update: the reticule shows)
    public int StillTicks;             // consecutive motionless ticks: the Foudre ramp (reset by any move)
    public int HurtFlashTicks;         // hit-flash countdown (TempDonjon monsters only)
    /// <summary>
    /// The set is readonly, so the same instance lives as long as the hero and has to be emptied
    /// rather than replaced between dashes. HashSet ignores a repeated id, which keeps each monster
    /// to a single recorded hit.
    /// </summary>
    public readonly HashSet<int> DashHits = new(); // monster ids touched by THIS dash (one hit per dash)
}

/// <summary>
/// A monster of a donjon room: an elemental side-beast, a recruitable demon, or the room's gardien.
/// Locked to <see cref="RoomIndex"/> — it chases only the hero standing in its own room, and wickerwork-style
/// those it spots separately. Twelve element kinds = twelve of TempDonjon's behavioral monsters; the
/// bosses of the catalogue are this same monster with a manifest pattern.
/// </summary>
public sealed class Monster
{
    public int Id;
    public ElementKind Kind;
    public bool IsGuardian;
    public GuardianDef? Boss;          // non-null ⇔ IsGuardian
    public MonsterBehavior Behavior;
    public int RoomIndex;
    public Fix Sight;                  // detection radius (TempDonjon Player.AlertRadius)
    public Fix GuardRadius;
    public bool Aggro;                 // deprecated alias of Alerted — kept for API; see SetAggro
    // Perception, decoupled from the vision CONE: Detection fills as a watching eye sees the hero
    // anywhere in sight (a bush hides; the cone doesn't gate the FILL), while Alerted trips the
    // instant that gauge is full OR the hero touches the monster — one 180° circle around the body
    // (TempDonjon's AlertZone). Once alerted always alerted: the posture lock.
    public bool Alerted;
    public int LastSeenTick;           // tick the hero was last seen (the pursuit memory)
    public FixVec2 LastSeenPos;        // where — pursuers head to the last known spot, no teleport
    public FixVec2 Pos;
    public FixVec2 PrevPos;
    public Fix Radius;
    public Fix Speed;
    public int Hp;
    public int MaxHp;
    public int Damage;
    // ── content plumbing (keeps the tuning out of the hand-rolled budget) ───────────
    public MonsterStats? Stats;        // per-kind numbers (null = the fallback constants)
    public FixVec2 Spawn;              // home point (patrol centre / recruitment guardian)
    public bool Summoned;              // a dungeon element (Feu Follet / Esprit / boss add), not a dragon
    public int HealPercent;            // NecromancienGarde: % of a struck kin's MaxHp healed (0 = off)
    public int SummonsLeft;            // remaining summonings (0 = unlimited)
    public int SummonerId;             // -1 = summoned by the hero (pet), else the summoning monster's Id
    // ── state machine (pumped by RaidSimulation.UpdateMonster) ──────────────
    public MonsterState State;
    public int StateTicks;
    public int Action;                 // boss attack phase / kind attack step (0 on entry)
    public FixVec2 LockedDir;
    public FixVec2 LockedTarget;       // Charge destination (fixed at the telegraph)
    public bool ChargeHit;             // contact already dealt this dash
    /// <summary>
    /// Starts pointing left (-1, 0), the opposite of the hero's default facing.
    /// </summary>
    public FixVec2 Facing = new(-Fix.One, Fix.Zero);
    /// <summary>
    /// Shares Facing's default, so the two agree when the monster spawns, before any step has run.
    /// </summary>
    public FixVec2 PostFacing = new(-Fix.One, Fix.Zero); // facing at the END of the last step = the RENDERED heading (the sprite flips on it) — the per-cell animation source
    public int AttackCooldown;
    public int SpecialCooldown;
    public int RainCooldown;
    public int BossSummonCooldown;
    // Éveil (Tempest): the boss's fire-wave cell and the Furie on/off transition.
    public int WaveCooldown;       // FIRE ticks until the next concentric wave (0 = none scheduled)
    public int StunTicks;          // MonsterAIStuned: the controller is frozen — pauses pursuit AI
    public int HitFlashTicks;      // MonsterAIHit visual countdown (no logic coupling)
    public bool Enraged;
    /// <summary>
    /// Same rule as the hero: dead once Hp reaches zero or below.
    /// </summary>
    public bool Alive => Hp > 0;
}

/// <summary>
/// A trap or defensive element bolted onto one of the room's walls or pillars: <see cref="Aim"/> points
/// <em>into</em> the room from its mount, so a crossbow turret and a flame trap share one placement and the
/// Golem's summon lands in front of the slot it was built from. Its behaviour depends only on
/// <see cref="Kind"/> — the 20-element catalogue projected onto the engine's eight mechanics.
/// </summary>
public sealed class Trap
{
    public int Id;
    public ElementKind Kind;
    public int RoomIndex;
    public FixVec2 Aim;                // unit vector into the room
    public FixVec2 Center;             // mount point (may sit on a wall tile)
    public TrapState State;
    public int StateTicks;             // telegraph / armed / spent countdown
    public int Damage;                 // per pulse
    public bool HitThisCycle;          // Hostile light: detonates once per charge
    public FixVec2 LockedDir;          // boulder: committed direction
    public FixVec2 LockedTarget;       // mortar: committed impact point
    public FixVec2 FlameStart, FlameEnd; // flame jet: resolved length (wall-clipped)
    public bool FlameBlocked;
    // ── content plumbing ─────────────────────────────────────────────────────
    public TrapStats? Stats;           // the source element's file in pieges/
    /// <summary>
    /// True for exactly these four kinds; every other element kind counts as a non-tower trap.
    /// </summary>
    public bool IsTower => Kind is ElementKind.CrossbowTurret or ElementKind.Mortar
        or ElementKind.FrostTower or ElementKind.LightningTower;
    /// <summary>
    /// -1 means the trap added no collider; otherwise this is an index into the obstacle list.
    /// </summary>
    public int Obstacle = -1;          // index of the collider nine/frost/lightning tower adds (-1 = none)
    /// <summary>
    /// Only Spent counts as dead, so a trap that is telegraphing or armed is still alive.
    /// </summary>
    public bool Alive => State != TrapState.Spent;
}

/// <summary>
/// A crossbow bolt in flight — the one object that crosses room and level boundaries, so it is owned by
/// <see cref="RaidSimulation"/> and integrated with exact segment–wall sweeps. Two allegiances
/// (TempDonjon's two bolt pools): a <see cref="Source"/> <em>tower</em> bolt hurts the HERO; a
/// player <em>autotower</em> bolt (<see cref="Source"/> == ArmePlayerTarget) hurts MONSTERS and
/// ignores the hero. From predecessor `Projectile`: <c>ExpirationTimer</c> → <see cref="TicksLeft"/>
/// (integer countdown), <c>DamageAmount</c> → <see cref="Damage"/> (rolled at fire);
/// <c>LivingType</c> → <see cref="Source"/>.
/// </summary>
public sealed class Projectile
{
    public FixVec2 Pos;
    public FixVec2 PrevPos;
    public FixVec2 Velocity;
    public int Damage;
    public int TicksLeft;
    public ElementKind Source;
}

/// <summary>
/// A telegraphed ground hazard (mortar shell, flame jet, ground meteor, flood front): warns for
/// <see cref="TelegraphTicks"/>, then lands — radius damage (+ optional slow / summon bursts).
/// Carries its own content so the projectile-resolution loop can keep dealing with plain circles.
/// </summary>
public sealed class GroundEffect
{
    public GroundEffectKind Kind;
    public FixVec2 Center;
    public Fix Radius;
    public int TelegraphTicks;
    /// <summary>
    /// Kept next to the countdown so progress can be measured against it. For example, with a total
    /// of 30 and 10 ticks left, 20 ticks of warning have elapsed.
    /// </summary>
    public int TelegraphTotal;   // the warn length — elemental foes read their own against it
    public int ActiveTicks;      // a landed hazard may linger (Brûlure ablation)
    public int Damage;
    public int SlowPercent;       // applied to the hero on landing (same SlowFactor the spell slow uses)
    public int SlowTicks;
    public ElementKind SummonKind;  // GroundSummons: the elemental the impact summons
    public int SummonRoom;
    public int SummonerId;          // who calls it: the Golem's aura keys its healing by brother
    /// <summary>
    /// Defaults to the empty string, never null, so readers can use it without a null check.
    /// </summary>
    public string Name = "";        // GroundStructures clip label (prefabmanif clip, e.g. "shockwave")
}
/// <summary>A placed donjon structure — a breakable object with HP and a cell-grid
/// footprint. Built by the elementary catapult or defeating a guardian; breaking one opens its
/// doorway to a hidden plot (<see cref="RaidSimulation"/> removes its obstacle from the grid on break).</summary>
public sealed class SimBuilding
{
    public int Index;               // into RaidSimulation's Buildings or Breakables list
    public int RoomIndex;
    public string Id = "";
    public ElementKind Kind = ElementKind.ProductionBuilding;
    public FixVec2 Pos;
    public int Hp, MaxHp;
    public int Obstacle = -1;       // the footprint's collision rect
    /// <summary>
    /// Broken tests BrokenTick &gt;= 0, so a building broken on tick 0 still counts as broken; -1
    /// is the intact value.
    /// </summary>
    public int BrokenTick = -1;     // -1 = intact
    public int HitFlashTicks;
    public bool Broken => BrokenTick >= 0;
}

/// <summary>A placed loot drop: a structure's first break (the gold), a fallen monster
/// or the guardian's treasure. The hero picks it up by walking over it; the pickup may unlock a
/// concealed hidden room.</summary>
public sealed class LootDrop
{
    public int Index;
    public LootSource Source;
    public FixVec2 Pos;
    public int Room;
    /// <summary>
    /// Same convention as BrokenTick: -1 means not yet picked, and a pickup on tick 0 still counts
    /// as picked.
    /// </summary>
    public int PickedTick = -1;
    public bool Picked => PickedTick >= 0;
}
