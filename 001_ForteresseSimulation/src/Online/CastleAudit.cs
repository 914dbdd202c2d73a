/*
 * Decides whether a castle sent by a client is accepted. Check first collects findings from
 * Tampering. Only when that list is empty does it run CastleRules.Validate and turn its issues
 * into strings, so the two lists are never both non-empty. Tampering compares castle-wide fields
 * with the current GameContent and with the level cap, encrage stones and owned buildings the
 * server holds. It then walks every room and element, and finally the talents, customizations and
 * appearance. Findings are French message strings, and an empty tampering list means the castle is
 * consistent.
 */
using System.Linq;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;

namespace Forteresse.Simulation.Online;

/// <summary>
/// The verification the server runs on each castle it receives: the server trusts no client. The
/// <see cref="Tampering"/> findings carry what the client would not have allowed to happen.
/// </summary>
public static class CastleAudit
{
    /// <summary>The longest castle name accepted, in UTF-16 code units.</summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// Runs the whole audit: whether the castle could be tampered with, and — when it is consistent — the ordinary
    /// castle rules. <paramref name="levelCap"/> is the level earned by the player's domain, as stored by the
    /// server. <paramref name="encrageStones"/> is the number of encrage stones this castle has been awarded.
    /// <paramref name="ownedBuildings"/> is the set of domain buildings this player has built on the server; when
    /// given, a production building in the castle must be among them.
    /// </summary>
    public static CastleAuditResult Check(CastleData castle, int levelCap, int encrageStones = 0,
        IReadOnlyCollection<string>? ownedBuildings = null)
    {
        var tampering = Tampering(castle, levelCap, encrageStones, ownedBuildings);
        var ruleIssues = tampering.Count > 0
            ? new List<string>()
            : CastleRules.Validate(castle, true).Select(i => i.ToString()).ToList();

        return new CastleAuditResult(tampering, ruleIssues);
    }

    /// <summary>
    /// The findings that could only come from hand-built data: room events, content the client does not know,
    /// elements placed where it may not, an encrage path spent past what the server recorded, or guard radii out
    /// of range.
    /// </summary>
    public static List<string> Tampering(CastleData castle, int levelCap, int encrageStones = 0,
        IReadOnlyCollection<string>? ownedBuildings = null)
    {
        // Read once, so every check below uses the same content object.
        var content = GameContent.Current;
        var found = new List<string>();

        // Any other format version is reported, but the audit goes on checking the same fields.
        if (castle.FormatVersion != 4)
        {
            found.Add($"format de château {castle.FormatVersion} (attendu : {4}).");
        }

        // A null name counts as empty, so it passes this length check.
        if ((castle.Name ?? "").Length > MaxNameLength)
        {
            found.Add($"nom de plus de {MaxNameLength} caractères.");
        }

        // The upper bound comes from the server's level cap, never from the castle itself. The
        // lower bound is 1, so level 0 is reported.
        var maxLevel = CastleRules.MaxCastleLevel(levelCap);
        if (castle.Level < 1 || castle.Level > maxLevel)
        {
            found.Add($"niveau {castle.Level} : l'essence enregistrée par le serveur plafonne le niveau du château à {maxLevel}.");
        }

        // Distinct reports an unknown talent id once, even when the path lists it several times.
        foreach (var id in castle.Encrage.Where(id => content.CastleEncrage.Get(id) is null).Distinct())
        {
            found.Add($"talent d'encrage « {id} » inconnu.");
        }

        // The cost is compared with the stones the server awarded. With the default of 0 stones,
        // any path with a positive cost is reported.
        var encrageSpent = content.CastleEncrage.Spent(castle.Encrage);
        if (encrageSpent > encrageStones)
        {
            found.Add($"chemin d'encrage : {encrageSpent} pierres dépensées pour {encrageStones} gagnées par le château.");
        }

        // Only the single biome of the current content is accepted.
        if (castle.Biome != content.Biome.Id)
        {
            found.Add($"biome « {castle.Biome} » inconnu.");
        }

        // the castle-wide guardian and the radius of its guard
        if (castle.Guardian is { } guardianId && !content.Guardians.ContainsKey(guardianId))
        {
            found.Add($"Gardien « {guardianId} » inconnu.");
        }

        // A null radius is not checked. Both bounds are inclusive, so a radius equal to
        // GuardRadiusMin or GuardRadiusMax passes.
        if (castle.GuardianGuardRadius is { } guardRadius
            && (guardRadius < content.Raid.GuardRadiusMin || guardRadius > content.Raid.GuardRadiusMax))
        {
            found.Add($"Gardien : rayon de garde {guardRadius} hors de la fourchette {content.Raid.GuardRadiusMin}–{content.Raid.GuardRadiusMax}.");
        }

        // A missing entrance is reported but does not stop the audit; its cell is then simply not
        // reserved below.
        if (castle.Entrance is null)
        {
            found.Add("château sans entrée.");
        }

        // An out-of-range room count returns at once, so no room, talent, customization or
        // appearance check runs for that castle.
        if (castle.RoomCount is < 1 or > CastleLayout.MaxRoomsCap)
        {
            found.Add($"{castle.RoomCount} salles (maximum {CastleLayout.MaxRoomsCap}).");
            return found;
        }

        // Seeded with the entrance cell, so a room placed on it is reported as occupied.
        var positions = new HashSet<Hex>();
        if (castle.Entrance is not null)
        {
            positions.Add(castle.Entrance.Position);
        }

        var raid = content.Raid;
        for (var r = 0; r < castle.RoomCount; r++)
        {
            var room = castle.Rooms[r];
            var where = $"salle {r + 1}";

            // A room lacking Q or R is reported without its Position being added, because || stops
            // before positions.Add.
            if (room.Q is null || room.R is null || !positions.Add(room.Position))
            {
                found.Add($"{where} : place absente ou déjà occupée sur la grille des salles.");
            }

            // Entrance and Vault kinds are refused like unknown types. The continue skips the
            // exit, element and event checks for that room.
            if (!content.Build.RoomTypes.TryGetValue(room.Type, out var type)
                || type.Kind is RoomKind.Entrance or RoomKind.Vault)
            {
                found.Add($"{where} : type « {room.Type} » inconnu.");
                continue;
            }

            // Only the room at ExitRoomIndex may be an Exit room, and it must be one. With three
            // rooms and ExitRoomIndex 2, an Exit type at index 0 is reported, and so is a non-Exit
            // type at index 2.
            var isLast = r == castle.ExitRoomIndex;
            if (isLast != (type.Kind == RoomKind.Exit))
            {
                found.Add($"{where} : seule la dernière salle est une salle de sortie.");
            }

            for (var e = 0; e < room.Elements.Count; e++)
            {
                var element = room.Elements[e];
                // An unknown kind has no content entry to name it, so continue skips its placement
                // and radius checks.
                if (!content.Elements.ContainsKey(element.Kind))
                {
                    found.Add($"{where} : élément inconnu.");
                    continue;
                }

                var name = content.Elements[element.Kind].Name;

                // The else-if chain reports at most one of these findings. Ownership is checked
                // only for a production building the content knows, and only when ownedBuildings
                // was given. A mini-boss with a null Id is looked up as an empty string.
                if (element.Kind == ElementKind.ProductionBuilding
                    && content.DomainBuildings.All(b => b.Id != element.Id))
                {
                    found.Add($"{where} : bâtiment de production « {element.Id} » inconnu.");
                }
                else if (element.Kind == ElementKind.ProductionBuilding
                    && ownedBuildings is not null && !ownedBuildings.Contains(element.Id!))
                {
                    found.Add($"{where} : bâtiment de production « {element.Id} » posé sans avoir été construit dans le domaine.");
                }
                else if (element.Kind == ElementKind.MiniBoss && !content.MiniBosses.ContainsKey(element.Id ?? ""))
                {
                    found.Add($"{where} : mini-boss « {element.Id} » inconnu.");
                }

                // PlacementIssue receives the room and element indices and reads the element from
                // the castle. A non-null string is the reason that gets reported.
                var problem = CastleRules.PlacementIssue(castle, r, e);
                if (problem is not null)
                {
                    found.Add($"{where} : {name} en {element.Pos} ({problem}).");
                }

                if (element.GuardRadius is { } radius && (radius < raid.GuardRadiusMin || radius > raid.GuardRadiusMax))
                {
                    found.Add($"{where} : rayon de garde {radius} hors de la fourchette {raid.GuardRadiusMin}–{raid.GuardRadiusMax}.");
                }
            }

            // Any room event at all is reported, whatever it contains.
            if (room.Events.Count > 0)
            {
                found.Add($"{where} : {room.Events.Count} événement(s) de salle (réservés au Maître du Jeu).");
            }
        }

        // the castle talents must be known ones, each learned once
        List<string> talentFindings =
        [
            .. castle.Talents.Where(id => content.CastleTalents.Get(id) is null).Distinct()
                .Select(id => $"talent de château « {id} » inconnu."),
            .. castle.Talents.Count == castle.Talents.Distinct().Count()
                ? new List<string>()
                : new List<string> { "talent de château appris deux fois." },
        ];

        // Unknown ids are reported once each. Repeats add one single finding however many ids
        // repeat, because only the total and distinct counts are compared.
        found.AddRange(talentFindings);

        // only known customizations and options, and only known cosmetics of a castle category
        foreach (var (key, options) in castle.Customization)
        {
            // An unknown customization key skips its option checks, so its options add no findings
            // of their own.
            if (!content.Customizations.TryGetValue(key, out var target))
            {
                found.Add($"personnalisation de « {key} » inconnue.");
                continue;
            }

            foreach (var id in options.Where(id => target.Option(id) is null))
            {
                found.Add($"{target.Name} : variante « {id} » inconnue.");
            }
        }

        foreach (var (category, id) in castle.Appearance)
        {
            // Reported when the category is not a castle one, when the id is not a known cosmetic,
            // or when the cosmetic belongs to a different category from the one it is worn under.
            if (!Cosmetics.CastleCategories.Contains(category)
                || !content.Cosmetics.TryGetValue(id, out var cosmetic)
                || cosmetic.Category != category)
            {
                found.Add($"cosmétique « {id} » ({category}) inconnu.");
            }
        }

        return found;
    }
}
