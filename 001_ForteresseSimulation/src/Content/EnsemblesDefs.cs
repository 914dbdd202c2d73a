/*
 * Shape of an item set from a rule file: a list of tiers, each pairing a required piece count with
 * required effects.
 */
using System.Collections.Generic;

namespace Forteresse.Simulation.Content;

/// <summary>Un palier d'un ensemble : l'effet est gagne des que les pieces sont portees.</summary>
public sealed class PalierEnsemble
{
    public required int Pieces { get; set; }
    public required Effets Effets { get; set; }
}

/// <summary>Un ensemble d'objets et ses paliers.</summary>
public sealed class FicheEnsemble : FicheElement
{
    public required List<PalierEnsemble> Paliers { get; set; }
}
