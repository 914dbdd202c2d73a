namespace Forteresse.Simulation.Ai;

/// <summary>
/// Skill profiles for the balance bot.
/// </summary>
public enum BotSkill
{
    /// <summary>Misses dodges, spends nothing on skills, quaffs late.</summary>
    Beginner,

    /// <summary>The default hero: reasonable reactions, uses skills on cooldown.</summary>
    Average,

    /// <summary>Dodges promptly, times skills to crowds, quaffs early.</summary>
    Expert,
}
