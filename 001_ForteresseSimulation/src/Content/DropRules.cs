/*
 * Holds the loot settings as public fields: drop chances and rarity bonuses per source, the
 * extractor's chances and text, gem level limits, and the pickup distance. Loadout.Resolve reads
 * LevelsAboveHero to decide which gems a hero may wear.
 */
namespace Forteresse.Simulation.Content;

using Forteresse.Simulation.Maths;

/// <summary>
/// Les règles de butin : chances de tomber, bonus de rareté, l'extracteur, niveaux des
/// gemmes et distance de ramassage.
/// </summary>
public sealed class DropRules
{
    /// <summary>
    /// Fields with no initializer start at zero. Until a value is set, the matching chance or bonus
    /// is therefore zero.
    /// </summary>
    public int MonsterPercent;
    public int GuardianDrops;

    public int TrapPercent;

    public int RunePercent;

    public int MonsterRarityBonus;
    public int TrapRarityBonus;
    public int GuardianRarityBonus;

    /// <summary>Chance de la pince sur un ennemi.</summary>
    public int ExtractorPercent = 4;

    /// <summary>Chance de la pince sur un coffre gagné.</summary>
    public int ChestExtractorPercent = 35;

    /// <summary>Le nom et l'effet de l'extracteur.</summary>
    public string ExtractorName = "Pince de joaillier";
    public string ExtractorDescription =
        "À usage unique : retire une gemme sertie sans la briser (elle retourne dans la réserve).";

    /// <summary>Niveaux au-dessus du héros admis pour une gemme.</summary>
    public int LevelsAboveHero = 3;
    public int LevelSpan = 12;

    /// <summary>Distance de ramassage.</summary>
    public Fix PickupRadius = Fix.Milli(800);
}
