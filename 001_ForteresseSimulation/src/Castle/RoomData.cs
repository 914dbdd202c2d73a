/*
 * One saved room: its cell on the castle grid, its type and turn, and what it holds (elements,
 * the guardian post, room events). Elements are placed in the room's own unturned frame. Also
 * RoomContent, one room's content as the server hands out a concealed room during a raid.
 */
using System.Text.Json.Serialization;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>Une salle du château.</summary>
public sealed class RoomData
{
    /// <summary>Case de la salle sur la grille des salles ; absente : salle sans place.</summary>
    [JsonPropertyName("q")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Q { get; set; }

    /// <inheritdoc cref="Q"/>
    [JsonPropertyName("r")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? R { get; set; }

    /// <summary>La case <c>(Q,R)</c> ; une coordonnée absente se lit 0.</summary>
    [JsonIgnore]
    public Hex Position { get => new(Q ?? 0, R ?? 0); set { Q = value.Q; R = value.R; } }

    /// <summary>Identifiant du type de salle.</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "salle";

    /// <summary>Rotation en sixièmes de tour.</summary>
    [JsonPropertyName("rotation")] public int Rotation { get; set; }

    [JsonPropertyName("elements")] public List<PlacedElement> Elements { get; set; } = [];

    /// <summary>Position du Gardien (salle de sortie) ; absente : celle du type de salle.</summary>
    [JsonPropertyName("posteGardien")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GuardianPost? GuardianPost { get; set; }

    /// <summary>Les événements de la salle.</summary>
    [JsonPropertyName("evenements")] public List<CastleEvent> Events { get; set; } = [];

    /// <summary>Recopie profonde.</summary>
    public RoomData Clone()
    {
        var copy = (RoomData)MemberwiseClone();
        copy.Elements = Elements.Select(e => e.Clone()).ToList();
        copy.GuardianPost = GuardianPost?.Clone();
        copy.Events = Events.Select(e => e.Clone()).ToList();
        return copy;
    }

    /// <summary>L'élément posé sous ce point de la salle (le plus proche, à une emprise près), ou null.</summary>
    public PlacedElement? At(FixVec2 local)
    {
        var reach = CastleRules.FootprintRadius * CastleRules.FootprintRadius;
        PlacedElement? best = null;
        foreach (var e in Elements)
        {
            var d = FixVec2.DistanceSquared(e.Pos, local);
            if (d <= reach && (best is null || d < FixVec2.DistanceSquared(best.Pos, local))) best = e;
        }
        return best;
    }

    /// <summary>
    /// Gives each room without a cell the first free cell of a line from the origin towards the
    /// south-east, in list order, so consecutive rooms stand side by side.
    /// </summary>
    public static void PlaceUnplaced(List<RoomData> rooms)
    {
        var taken = rooms.Where(r => r.Q is not null && r.R is not null).Select(r => r.Position).ToHashSet();
        var next = Hex.Zero;
        foreach (var room in rooms.Where(r => r.Q is null || r.R is null))
        {
            while (!taken.Add(next)) next = next.Neighbor(Side.SouthEast);
            room.Position = next;
        }
    }
}

/// <summary>Le contenu d'une salle cachée, tel que le serveur le remet pendant un raid.</summary>
public sealed class RoomContent
{
    public int Room { get; set; }
    public List<PlacedElement> Elements { get; set; } = [];
    public List<CastleEvent> Events { get; set; } = [];
    /// <summary>Réglages du Gardien : seulement pour la salle de sortie.</summary>
    public MonsterBehavior? GuardianBehavior { get; set; }
    public int? GuardianGuardRadius { get; set; }
}
