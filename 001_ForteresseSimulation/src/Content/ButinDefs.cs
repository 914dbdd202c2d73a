/*
 * Typed shape of the loot rules file: drop chances in percent, the guardian's item count, level
 * offsets for items, a pickup radius and rare-rank points per source. Every member is required, so
 * a file missing any of them fails to deserialize.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// regles/butin.json : qui lâche un objet et lequel.
/// </summary>
public sealed class Butin
{
    public required int MonstrePourcent
    {
        get;
        set;
    }

    public required int ObjetsDuGardien
    {
        get;
        set;
    }

    public required int PiegePourcent
    {
        get;
        set;
    }

    public required int GemmePourcent { get; set; }
    public required int NiveauxAuDessusDuHeros { get; set; }
    public required int EcartDeNiveauDesObjets { get; set; }
    /// <summary>
    /// Decimal keeps the written value exactly, and no conversion to simulation units happens here.
    /// </summary>
    public required decimal RayonDeRamassage { get; set; }
    public required BonusRarete BonusRaretePourcent { get; set; }
}

/// <summary>butin.bonus-rarete : points d'un rang rare, par source.</summary>
public sealed class BonusRarete
{
    public required int Monstre { get; set; }
    public required int Piege { get; set; }
    public required int Gardien { get; set; }
}
