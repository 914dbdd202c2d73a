/*
 * Derives level scaling from the progression rules, reading them afresh on each call. R compounds
 * GrowthPercent once per level above 1, and stats scale by its square root. XP per level climbs
 * linearly from FirstLevelXp to LastLevelXp.
 */
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Maths;

/// <summary>Les courbes de progression du jeu, lues dans les règles publiées.</summary>
public static class Curves
{
    private static ProgressionRules P => GameContent.Current.Progression;   // juste à temps : change après publication.
    public static int MaxLevel => P.MaxLevel;

    public static Fix R(int level)
    {
        level = P.ClampLevel(level);
        Fix growth = Fix.Ratio(100 + P.GrowthPercent, 100);
        Fix r = Fix.One;
        for (int i = 1; i < level; i++) r = r * growth;
        return r;
    }

    public static Fix StatMultiplier(int level) => Fix.Sqrt(R(level));
    public static Fix ChallengeIndex(int contentLevel, int heroLevel) => R(contentLevel) / R(heroLevel);
    public static bool InLadderWindow(int castleLevel, int heroLevel) =>
        castleLevel <= P.ClampLevel(heroLevel) + P.LadderLevelsAbove;

    /// <summary>XP pour passer de <paramref name="level"/> à level+1.</summary>
    public static int XpToNextLevel(int level)
    {
        var pacing = P;
        int lastStepLevel = Math.Max(1, pacing.MaxLevel - 1);
        // Every level at or past MaxLevel − 1 costs LastLevelXp.
        if (level >= lastStepLevel) return pacing.LastLevelXp;
        // For example, MaxLevel 11, FirstLevelXp 100, LastLevelXp 1000 and level 4 give 100 + 900
        // × 3 / 9 = 400; integer division truncates.
        return pacing.FirstLevelXp + (pacing.LastLevelXp - pacing.FirstLevelXp) * (Math.Max(1, level) - 1) / Math.Max(1, lastStepLevel - 1);
    }
}
