/*
 * Maps the text names used in rule files to spell behaviours and back, and tells which behaviours
 * have running code. IsImplemented compares numeric enum values, so it depends on every
 * implemented behaviour being declared at or before Heal in SpellBehavior.
 */
using System.Collections.Generic;
using System.Linq;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Identifiants textuels des comportements de sort.
/// </summary>
public static class Spells
{
    /// <summary>Emplacements de sorts du héros.</summary>
    public const int Slots = 4;

    /// <summary>Comportements dont le code existe.</summary>
    public static bool IsImplemented(SpellBehavior b) => (int)b <= (int)SpellBehavior.Heal;

    /// <summary>
    /// Scans Ids one entry at a time for the name of b; a behaviour with no entry makes First throw
    /// InvalidOperationException.
    /// </summary>
    public static string IdOf(SpellBehavior b) => Ids.First(kv => kv.Value == b).Key;

    /// <summary>
    /// Keys use the default string comparer, so a name that differs only in letter case is not
    /// found.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SpellBehavior> Ids = new Dictionary<string, SpellBehavior>
    {
        ["ruee"] = SpellBehavior.Dash,
        ["tourbillon"] = SpellBehavior.Whirl,
        ["onde"] = SpellBehavior.Nova,
        ["frappe"] = SpellBehavior.Strike,
        ["cri"] = SpellBehavior.Shout,
        ["soin"] = SpellBehavior.Heal,
        ["projectile"] = SpellBehavior.Projectile,
        ["piege"] = SpellBehavior.Trap,
        ["invocation"] = SpellBehavior.Summon,
        ["teleportation"] = SpellBehavior.Teleport,
        ["zone"] = SpellBehavior.Zone,
        ["canalisation"] = SpellBehavior.Channel,
    };
}
