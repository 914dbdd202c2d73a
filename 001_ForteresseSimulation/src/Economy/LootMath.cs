/*
 * Computes how many Eclats a raid takes from a defender's stock. A protected vault is removed
 * first, and the remaining exposed treasure is scaled by the base rate, the result, the level, the
 * attempt and the shield. Every rate comes from the loot rules. Compute returns each factor in a
 * LootBreakdown so the whole result can be shown.
 */
using System;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Economy;

/// <summary>Result of one raid for one attacker, fully itemized.</summary>
public sealed class LootBreakdown
{
    public int ExposedTreasure { get; init; }
    public Fix BaseRate { get; init; }
    public Fix ResultFactor { get; init; }
    public Fix LevelFactor { get; init; }
    public Fix AttemptFactor { get; init; }
    public Fix ShieldFactor { get; init; }
    public int Taken { get; init; }
    public int SystemBonus { get; init; }
    /// <summary>
    /// The system bonus is paid to the attacker on top of the Eclats taken; it is not removed from
    /// the defender.
    /// </summary>
    public int AttackerGain => Taken + SystemBonus;
}

/// <summary>
/// The Eclats loot math. Every value is read from the loot rules so balance
/// can be tuned by hand.
/// </summary>
public static class LootCalculator
{
    private static LootRules L => GameContent.Current.Loot;

    public static Fix BaseRate => L.BaseRate;
    public static Fix SystemBonusRate => L.SystemBonusRate;
    public static Fix ShieldRate => L.ShieldRate;
    public static TimeSpan ShieldDuration => L.ShieldDuration;
    public static Fix MinLevelFactor => L.MinLevelFactor;
    public static Fix MaxLevelFactor => L.MaxLevelFactor;

    /// <summary>Protected Treasury: a share of the stock with a minimum per castle level, never more than the stock.</summary>
    public static int Vault(int stock, int level) =>
        Math.Min(stock, Math.Max(stock * L.VaultPercent / 100, L.VaultMinPerLevel * level));

    /// <summary>Exposed Treasure: the stock minus the Protected Treasury.</summary>
    public static int Exposed(int stock, int level) => stock - Vault(stock, level);

    /// <summary>Percent by attempt number, the last entry for every later attempt: repeated attacks pay less.</summary>
    public static Fix AttemptFactor(int attemptNumber)
    {
        var table = L.AttemptPercents;
        // Attempt numbers below 1 use the first entry, and numbers past the table use the last.
        // With a 3-entry table, attempt 7 reads entry 3.
        return Fix.Ratio(table[Math.Clamp(attemptNumber, 1, table.Length) - 1], 100);
    }

    /// <summary>A defeated raid pays only part of its loot.</summary>
    public static Fix ResultFactor(bool victory, int roomsCleared, int roomCount) =>
        victory ? Fix.One
        : roomCount <= 0 ? Fix.Zero
        : L.FailMaxRate * Fix.Ratio(roomsCleared, roomCount);

    /// <summary>
    /// The factor depends on the level of the target versus that of the attacker.
    /// Clamped between a fixed minimum and maximum.
    /// </summary>
    public static Fix LevelFactor(int defenderLevel, int attackerLevel) =>
        Fix.Clamp(Curves.R(defenderLevel) / Curves.R(attackerLevel), MinLevelFactor, MaxLevelFactor);

    public static LootBreakdown Compute(int defenderStock, int defenderLevel, int attackerLevel,
        bool victory, int roomsCleared, int roomCount, int attemptNumber, bool shieldActive)
    {
        int exposed = Exposed(defenderStock, defenderLevel);
        var result = ResultFactor(victory, roomsCleared, roomCount);
        var levelFactor = LevelFactor(defenderLevel, attackerLevel);
        var attemptFactor = AttemptFactor(attemptNumber);
        var shield = shieldActive ? ShieldRate : Fix.One;

        // Every factor multiplies the exposed treasure in Fix, and the product is rounded once at
        // the end.
        int taken = (Fix.FromInt(exposed) * BaseRate * result * levelFactor * attemptFactor * shield).RoundToInt();
        // The clamp keeps the result between zero and the exposed treasure, even when the level
        // factor is above one.
        taken = Math.Clamp(taken, 0, exposed);

        return new LootBreakdown
        {
            ExposedTreasure = exposed,
            BaseRate = BaseRate,
            ResultFactor = result,
            LevelFactor = levelFactor,
            AttemptFactor = attemptFactor,
            ShieldFactor = shield,
            Taken = taken,
            SystemBonus = (Fix.FromInt(taken) * SystemBonusRate).RoundToInt()
        };
    }
}
