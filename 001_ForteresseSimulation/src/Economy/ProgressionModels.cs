/*
 * Defines the stored records behind the profile's progression: the visit log, owned buildings,
 * armory items with their own upgrades and runes, and the player's history against each castle.
 * The rules code fills these; they hold data and almost no logic.
 */
using System;
using System.Collections.Generic;

namespace Forteresse.Simulation.Economy;

/// <summary>One visit to the player's published castle: who came, and what was lost and earned.</summary>
public sealed class DefenseLogEntry
{
    /// <summary>
    /// Set by the visit simulation to the visitor's name followed by the bot's profile name in
    /// parentheses.
    /// </summary>
    public string Attacker { get; set; } = "";
    public DateTime Utc { get; set; }
    public int AttackerLevel { get; set; }
    /// <summary>
    /// True when the visitor lost, which means the castle held.
    /// </summary>
    public bool Defended { get; set; }
    public int RoomsReached { get; set; }
    /// <summary>
    /// The Eclats taken from the profile's stock, apart from the domain pillage below.
    /// </summary>
    public int EclatsLost { get; set; }
    /// <summary>
    /// Paid whether or not the castle held; the rules set different amounts for a held and a lost
    /// defense.
    /// </summary>
    public int EclatsEarned { get; set; }
    public int RenownEarned { get; set; }
    public int EssenceEarned { get; set; }

    /// <summary>Eclats pillaged from the domain.</summary>
    public int DomainEclatsLost { get; set; }
    /// <summary>Essence pillaged from the domain.</summary>
    public int DomainEssenceLost { get; set; }

    /// <summary>The rating change this visit made.</summary>
    public int RatingDelta { get; set; }
}

/// <summary>
/// A building the player owns, with the yield it has stored.
/// </summary>
public sealed class OwnedBuilding
{
    public string Id { get; set; } = "";
    public int Level { get; set; } = 1;
    /// <summary>
    /// The yield stored since the current production cycle started at SinceUtc.
    /// </summary>
    public int Stored { get; set; }
    /// <summary>When the current production cycle started.</summary>
    public DateTime SinceUtc { get; set; }
}

/// <summary>
/// An item in the armory - its IDENTITY for as long as you keep it. Upgrades,
/// mastery and runes live on this instance, not on a shared list of names,
/// so a given sword carries its own history.
/// </summary>
public sealed class OwnedItem
{
    /// <summary>
    /// Tells apart two copies of the same ItemId, each with its own upgrades, mastery and runes.
    /// </summary>
    public int Uid { get; set; }
    public string ItemId { get; set; } = "";
    public DateTime ObtainedUtc { get; set; }

    /// <summary>Seen in the armory - new items are marked until you browse it.</summary>
    public bool Seen { get; set; }

    /// <summary>Applied upgrades on THIS instance.</summary>
    public int Upgrade { get; set; }

    /// <summary>MASTERY level of this instance.</summary>
    public int Level { get; set; }

    /// <summary>
    /// SocketColors and Runes are indexed by socket, and either list may be shorter than Sockets.
    /// </summary>
    public int Sockets { get; set; } = 1;
    public List<string> SocketColors { get; set; } = new();
    public List<string> Runes { get; set; } = new(); // rune id per socket; "" is an empty socket
    /// <summary>
    /// A socket outside the list returns "", the same value as an empty socket, so callers cannot
    /// tell the two apart.
    /// </summary>
    public string RuneAt(int socket) => socket >= 0 && socket < Runes.Count ? Runes[socket] : "";
    public string SocketColorAt(int socket) => socket >= 0 && socket < SocketColors.Count ? SocketColors[socket] : "";
}

/// <summary>
/// The player's history against one castle: attempts, victories and best time.
/// </summary>
public sealed class CastleRecord
{
    /// <summary>
    /// ApplyRaid adds one on every raid, won or lost, so this also counts defeats.
    /// </summary>
    public int Attempts { get; set; }
    public int Victories { get; set; }

    /// <summary>
    /// The RECORD, and it IS a speed record: the lowest tick count of a victory
    /// in this castle. 0 = never beaten.
    /// </summary>
    public int BestTicks { get; set; }
}
