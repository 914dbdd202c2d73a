/*
 * Typed shape of the progression rules file: level cap, growth per level, the two ends of the XP
 * curve, and the power-stone settings with reinforcement costs and the Percage list. Every member
 * is required, so System.Text.Json throws a JsonException when a key is missing instead of leaving
 * a zero.
 */
using System.Collections.Generic;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>regles/progression.json.</summary>
public sealed class ReglesProgression : FichierContenu
{
    public required int NiveauMax { get; set; }
    public required int CroissanceParNiveauPourcent { get; set; }
    public required XpParNiveau XpParNiveau { get; set; }
    public required int NiveauxAuDessusDansLaListe { get; set; }
    public required PierresDePouvoir PierresDePouvoir { get; set; }
}

/// <summary>La courbe <c>xp.niveau</c>.</summary>
public sealed class XpParNiveau
{
    public required int Premier { get; set; }
    public required int Dernier { get; set; }
}

/// <summary>Le renforcement des pierres de pouvoir : coûts et bonus par niveau.</summary>
public sealed class Renforcement
{
    /// <summary>
    /// Read as written: neither the length nor the values of this list are checked here.
    /// </summary>
    public required List<int> Couts { get; set; }
    public required int BonusPourcentParNiveau { get; set; }
}

/// <summary>Les pierres de pouvoir.</summary>
public sealed class PierresDePouvoir
{
    public required int NiveauArbre { get; set; }
    public required Renforcement Renforcement { get; set; }
    public required List<int> Percage { get; set; }
}
