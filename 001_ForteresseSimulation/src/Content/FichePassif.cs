/*
 * Shape of one class passive from a spells file. Id, Nom, Niveau and Effets are required, and
 * Description defaults to empty.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Un passif de classe d'une fiche de sorts.
/// </summary>
public sealed class FichePassif
{
    public required string Id { get; set; }

    public required string Nom { get; set; }

    public string Description { get; set; } = "";

    public required int Niveau { get; set; }

    public required Effets Effets { get; set; }
}
