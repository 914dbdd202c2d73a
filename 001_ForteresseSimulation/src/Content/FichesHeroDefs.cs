/*
 * Names the materials a hit can strike and checks material names. A hero's impact cue for a
 * material falls back to the cue of the default material.
 */
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>Noms des matières frappées.</summary>
public static class Materials
{
    public const string Default = "chair";

    /// <summary>Vrai pour un nom fait de minuscules, chiffres et tirets.</summary>
    public static bool IsValidName(string name)
        => !string.IsNullOrEmpty(name) && name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}

/// <summary>Sons d'impact d'un heros, par matiere.</summary>
public sealed class HeroSoundDef
{
    /// <summary>
    /// A shared instance with no impacts, so Impact on it returns null for every material.
    /// </summary>
    public static readonly HeroSoundDef None = new();

    /// <summary>
    /// Two lookups: first the material itself, then Default. With a cue only for "chair",
    /// Impact("pierre") returns that cue, and with no "chair" entry it returns null.
    /// </summary>
    public string Impact(string material) => Impacts.TryGetValue(material, out var cue) ? cue : Impacts.TryGetValue(Materials.Default, out cue) ? cue : null;

    public IReadOnlyDictionary<string, string> Impacts { get; init; } = new Dictionary<string, string>();
}
