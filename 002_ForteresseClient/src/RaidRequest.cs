/*
 * Defines the data that starts a raid. A RaidTarget pairs a castle with its defender, an origin
 * label, a pitch line and an optional ladder entry. It is built either from a tutorial library
 * castle or from a ladder entry. A RaidRequest then carries the chosen castle along with the hero,
 * seed, purpose and extras in init-only properties.
 */
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Forteresse.Simulation.Replay;
using Godot;

namespace Forteresse.Client;

// A castle that can be raided: its defender, where it comes from, the line that presents it and,
// for ladder castles, the ladder entry.
public sealed record RaidTarget(
    Forteresse.Simulation.Castle.CastleData Castle,
    Forteresse.Simulation.Castle.NpcDefender Defender,
    string Origin,
    string Pitch,
    LadderEntry? Ranked = null)
{
    // Tutorial castles make up the campaign.
    public bool IsCampaign => Origin == "Tutoriel";

    /// <summary>
    /// Uses the origin "Tutoriel", so IsCampaign is true and Ranked stays null.
    /// </summary>
    public static RaidTarget Training(Forteresse.Simulation.Castle.LibraryCastle c) =>
        new(c.Castle, c.Defender, "Tutoriel", c.Pitch);

    /// <summary>
    /// The defender takes the author's name, the castle level and a fixed 1500. The Friend flag
    /// picks both the origin label and the pitch, and the entry is kept in Ranked.
    /// </summary>
    public static RaidTarget FromLadder(LadderEntry e) => new(
        e.Castle,
        new Forteresse.Simulation.Castle.NpcDefender(e.Summary.Author, e.Castle.Level, 1500),
        e.Friend ? "Classé · ami" : "Classé",
        e.Friend
            ? $"Château de votre ami {e.Summary.Author}."
            : $"Château de {e.Summary.Author}.",
        e);
}

// Everything a raid needs to start: the castle, the hero, the seed and the purpose, plus the
// optional defender, bot, replay, ticket and the screen to return to afterwards.
public sealed class RaidRequest
{
    public Forteresse.Simulation.Castle.CastleData Castle { get; init; }
    public HeroLoadout Hero { get; init; }
    public ulong Seed { get; init; }
    public RaidPurpose Purpose { get; init; }
    public Forteresse.Simulation.Castle.NpcDefender Defender { get; init; }
    public BotProfile Bot { get; init; }
    public RaidReplay Replay { get; init; }
    /// <summary>Le fichier du replay regardé : il n'est pas enregistré une seconde fois.</summary>
    public string ReplayPath { get; init; }
    public Screen ReturnTo { get; init; }
    public RaidTicket Ticket { get; init; }
    public bool ShowVision { get; init; }
    /// <summary>
    /// Defaults to 1 when the initializer omits it; every other property falls back to its type's
    /// default.
    /// </summary>
    public int HeroLevel { get; init; } = 1;
}
