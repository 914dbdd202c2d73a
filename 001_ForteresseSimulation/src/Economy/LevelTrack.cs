/*
 * Tracks a level and its banked XP, with the XP for each level taken from Curves. Add levels up
 * without a limit. AddCapped stops at a maximum level and turns banked XP into power stones.
 */
using System;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// XP and levelling for a track; the XP needed per level comes from <see cref="Curves"/>.
/// </summary>
public sealed class LevelTrack
{
    public int Level { get; set; } = 1;
    public int Xp { get; set; }
    public int XpToNext => Curves.XpToNextLevel(Level);
    /// <summary>Add XP, carrying levels. Returns the number of levels gained.</summary>
    public int Add(int xp)
    {
        int gained = 0;
        // Negative XP is ignored, so this never lowers the XP or the level.
        Xp += Math.Max(0, xp);
        // The threshold is read again after each level-up, so one big gain can pass several
        // levels, each with its own cost.
        while (Xp >= XpToNext) { Xp -= XpToNext; Level++; gained++; }
        return gained;
    }

    /// <summary>AT THE CAP the XP keeps being earned but no longer raises the level; once the bank can cover a stone it becomes power stones instead.</summary>
    public (int Levels, int Stones) AddCapped(int xp, int maxLevel, int stoneXp)
    {
        int gained = 0, stones = 0;
        // A level already above the cap is lowered to it first.
        if (Level > maxLevel) Level = maxLevel;   // never start above the cap (old saves, changed balance)
        Xp += Math.Max(0, xp);
        while (Level < maxLevel && Xp >= XpToNext) { Xp -= XpToNext; Level++; gained++; }
        // This includes XP left over from reaching the cap in this same call. With stoneXp 1000
        // and 2500 XP banked, that gives 2 stones and 500 XP kept. If stoneXp is 0 or less, the XP
        // just keeps banking.
        if (Level >= maxLevel && stoneXp > 0) { stones = Xp / stoneXp; Xp %= stoneXp; }
        return (gained, stones);
    }
}
