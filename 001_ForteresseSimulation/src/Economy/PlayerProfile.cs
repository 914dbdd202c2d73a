/*
 * Holds one player's persistent state as mutable properties with defaults, and is saved whole to
 * JSON and read back through the serializer options that CastleData also uses. Castle records are
 * keyed by castle id and version and are created the first time RecordFor asks for them. Shields
 * map a castle id to an expiry instant, and the caller supplies the clock to compare against.
 * Talents, power talents, spells and passives are kept per hero class in dictionaries keyed by
 * class id, so switching class keeps each class's choices.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// Everything one player owns across sessions.
/// </summary>
public sealed class PlayerProfile
{
    /// <summary>
    /// A new profile starts at 1, and a profile read from JSON keeps the stored value; if the
    /// property is absent from the JSON, the initializer's 1 remains.
    /// </summary>
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// The Rename command replaces this with a trimmed name of 1 to 24 characters that has no
    /// control characters, and also sets it as the author of both castles.
    /// </summary>
    public string Name { get; set; } = "Joueur";

    /// <summary>
    /// The raid currency. Starting stock, a gift.
    /// </summary>
    public int Eclats { get; set; } = 500;

    /// <summary>The hero's career.</summary>
    public LevelTrack Raider { get; set; } = new();

    /// <summary>The architect's career, built the same way.</summary>
    public LevelTrack Architect { get; set; } = new();

    /// <summary>
    /// The castle's own career.
    /// </summary>
    public LevelTrack CastleTrack { get; set; } = new();

    public int EncrageStones { get; set; }

    /// <summary>
    /// Whether the castle's track has already been migrated.
    /// </summary>
    public bool CastleTrackMigrated { get; set; }

    /// <summary>
    /// What he is building. Never raided, never shown to anyone but him.
    /// </summary>
    public CastleData Draft { get; set; }

    /// <summary>
    /// What he has shared, and what others may raid.
    /// </summary>
    public CastleData Published { get; set; }

    /// <summary>
    /// The extractors he owns.
    /// </summary>
    public int Extractors { get; set; }

    /// <summary>
    /// What this castle holds today.
    /// </summary>
    public int PowerStones { get; set; }

    /// <summary>
    /// What the castle has earned in total: what is spent does not lower it.
    /// </summary>
    public int PowerStonesEarned { get; set; }

    /// <summary>Whether the first acceptance has been paid. Once.</summary>
    public bool StarterItemsGranted { get; set; }

    /// <summary>
    /// The hero's crowns.
    /// </summary>
    public int Couronnes { get; set; }

    /// <summary>Whether the hero's first stock has been paid. Once.</summary>
    public bool StarterCrownsGranted { get; set; }

    public int TotalRaids { get; set; }

    public int TotalVictories { get; set; }

    /// <summary>The buildings he owns.</summary>
    public List<OwnedBuilding> Domain { get; set; } = new();

    /// <summary>
    /// A record is kept for the exact castle that was raided: keyed by its id
    /// and its version.
    /// </summary>
    public static string RecordKey(CastleData castle) => $"{castle.Id}@{castle.Version}";

    /// <summary>
    /// A new version of the same castle gets its own entry, so "abc@1" and "abc@2" hold separate
    /// records.
    /// </summary>
    public Dictionary<string, CastleRecord> Records { get; set; } = new();

    /// <summary>
    /// Always returns the instance stored in Records, so changes made to it are kept with the
    /// profile.
    /// </summary>
    public CastleRecord RecordFor(CastleData castle)
    {
        var key = RecordKey(castle);
        // A castle with no record yet gets an empty one stored under its key, so even a lookup
        // that changes nothing adds an entry.
        if (!Records.TryGetValue(key, out var record))
        {
            record = new CastleRecord();
            Records[key] = record;
        }
        return record;
    }

    /// <summary>
    /// Shields by castle id, until a UTC instant: persisted with the profile.
    /// </summary>
    public Dictionary<string, DateTime> ShieldsUntilUtc { get; set; } = new();

    /// <summary>
    /// Whether the castle is still protected at that instant.
    /// </summary>
    public bool IsShielded(string castleId, DateTime nowUtc) =>
        ShieldsUntilUtc.TryGetValue(castleId, out var until) && until > nowUtc;

    /// <summary>
    /// The defenses logged for this player.
    /// </summary>
    public List<DefenseLogEntry> DefenseLog { get; set; } = new();

    /// <summary>
    /// The hero's class; Rempart by default.
    /// </summary>
    public string HeroClass { get; set; } = "rempart";

    /// <summary>
    /// The talents this hero has put points into, per class.
    /// </summary>
    public Dictionary<string, List<string>> HeroTalents { get; set; } = new();

    /// <summary>
    /// Equipped refers to these items by uid, not by reference.
    /// </summary>
    public List<OwnedItem> Inventory { get; set; } = new();

    /// <summary>
    /// Slot id to item uid.
    /// </summary>
    public Dictionary<string, int> Equipped { get; set; } = new();

    public int NextItemUid { get; set; } = 1;

    /// <summary>
    /// Runes by id, with how many of each he holds.
    /// </summary>
    public Dictionary<string, int> RuneStash { get; set; } = new();

    /// <summary>
    /// The power talents this hero has put points into, per class.
    /// </summary>
    public Dictionary<string, List<string>> PowerTalents { get; set; } = new();

    /// <summary>What the hero's spell slots cast, per class.</summary>
    public Dictionary<string, List<string>> Spells { get; set; } = new();

    /// <summary>And its one passive, by class.</summary>
    public Dictionary<string, string> Passives { get; set; } = new();

    /// <summary>What the raider looks like.</summary>
    public Dictionary<string, string> RaiderAppearance { get; set; } = new();

    /// <summary>The cosmetics he owns.</summary>
    public List<string> OwnedCosmetics { get; set; } = new();

    /// <summary>
    /// Draft and Published are written inline with the profile, in the same format the castles use.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, CastleData.SerializerOptions);

    /// <summary>
    /// The JSON literal null deserializes to null and falls back to a fresh profile with every
    /// default; malformed JSON makes JsonSerializer throw a JsonException instead.
    /// </summary>
    public static PlayerProfile FromJson(string json)
    {
        var p = JsonSerializer.Deserialize<PlayerProfile>(json, CastleData.SerializerOptions) ?? new PlayerProfile();
        // A save written by another version may name what the content no longer has.
        foreach (var castle in new[] { p.Draft, p.Published })
            if (castle is not null) CastleModifiers.DropUnknown(castle, p.EncrageStones);
        Forge.NormalizeSockets(p);
        return p;
    }
}
