/*
 * Describes a raid's rewards, fixed before the battle so that the outcome pays from a known plan.
 * Planned drops are kept per loot source in order and are looked up by their position. Experience
 * comes from the result and the rooms cleared, while the other figures record the crowns, levels
 * and per-building and per-chest loot that were set for this raid.
 */
using System.Collections.Generic;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// One loot the simulation planned, named by the piece it yields: an item
/// (a template id and its sockets), a rune, or an extractor for the castle.
/// </summary>
public sealed record PlannedDrop(string? ItemId, int Sockets, string? RuneId, bool Extractor = false);

/// <summary>
/// Everything a raid outcome is paid with, fixed before the battle begins.
/// </summary>
public sealed class RaidRewardPlan
{
    /// <summary>The drops planned per loot source, in order.</summary>
    public Dictionary<LootSource, List<PlannedDrop>> Drops { get; init; }
        = new Dictionary<LootSource, List<PlannedDrop>>();

    /// <summary>
    /// An unknown source or an out-of-range ordinal gives null rather than an exception; with two
    /// drops planned, ordinals 0 and 1 return them and 2 returns null.
    /// </summary>
    public PlannedDrop? DropFor(LootSource source, int ordinal) =>
        Drops.TryGetValue(source, out var list) && ordinal >= 0 && ordinal < list.Count
            ? list[ordinal] : null;

    public int XpVictory { get; init; }

    public int XpLossBase { get; init; }

    public int XpLossPerRoom { get; init; }

    /// <summary>
    /// A victory pays XpVictory whatever the room count; a loss with base 10, 5 per room and 3
    /// rooms pays 10 + 5 × 3 = 25.
    /// </summary>
    public int Xp(bool victory, int roomsCleared) =>
        victory ? XpVictory : XpLossBase + XpLossPerRoom * roomsCleared;

    /// <summary>The crowns paid on victory.</summary>
    public int CrownsOnVictory { get; init; }

    public int DefenderStock { get; init; }

    public int AttemptNumber { get; init; }

    public int DefenderLevel { get; init; }

    public bool ShieldActive { get; init; }

    public int AttackerLevel { get; init; }

    public int DropLevel { get; init; }

    /// <summary>
    /// The extractors the chest pays.
    /// </summary>
    public int ChestExtractors { get; init; }

    /// <summary>What the buildings pay, by building.</summary>
    public Dictionary<string, DomainLoot> Buildings { get; init; }
        = new Dictionary<string, DomainLoot>();

    /// <summary>What the chests pay, by chest.</summary>
    public Dictionary<string, DomainLoot> Chests { get; init; }
        = new Dictionary<string, DomainLoot>();
}
