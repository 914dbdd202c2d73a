/*
 * Carries a hero's full fighting setup as one value: class, level, armory picks, talents, power
 * talents, spells and passive. Of reads the profile through the Valid* readers, so invalid picks
 * are already dropped. Setup turns the loadout into a RaidSetup for a given castle and seed. From
 * and Clone make independent copies of the collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// A hero LOADOUT — class + level + armory + talents + spells — as ONE value.
///
/// The level taken from a profile NEVER exceeds the cap.
///
/// The setup is never defaulted here: every caller supplies the castle it is fighting.
/// </summary>
public sealed class HeroLoadout
{
    /// <summary>
    /// "rempart" and level 1 are the defaults of a loadout built without a profile or setup.
    /// </summary>
    public string HeroClass { get; set; } = "rempart";
    public int HeroLevel { get; set; } = 1;
    public List<string> Equipment { get; set; } = new();
    public Dictionary<string, int> Upgrades { get; set; } = new();
    public List<string> Runes { get; set; } = new();
    public List<string> Talents { get; set; } = new();
    public List<string> PowerTalents { get; set; } = new();
    /// <summary>The equipped combat spells, one per key.</summary>
    public List<string> Spells { get; set; } = new();
    public string Passive { get; set; } = "";

    /// <summary>From the profile, with the level clamped between 1 and the cap.</summary>
    public static HeroLoadout Of(PlayerProfile p) => new()
    {
        HeroClass = p.HeroClass,
        HeroLevel = Math.Clamp(p.Raider.Level, 1, Curves.MaxLevel),
        Equipment = Armory.EquippedIds(p),
        Upgrades = Armory.EquippedUpgrades(p),
        Runes = Armory.EquippedRunes(p),
        Talents = HeroTalents.ValidIds(p),
        PowerTalents = HeroKit.ValidPowerTalents(p),
        Spells = HeroKit.ValidSpells(p),
        Passive = HeroKit.ValidPassive(p),
    };

    /// <summary>
    /// The setup shares this loadout's list and dictionary instances rather than copying them.
    /// Concealed becomes an empty dictionary when none is given.
    /// </summary>
    public RaidSetup Setup(CastleData castle, ulong seed, IReadOnlyDictionary<int, int>? concealed = null) => new()
    {
        Castle = castle, Seed = seed, HeroLevel = HeroLevel, HeroClass = HeroClass,
        Equipment = Equipment, Upgrades = Upgrades, Runes = Runes,
        Talents = Talents, PowerTalents = PowerTalents, Spells = Spells, Passive = Passive,
        Concealed = concealed ?? new Dictionary<int, int>()
    };

    /// <summary>FROM a setup — so what it fights is the loadout the player is told.</summary>
    public static HeroLoadout From(RaidSetup s) => new()
    {
        HeroClass = s.HeroClass, HeroLevel = s.HeroLevel,
        Equipment = s.Equipment.ToList(), Upgrades = s.Upgrades.ToDictionary(kv => kv.Key, kv => kv.Value),
        Runes = s.Runes.ToList(), Talents = s.Talents.ToList(), PowerTalents = s.PowerTalents.ToList(),
        Spells = new List<string>(s.Spells), Passive = s.Passive,
    };

    /// <summary>
    /// A copy with its own collections, so edits to the clone never reach this loadout.
    /// </summary>
    public HeroLoadout Clone() => new()
    {
        HeroClass = HeroClass, HeroLevel = HeroLevel,
        Equipment = Equipment.ToList(), Upgrades = new Dictionary<string, int>(Upgrades), Runes = Runes.ToList(),
        Talents = Talents.ToList(), PowerTalents = PowerTalents.ToList(),
        Spells = new List<string>(Spells), Passive = Passive,
    };
}
