/*
 * Castle mechanic enumerations: the states a trap passes through from ready to spent, the kinds of
 * ground effect, and what produced a loot drop.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Sim;

public enum TrapState
{
    Ready,
    Telegraph,
    Active,

    /// <summary>Cooling down after an activation.</summary>
    Rearm,

    /// <summary>Permanent (mines).</summary>
    Spent,
}

public enum GroundEffectKind
{
    Glue,
    Ember,
    Summon,
    Shockwave,
}

public enum LootSource
{
    /// <summary>A kill drop.</summary>
    Monster,

    Guardian,
    Trap,
    MiniBoss,
}
