/*
 * The saved castle: identity, level, entrance, rooms and the castle-wide choices (guardian,
 * talents, engravings, customization, appearance). ToJson and FromJson go through
 * SerializerOptions, which profiles and replays share. Every read of a castle lifts legacy
 * layouts through CastleMigration, except while ContentLoader reads the game data
 * (ReadingContent), whose castles must already be current and are checked as they stand. Clone
 * copies every nested list, so a copy shares nothing with its source.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Online;

namespace Forteresse.Simulation.Castle;

/// <summary>Un château : son plan et ses choix, tel qu'on l'enregistre.</summary>
public sealed class CastleData : IJsonOnDeserialized
{
    /// <summary>Vrai pendant la lecture du contenu du jeu : les châteaux lus ne sont pas migrés.</summary>
    [ThreadStatic] public static bool ReadingContent;

    /// <summary>Les réglages JSON des châteaux, des profils et des replays.</summary>
    public static readonly JsonSerializerOptions SerializerOptions = OnlineJson.Configure(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Format du fichier ; 4 : salles hexagonales, éléments posés librement.</summary>
    [JsonPropertyName("versionFormat")] public int FormatVersion { get; set; } = 4;

    /// <summary>Identifiant du château, unique ; tiré au hasard à la création.</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("nom")] public string Name { get; set; } = "";

    [JsonPropertyName("auteur")] public string Author { get; set; } = "";

    [JsonPropertyName("niveau")] public int Level { get; set; } = 1;

    /// <summary>Version publiée ; 0 tant que le château n'a jamais été publié.</summary>
    [JsonPropertyName("version")] public int Version { get; set; }

    /// <summary>Le biome du château : celui du contenu, la forge.</summary>
    [JsonPropertyName("biome")] public string Biome { get; set; } = "forge";

    /// <summary>L'entrée ; absente, le château n'est pas valide.</summary>
    [JsonPropertyName("entree")] public EntranceData? Entrance { get; set; }

    /// <summary>Les salles, la salle de sortie en dernier.</summary>
    [JsonPropertyName("salles")] public List<RoomData> Rooms { get; set; } = [];

    /// <summary>Le boss choisi comme Gardien ; absent : celui du contenu.</summary>
    [JsonPropertyName("gardien")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Guardian { get; set; }

    /// <summary>Comportement du Gardien ; absent : il garde.</summary>
    [JsonPropertyName("comportementGardien")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public MonsterBehavior? GuardianBehavior { get; set; }

    /// <summary>Rayon de garde du Gardien, en cases ; absent : celui des règles.</summary>
    [JsonPropertyName("rayonGardeGardien")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? GuardianGuardRadius { get; set; }

    /// <summary>Les talents de château appris.</summary>
    [JsonPropertyName("talents")] public List<string> Talents { get; set; } = [];

    /// <summary>Les talents d'encrage appris.</summary>
    [JsonPropertyName("encrage")] public List<string> Encrage { get; set; } = [];

    /// <summary>Les variantes choisies, par cible de personnalisation.</summary>
    [JsonPropertyName("personnalisation")] public Dictionary<string, List<string>> Customization { get; set; } = [];

    /// <summary>Les cosmétiques portés, par catégorie.</summary>
    [JsonPropertyName("apparence")] public Dictionary<string, string> Appearance { get; set; } = [];

    [JsonIgnore] public int RoomCount => Rooms.Count;

    /// <summary>La salle de sortie, la dernière ; -1 sans salle.</summary>
    [JsonIgnore] public int ExitRoomIndex => Rooms.Count - 1;

    /// <summary>L'entrée, ou une entrée par défaut (non enregistrée) quand il n'y en a pas.</summary>
    [JsonIgnore] public EntranceData EntranceOrDefault => Entrance ?? new EntranceData();

    [JsonIgnore] public MonsterBehavior GuardianBehaviorOrDefault => GuardianBehavior ?? MonsterBehavior.Guard;

    /// <summary>Un château vide : le plan du château de départ, sans rien dedans.</summary>
    public static CastleData CreateEmpty(string name, string author)
    {
        var castle = CastleLibrary.StarterDraft(author);
        castle.Name = name;
        foreach (var room in castle.Rooms)
        {
            room.Elements.Clear();
            room.Events.Clear();
            room.GuardianPost = null;
        }
        return castle;
    }

    /// <summary>Retire les événements de toutes les salles.</summary>
    public void ClearEvents()
    {
        foreach (var room in Rooms) room.Events.Clear();
    }

    /// <summary>Recopie profonde.</summary>
    public CastleData Clone()
    {
        var copy = (CastleData)MemberwiseClone();
        copy.Entrance = Entrance?.Clone();
        copy.Rooms = Rooms.Select(r => r.Clone()).ToList();
        copy.Talents = [.. Talents];
        copy.Encrage = [.. Encrage];
        copy.Customization = Customization.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        copy.Appearance = new Dictionary<string, string>(Appearance);
        return copy;
    }

    public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);

    /// <summary>Lit un château ; un JSON invalide lève <see cref="JsonException"/>, un <c>null</c>
    /// <see cref="InvalidDataException"/>.</summary>
    public static CastleData FromJson(string json) =>
        JsonSerializer.Deserialize<CastleData>(json, SerializerOptions)
        ?? throw new InvalidDataException("Le fichier ne contient pas de château.");

    /// <summary>
    /// Runs after every read of a castle, wherever it is nested (profiles, replays, server
    /// messages). Rooms with no cell at all come from the square-room format; elements or posts
    /// that still carry q, r or direction come from the cell format. Both are lifted to the
    /// current format. Content castles are left as read, so the loader can refuse them.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        if (ReadingContent) return;
        var legacy = false;
        if (Rooms.Count > 0 && Rooms.All(r => r.Q is null && r.R is null))
        {
            CastleMigration.FromSquareRooms(this);
            legacy = true;
        }
        if (Rooms.Any(r => r.Elements.Any(e => e.LegacyQ is not null || e.LegacyR is not null || e.LegacyDir is not null)
                           || r.GuardianPost is { LegacyQ: not null } or { LegacyR: not null }))
        {
            CastleMigration.FromCells(this);
            legacy = true;
        }
        if (legacy) FormatVersion = 4;
    }
}
