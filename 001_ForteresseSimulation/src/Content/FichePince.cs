/*
 * Shape of one pince entry: a name, loot and chest bonuses in percent, and an optional description
 * that defaults to empty.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Une fiche de pince : bonus de butin et de coffres.
/// </summary>
public sealed class FichePince
{
    public required string Nom { get; set; }

    public required int ButinPourcent { get; set; }

    public required int CoffresPourcent { get; set; }

    public string Description { get; set; } = "";
}
