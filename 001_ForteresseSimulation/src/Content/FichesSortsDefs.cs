/*
 * Top-level shapes of two per-class rule files. One holds the class's spell and passive tables
 * with starting choices given as strings; the other holds the power tree with caps, branches and
 * talents. Every member is required, so a missing key fails deserialization instead of giving an
 * empty list.
 */
using System.Collections.Generic;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Une fiche de sorts : les sorts et passifs d'une classe.
/// </summary>
public sealed class FicheSorts : FichierContenu
{
    public required string Classe { get; set; }

    public required List<string> SortsDeDepart { get; set; }

    public required string PassifDeDepart { get; set; }

    public required List<FicheSort> Sorts { get; set; }

    public required List<FichePassif> Passifs { get; set; }
}

/// <summary>
/// L'arbre de pouvoir d'une classe : plafonds, branches et talents.
/// </summary>
public sealed class FicheArbrePouvoir : FichierContenu
{
    public required string Classe { get; set; }

    public required Plafonds PlafondsPourcent { get; set; }

    public required List<BrancheTalents> Branches { get; set; }

    public required List<FicheTalent> Talents { get; set; }
}
