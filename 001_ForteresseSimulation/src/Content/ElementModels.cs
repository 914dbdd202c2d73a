/*
 * CampaignSide and ElementKind carry explicit numbers, so a stored value keeps its meaning
 * whatever the declaration order. Element kinds fall in number groups, 2–5, 10–19, 20–29, 40–48
 * and 50–53, leaving gaps between them.
 */
namespace Forteresse.Simulation.Content;

/// <summary>Which side of a campaign a player is on.</summary>
public enum CampaignSide
{
    Raider = 0,
    Architect = 1,
}

/// <summary>Every element that can be placed in a castle.</summary>
public enum ElementKind
{
    ProductionBuilding = 2,
    Crates = 3,
    Barricade = 4,
    Rubble = 5,
    Goblin = 10,
    GoblinArcher = 11,
    Ogre = 12,
    Shaman = 13,
    DarkKnight = 14,
    Golem = 15,
    Pyromancer = 16,
    Priest = 17,
    Berserker = 18,
    Necromancer = 19,
    Spikes = 20,
    Flamethrower = 21,
    LavaFlow = 22,
    CrossbowTurret = 23,
    ExplosiveRune = 24,
    PendulumBlade = 25,
    Mortar = 26,
    FrostTower = 27,
    AlarmPlate = 28,
    LightningTower = 29,
    GiantRat = 40,
    Skeleton = 41,
    GoblinSlinger = 42,
    GoblinBomber = 43,
    MiniBoss = 48,
    SteelJaw = 50,
    DartLauncher = 51,
    GasVent = 52,
    Brambles = 53,
}
