/*
 * Results of one raid shown to the player: outcome, experience, currencies, chest extractors and
 * each loot pickup credited by Forge.Collect.
 */
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Economy;

public sealed class RaidRewardSummary
{
    public bool Victory { get; init; }
    public int XpGained { get; init; }
    public int LevelsGained { get; init; }
    public int Ticks { get; init; }
    public int AttemptNumber { get; init; }
    public bool NewRecord { get; init; }
    public bool ShieldWasActive { get; init; }
    public int ChestExtractors { get; init; }
    public LootBreakdown Loot { get; init; } = null!;
    /// <summary>
    /// Empty by default, so a raid with no pickups has no null list.
    /// </summary>
    public IReadOnlyList<LootGain> Found { get; init; } = Array.Empty<LootGain>();
    public int PowerStonesGained { get; init; }
    public int CrownsGained { get; init; }
}
