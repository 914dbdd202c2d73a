namespace Forteresse.Simulation.Content;

using System.Collections.Generic;
using System.Linq;

/// <summary>Une gemme : son identifiant, sa couleur, son rang, le niveau requis pour la
/// porter, et ses modificateurs.</summary>
public sealed record RuneDef(string Id, string Name, string ColorId, string ColorName, string Color, bool Rare,
    int Rank, int RequiredLevel, int TopLevel, Modifiers Mods);

/// <summary>Une couleur de gemme : ses rangs (<b>Ranks</b>), son poids au tirage
/// (<b>DropWeight</b>) et les couleurs qu'elle accepte (<b>Accepts</b>).
/// </summary>
public sealed record RuneColorDef(
    string Id,
    string Name,
    string Color,
    string Description,
    int DropWeight,
    bool Rare,
    IReadOnlyList<RuneDef> Ranks,
    IReadOnlyList<string> Accepts)
{
    /// <summary>Une gemme de cette couleur se pose-t-elle ici ? Pareille, ou permise par le contenu
    /// (<b>Accepts</b>).</summary>
    public bool Fits(string gemColor) => gemColor == Id || Accepts.Contains(gemColor);
}
