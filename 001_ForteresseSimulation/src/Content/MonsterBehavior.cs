namespace Forteresse.Simulation.Content;

/// <summary>
/// How a dungeon monster reads the hero.
/// </summary>
public enum MonsterBehavior
{
    /// <summary>Spots the hero, walks the flow field, attacks in range. The default fighter.</summary>
    Aggressive = 0,

    /// <summary>Holds a fixed cell and attacks only what comes within its smaller leash.</summary>
    Guard = 1,

    /// <summary>The golem's behaviour.</summary>
    Relentless = 3,
}
