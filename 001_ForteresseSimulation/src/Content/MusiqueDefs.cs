/*
 * Holds which music plays on each screen and removes sound keys from a rule file's JSON text.
 * WithoutSounds parses leniently, drops the matiere, musique and sons keys from the top-level
 * object only, and writes the rest back in compact form, so comments and formatting are lost. A
 * top level that is not an object comes back re-serialized but otherwise unchanged.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Quelle partition joue selon l'écran.
/// </summary>
public sealed class MusicRules
{
    public string? Menu { get; init; } = "menu";

    public string? Raid { get; init; } = "pillage";

    public string? MiniBoss { get; init; } = "mini-boss";

    public string? Boss { get; init; } = "boss";
}

/// <summary>
/// Repère le fichier des musiques et retire d'un texte JSON les clés de sons.
/// </summary>
internal static class SoundSettings
{
    public const string MusicFile = "regles/musiques.json";

    /// <summary>
    /// Exact, case-sensitive match on the whole path, so a different separator or letter case does
    /// not count as the music file.
    /// </summary>
    public static bool IsSoundFile(string path) => path == MusicFile;

    public static string WithoutSounds(string text)
    {
        try
        {
            var parsed = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            if (parsed is JsonObject top)
            {
                foreach (var key in Keys)
                {
                    // Remove does nothing for a key that is absent, so files without sound
                    // settings pass through without error.
                    top.Remove(key);
                }
            }
            return parsed?.ToJsonString() ?? "";
        }
        catch (JsonException)
        {
            return text;  // texte invalide : rendu tel quel
        }
    }

    private static readonly string[] Keys = ["matiere", "musique", "sons"];
}
