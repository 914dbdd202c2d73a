/*
 * The outcome and reporting enumerations of a raid. RaidStatus says whether it is still running,
 * won or lost, and DefeatReason says why a loss happened. SimEventType labels the events the
 * simulation emits.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Sim;

/// <summary>
/// Implicit values: Running is 0 and so the default.
/// </summary>
public enum RaidStatus
{
    Running,
    Victory,
    Defeat,
}

public enum DefeatReason
{
    /// <summary>
    /// None is the default value, standing for no defeat.
    /// </summary>
    None,
    Death,
    Timeout,
    Abandon,
}

/// <summary>
/// Values are implicit, so inserting a member anywhere but the end renumbers every member after it,
/// including any stored or compared as numbers.
/// </summary>
public enum SimEventType
{
    MonsterHit,
    MonsterKilled,
    HeroHurt,
    HeroDodged,
    HeroHealed,
    ExitOpened,
    Explosion,
    GuardianEnraged,

    /// <summary>Someone stood on a forge telegraph at its striking instant.</summary>
    Heat,

    /// <summary>The hero walked into a hidden room for the first time.</summary>
    RoomRevealed,

    /// <summary>The hero cast a spell.</summary>
    SpellCast,

    /// <summary>A drop rolled at its source.</summary>
    LootDropped,

    /// <summary>The hero picked up an item.</summary>
    LootPicked,

    /// <summary>A castle event fired.</summary>
    CastleEvent,

    /// <summary>A room was unlocked.</summary>
    RoomUnlocked,

    /// <summary>A monster summoned another.</summary>
    MonsterSummoned,

    /// <summary>A monster was healed.</summary>
    MonsterHealed,

    /// <summary>A monster entered its enraged form.</summary>
    MonsterEnraged,

    /// <summary>An alarm went off.</summary>
    Alarm,

    /// <summary>A lightning strike.</summary>
    Lightning,

    /// <summary>A building took a blow.</summary>
    BuildingHit,

    /// <summary>A building ran out of hit points.</summary>
    BuildingBroken,

    /// <summary>The hero struck an obstacle.</summary>
    ObstacleHit,

    /// <summary>An obstacle ran out of hit points.</summary>
    ObstacleBroken,

    /// <summary>Chests were looted.</summary>
    ChestsLooted,

    /// <summary>The dungeon door opened.</summary>
    DungeonDoorOpened,
}
