/*
 * Describes campaigns as immutable records made of ordered castle chapters, played from one of two
 * sides. A genre is a plain string, and three built-in values have constants, a catalog order and
 * display names. IsCampaignFile checks the path prefix ordinally and case-sensitively, so
 * "Campagnes/x" or a path with backslashes is not treated as campaign content.
 */
using System;
using System.Collections.Generic;

namespace Forteresse.Simulation.Content;

/// <summary>One castle's place in a campaign: its order, what it teaches.</summary>
public sealed record CampaignChapter(string CastleId, string Title, string Description);

/// <summary>
/// A campaign made of castles. Three built-in genres:
///
///   tutoriel      the game teaching itself
///   roguelike     an adventure played piece by piece
///   tower-defense an adventure fought in waves
///
/// Only the lookup lives here; reading the files is the game's business.
/// </summary>
public sealed record CampaignDef(
    string Id,
    string Name,
    string Description,
    CampaignSide Side,
    string Genre,
    bool Available,
    int Order,
    IReadOnlyList<CampaignChapter> Chapters)
{
    /// <summary>
    /// These are the genre strings as stored; GenreName turns each into its display name.
    /// </summary>
    public const string Tutorial = "tutoriel";
    public const string Roguelike = "roguelike";
    public const string TowerDefense = "tower-defense";

    /// <summary>
    /// The built-in genres, and the order the catalog lists them in. A file
    /// of another genre still loads as one.
    /// </summary>
    public static readonly string[] Genres = [Tutorial, Roguelike, TowerDefense];

    /// <summary>
    /// Whether a file lives in the campaign folder. A file outside it is not
    /// campaign content.
    /// </summary>
    public static bool IsCampaignFile(string path) =>
        path.StartsWith("campagnes/", StringComparison.Ordinal);

    /// <summary>
    /// A genre outside the three built-in ones is shown as its raw id, so "puzzle" displays as
    /// "puzzle".
    /// </summary>
    public string GenreName => Genre switch
    {
        Tutorial => "Tutoriel",
        Roguelike => "Aventure roguelike",
        TowerDefense => "Aventure tower defense",
        _ => Genre,
    };
}
