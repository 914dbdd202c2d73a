using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Economy;

/// <summary>Source et contenu d'un gain de butin pour l'affichage du rapport : <see cref="Item"/> porte
/// les gains de sacoche, <see cref="Rune"/> une rune obtenue, <see cref="Extractor"/> un gain
/// d'extracteur.</summary>
public sealed record LootGain(int Index, LootSource Source, ItemGain? Item, RuneDef? Rune, bool Extractor = false);
