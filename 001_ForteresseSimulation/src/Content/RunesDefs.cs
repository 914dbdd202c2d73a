/*
 * Shape of a rune from a rule file: colour, loot weight, a rarity flag that defaults to false, and
 * ranks that each carry a name, level and effects.
 */
using System.Collections.Generic;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>Un rang d'une rune.</summary>
public sealed class RangRune
{
    public required string Nom { get; set; }

    public required int Niveau { get; set; }

    public required Effets Effets { get; set; }
}

/// <summary>Une fiche de rune et ses rangs.</summary>
public sealed class FicheRune : FicheElement
{
    public required string Couleur { get; set; }

    public required int PoidsButin { get; set; }

    public bool Rare { get; set; }

    public required List<RangRune> Rangs { get; set; }

    /// <summary>
    /// Starts as an empty list, so a rune without this key gets an empty list, not null.
    /// </summary>
    public List<string> Accepte { get; set; } = new();
}
