/*
 * Runtime definitions that make up a hero's kit: spells with their tuning numbers, class passives,
 * item sets with bonuses by piece count, and a per-class kit that finds spells and passives by id.
 * SpellDef has only public writable fields, so Clone is how a caller gets its own copy before
 * changing one.
 */
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// One bonus of a set, keyed by Pieces, the number of the set's items it needs.
/// </summary>
public sealed record SetBonus(int Pieces, Modifiers Mods);
public sealed record ItemSetDef(string Id, string Name, string Description, IReadOnlyList<SetBonus> Bonuses);
public sealed class SpellDef
{
    public string Id = "";
    public string Name = "";
    public string Description = "";
    public string ClassId = "";
    public int Level = 1;
    public SpellBehavior Behavior;
    public int CooldownTicks;
    public int Cost;
    public int Gain;
    public int Damage;
    public int DurationTicks;
    public int IntervalTicks;
    public Fix Radius;
    public Fix Range;
    public Fix ArcCos;
    public Fix Speed;
    public int MovePercent = 100;
    public int StunTicks;
    public int HealPercent;
    public int BuffDamage;
    public int BuffArmor;
    public int BuffSpeed;

    /// <summary>Code exécutable disponible (<see cref="Spells.IsImplemented"/>).</summary>
    public bool Implemented => Spells.IsImplemented(Behavior);

    /// <summary>
    /// Assigning a field on the copy leaves the original unchanged, because the clone is a separate
    /// object.
    /// </summary>
    public SpellDef Clone() => (SpellDef)MemberwiseClone();  // copie superficielle
}

/// <summary>Passif de classe : bonus permanent (pas un sort).</summary>
public sealed record PassiveDef(string Id, string Name, string Description, string ClassId, int Level, Modifiers Mods);

/// <summary>Les sorts et passifs d'une classe.</summary>
public sealed class ClassKit
{
    public string ClassId = "";
    public IReadOnlyList<SpellDef> Spells = System.Array.Empty<SpellDef>();
    public IReadOnlyList<PassiveDef> Passives = System.Array.Empty<PassiveDef>();
    public IReadOnlyList<string> DefaultSpells = System.Array.Empty<string>();
    public string DefaultPassive = "";

    /// <summary>
    /// Linear search by exact id that returns null when nothing matches and the first match when
    /// ids repeat. The empty-array defaults make a lookup on a fresh kit return null instead of
    /// failing.
    /// </summary>
    public SpellDef? Spell(string id) => Spells.FirstOrDefault(s => s.Id == id);
    public PassiveDef? Passive(string id) => Passives.FirstOrDefault(s => s.Id == id);
}
