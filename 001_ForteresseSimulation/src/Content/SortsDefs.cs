/*
 * Row shapes for a spell table. FicheSort is one spell as written in a file, with times and
 * distances as decimals, and RenfortSort holds the percentage bonuses of a reinforcing spell. Only
 * Id, Nom, Niveau, Comportement and Recharge are required. Every other number is zero when absent,
 * except VitesseDeplacementPourcent, which stays 100.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>renfort-sort : bonus accordés par un sort de renfort.</summary>
public sealed class RenfortSort
{
    public int DegatsPourcent { get; set; }

    public int ReductionDegatsPourcent { get; set; }

    public int VitessePourcent { get; set; }
}

/// <summary>
/// Une ligne du tableau des sorts d'une fiche de sorts.
/// </summary>
public sealed class FicheSort
{
    public required string Id { get; set; }

    public required string Nom { get; set; }

    public required int Niveau { get; set; }

    public string Description { get; set; } = "";

    /// <summary>
    /// The behaviour as text; Spells.Ids lists the names that map to a SpellBehavior.
    /// </summary>
    public required string Comportement { get; set; }

    public int VitesseDeplacementPourcent { get; set; } = 100;

    public required decimal Recharge { get; set; }

    public int Cout { get; set; }
    public int Gain { get; set; }
    public int Degats { get; set; }
    public decimal Duree { get; set; }
    public decimal Intervalle { get; set; }
    public decimal Rayon { get; set; }
    public decimal Portee { get; set; }
    public decimal Angle { get; set; }
    public decimal Vitesse { get; set; }
    public decimal Etourdissement { get; set; }
    public int SoinPourcent { get; set; }
    public RenfortSort Renfort { get; set; }
}
