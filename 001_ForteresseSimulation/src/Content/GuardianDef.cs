/*
 * Describes a room guardian as loaded from content: its cost and unlock level, its monster stats,
 * its enrage settings, and up to three optional fury acts. Each act has its own telegraph,
 * cooldown and first delay in ticks. An act left null is one the guardian lacks. FuryNames turns
 * the acts that are present into display names for the guardian's sheet.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// La pluie de braises du gardien : le nombre de braises, leur dispersion, sa recharge, son
/// premier délai et l'effet de chaque braise.
/// </summary>
public sealed class GuardianRain
{
    public int Count;
    public Fix Spread;
    public int CooldownTicks;
    public int FirstDelayTicks;
    /// <summary>
    /// Initialised to a fresh EmberEffect, so a rain always has an effect whose Name FuryNames can
    /// read.
    /// </summary>
    public EmberEffect Effect = new();
}

/// <summary>
/// L'appel de renforts : le gardien annonce puis fait apparaître des monstres d'une espèce,
/// dans la limite de ceux en vie et d'un total.
/// </summary>
public sealed class GuardianSummon
{
    public ElementKind Kind;
    public int Count;
    public int MaxAlive;
    public int Total;
    public int TelegraphTicks;
    public int CooldownTicks;
    public int FirstDelayTicks;
}

/// <summary>
/// La vague : une zone de dégâts, annoncée puis déclenchée, qui peut ralentir qui s'y trouve.
/// </summary>
public sealed class GuardianWave
{
    public int Damage;
    public Fix Radius;
    public string Name = "";
    public int TelegraphTicks;
    public int CooldownTicks;
    public int FirstDelayTicks;
    /// <summary>Ralentissement, en %, de qui est touché ; 0 = pas de ralentissement.</summary>
    public int SlowPercent;
    public int SlowTicks;
}

/// <summary>
/// Un gardien de salle : son identité, ses chiffres, les actes de sa furie — un acte qu'il
/// n'a pas reste à <c>null</c>.
/// </summary>
public sealed class GuardianDef
{
    public string Id = "";
    public string Name = "";
    public string Description = "";
    /// <summary>Niveau à partir duquel le gardien est disponible.</summary>
    public int UnlockLevel = 1;
    public int Cost;
    /// <summary>
    /// Declared non-null but starts null, so whoever builds a GuardianDef must assign it before
    /// anything reads it.
    /// </summary>
    public MonsterStats Stats = null!;
    public int StunDivisor;
    /// <summary>Seuil de <see cref="Stats"/> au-dessous duquel le gardien passe en furie.</summary>
    public int EnrageThresholdPercent;
    /// <summary>Vitesse du gardien en furie, en pourcents de <see cref="Stats"/>.</summary>
    public int EnrageSpeedPercent;
    /// <summary>Dégâts des armes du gardien en furie, en pourcents.</summary>
    public int EnrageDamagePercent;
    /// <summary>Annonce de l'entrée en furie.</summary>
    public string EnrageAnnouncement = "";
    /// <summary>Musique de la salle.</summary>
    public string? Music;
    public GuardianRain? Rain;
    public GuardianSummon? Summon;
    public GuardianWave? Wave;

    /// <summary>Noms des actes de sa furie, pour les fiches — vide s'il n'en a pas.</summary>
    public IEnumerable<string> FuryNames()
    {
        // A lazy iterator: names come out in rain, summon, wave order, and the summoned kind's
        // name is looked up in ContentDb only when the sequence is enumerated.
        if (Rain is not null) yield return Rain.Effect.Name;
        if (Summon is not null) yield return "Renforts : " + ContentDb.Get(Summon.Kind).Name;
        if (Wave is not null) yield return Wave.Name;
    }
}
