/*
 * Room events of the dungeon mode: a trigger (entree on entry, delai seconds after entry, mort
 * after that many deaths in the room, pv below that percentage of the hero's HP) and an action
 * (invocation of monsters, verrouillage of the doors for a duration, alerte of the room). The
 * raid fires them (RaidSimulation.Fire); CastleEvents prices them from the event rules of the
 * content and checks their values against the ranges those rules give.
 */
using System.Text.Json.Serialization;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Castle;

/// <summary>Un événement de salle : un déclencheur et une action.</summary>
public sealed class CastleEvent
{
    /// <summary>« entree », « delai », « mort » ou « pv ».</summary>
    [JsonPropertyName("declencheur")] public string Trigger { get; set; } = "";

    /// <summary>Valeur du déclencheur : secondes, morts ou pourcentage de PV.</summary>
    [JsonPropertyName("valeur")] public int Value { get; set; }

    /// <summary>« invocation », « verrouillage » ou « alerte ».</summary>
    [JsonPropertyName("action")] public string Action { get; set; } = "";

    /// <summary>Le monstre invoqué, par identifiant.</summary>
    [JsonPropertyName("monstre")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Monster { get; set; }

    /// <summary>Nombre de monstres invoqués.</summary>
    [JsonPropertyName("nombre")] public int Count { get; set; }

    /// <summary>Durée du verrouillage, en secondes.</summary>
    [JsonPropertyName("duree")] public int Duration { get; set; }

    public CastleEvent Clone() => (CastleEvent)MemberwiseClone();
}

/// <summary>Prix et règles des événements de salle.</summary>
public static class CastleEvents
{
    /// <summary>Le monstre qu'invoque l'événement, ou null si son identifiant n'en désigne aucun.</summary>
    public static ElementKind? SummonedKind(CastleEvent e) =>
        e.Monster is { } id && ElementIds.TryParse(id, out var kind) && ContentDb.Monsters.ContainsKey(kind) ? kind : null;

    /// <summary>Le coût en BM de tous les événements du château.</summary>
    public static int TotalCost(CastleData castle) =>
        castle.Rooms.Sum(r => r.Events.Sum(e => GameContent.Current.Build.Events.Cost(e.Action)));

    /// <summary>Les événements en trop, et ceux dont le déclencheur ou l'action sort des règles.</summary>
    public static List<RuleIssue> Validate(CastleData castle, bool checkUnlocks)
    {
        var rules = GameContent.Current.Build.Events;
        var issues = new List<RuleIssue>();
        var total = castle.Rooms.Sum(r => r.Events.Count);
        if (total > rules.MaxPerCastle)
            issues.Add(new RuleIssue(-1, $"{total} événements : {rules.MaxPerCastle} au plus par château."));
        for (var r = 0; r < castle.RoomCount; r++)
        {
            var events = castle.Rooms[r].Events;
            if (events.Count > rules.MaxPerRoom)
                issues.Add(new RuleIssue(r, $"{events.Count} événements : {rules.MaxPerRoom} au plus par salle."));
            foreach (var e in events)
                if ((TriggerIssue(e, rules) ?? ActionIssue(castle, e, rules, checkUnlocks)) is { } issue)
                    issues.Add(new RuleIssue(r, $"événement : {issue}."));
        }
        return issues;
    }

    static string? TriggerIssue(CastleEvent e, EventRules rules) => e.Trigger switch
    {
        "entree" => null,
        "delai" => Range("délai", e.Value, rules.DelayMinSeconds, rules.DelayMaxSeconds, " s"),
        "mort" => Range("nombre de morts", e.Value, rules.DeathsMin, rules.DeathsMax, ""),
        "pv" => Range("seuil de PV", e.Value, rules.HpMinPercent, rules.HpMaxPercent, " %"),
        _ => $"déclencheur « {e.Trigger} » inconnu (entree, delai, mort ou pv)",
    };

    static string? ActionIssue(CastleData castle, CastleEvent e, EventRules rules, bool checkUnlocks)
    {
        switch (e.Action)
        {
            case "alerte":
                return null;
            case "verrouillage":
                return Range("durée du verrouillage", e.Duration, rules.LockMinSeconds, rules.LockMaxSeconds, " s");
            case "invocation":
                if (SummonedKind(e) is not { } kind) return $"monstre « {e.Monster} » inconnu";
                if (checkUnlocks && ContentDb.UnlockLevel(kind) > castle.Level)
                    return $"{ContentDb.Get(kind).Name} se débloque au niveau {ContentDb.UnlockLevel(kind)} du château";
                return Range("nombre d'invocations", e.Count, 1, rules.MaxSummons, "");
            default:
                return $"action « {e.Action} » inconnue (invocation, verrouillage ou alerte)";
        }
    }

    static string? Range(string what, int value, int min, int max, string unit) =>
        value < min || value > max ? $"{what} {value}{unit} hors de la fourchette {min}–{max}{unit}" : null;
}
