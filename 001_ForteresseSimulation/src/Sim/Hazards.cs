/*
 * Hazard descriptors read by the hero bot. Only the telegraph phase is subject to its reaction
 * delay. A capsule is evaded square to its A–B axis, and a circle away from the closest point.
 * Explicit values keep each number fixed.
 */
namespace Forteresse.Simulation.Sim;

/// <summary>Whether a hazard is still warning or already hurts.</summary>
public enum HazardPhase
{
    Telegraph = 0,
    Active = 1,
}

/// <summary>The area a hazard covers.</summary>
public enum HazardShape
{
    Circle = 0,
    Capsule = 1,
}

/// <summary>What created a hazard.</summary>
public enum HazardSource
{
    MonsterMelee = 0,
    MonsterAim = 1,
    KnightCharge = 2,
    Glue = 3,
    Ember = 4,
    Spikes = 5,
    Flames = 6,
    Lava = 7,
    TurretAim = 8,
    Rune = 9,
    Projectile = 10,
    Fireball = 11,
    Blade = 12,
    Frost = 13,
    Lightning = 14,
    Summon = 15,
    Alarm = 16,
    Heal = 17,
    Jaw = 18,
    DartAim = 19,
    Gas = 20,
    Brambles = 21,
    Shockwave = 22,
    Bomb = 23,
}
