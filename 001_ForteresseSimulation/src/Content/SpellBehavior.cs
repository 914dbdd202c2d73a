namespace Forteresse.Simulation.Content;

/// <summary>
/// Behaviour the hero knows. Closed on purpose: instances compose timing, damage, and shape data on
/// top of one behaviour.
/// </summary>
public enum SpellBehavior
{
    /// <summary>Short-range evasive slide along the facing direction.</summary>
    Dash,

    /// <summary>Melee spin around the hero: cleave with knockback.</summary>
    Whirl,

    /// <summary>Burst around the hero: heavier cleave with a longer knockback.</summary>
    Nova,

    /// <summary>Thrust at a facing cone: single target.</summary>
    Strike,

    /// <summary>Self-buff window.</summary>
    Shout,

    /// <summary>Close the wound: a share of maximum hit points.</summary>
    Heal,

    /// <summary>Aimed bolt.</summary>
    Projectile,

    /// <summary>Place a hazard at an aimed point.</summary>
    Trap,

    /// <summary>Conjure an ally.</summary>
    Summon,

    /// <summary>Jump to an aimed point.</summary>
    Teleport,

    /// <summary>Persistent burning area.</summary>
    Zone,

    /// <summary>Hold the cast.</summary>
    Channel,
}
