/*
 * An order's state (one ongoing, three ended) and the kind of result it counts.
 */
namespace Forteresse.Simulation.Online;

public enum OrderState
{
    Active,
    Succeeded,
    Failed,
    Cancelled,
}

public enum OrderGoal
{
    /// <summary>Clear a number of rooms.</summary>
    RoomsCleared,

    /// <summary>Win raids.</summary>
    Victories,

    /// <summary>Survive raids in the host's dungeon.</summary>
    Defenses,
}
