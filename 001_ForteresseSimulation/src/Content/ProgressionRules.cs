/*
 * Holds the progression settings as public fields with defaults: level cap, XP curve endpoints,
 * power tree opening level, and the upgrade and socket costs. The highest upgrade level is derived
 * from the length of UpgradeCosts rather than stored separately.
 */
namespace Forteresse.Simulation.Content;

using System.Collections.Generic;

/// <summary>
/// La progression : niveau maximum, XP des passages de niveau, ouverture de l'arbre de
/// pouvoir, renforcement et emplacements de gemmes.
/// </summary>
public sealed class ProgressionRules
{
    public int MaxLevel = 50;

    public int GrowthPercent = 10;

    /// <summary>XP d'un passage de niveau au début de la courbe.</summary>
    public int FirstLevelXp = 100;

    /// <summary>XP d'un passage de niveau à la fin de la courbe.</summary>
    public int LastLevelXp = 300;

    public int LadderLevelsAbove = 3;

    /// <summary>
    /// This has no value of its own and always returns the same amount as LastLevelXp.
    /// </summary>
    public int StoneXp => LastLevelXp;

    /// <summary>
    /// Levels are kept between 1 and MaxLevel. With the default cap of 50, a level of 0 gives 1 and
    /// a level of 60 gives 50.
    /// </summary>
    public int ClampLevel(int level) => System.Math.Clamp(level, 1, MaxLevel);

    /// <summary>Le plus haut renforcement : un palier par coût de <see cref="UpgradeCosts"/>.</summary>
    public int MaxUpgrade => UpgradeCosts.Count;

    /// <summary>Le niveau auquel s'ouvre l'arbre de pouvoir.</summary>
    public int PowerTreeLevel = 50;

    /// <summary>Pierres demandées pour chaque palier, dans l'ordre.</summary>
    public IReadOnlyList<int> UpgradeCosts = [];

    /// <summary>Le pourcentage de plus ajouté aux valeurs de base à chaque palier.</summary>
    public int UpgradePercentPerLevel = 20;

    /// <summary>Les coûts des emplacements de gemmes, dans l'ordre.</summary>
    public IReadOnlyList<int> SocketCosts = [];
}
