/*
 * Defines the automated hero profiles. Each one is looked up by skill level in the current game
 * content, so the three shortcuts return whatever that content holds.
 */
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Ai;

/// <summary>Décrit un profil de joueur automatique : réactivité, esquive, usage des potions et des compétences.</summary>
public sealed record BotProfile(
    BotSkill Skill,
    string Name,
    int ReactionTicks,
    int DodgePercent,
    int PotionHpPercent,
    bool UsesSkills)
{
    public static BotProfile Beginner => For(BotSkill.Beginner);
    public static BotProfile Average => For(BotSkill.Average);
    public static BotProfile Expert => For(BotSkill.Expert);
    /// <summary>
    /// Throws if no profile has that skill, and the shortcuts repeat this lookup on every read.
    /// </summary>
    public static BotProfile For(BotSkill skill) => GameContent.Current.BotProfiles
        .First(p => p.Skill == skill);
}
