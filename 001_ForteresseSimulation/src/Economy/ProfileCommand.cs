/*
 * Carries a player's out-of-combat actions as flat messages: a Kind string taken from the
 * constants, plus Uid, Id, ClassId and Index, whose meaning depends on the kind.
 * ProfileCommands.Apply switches on Kind and passes each command to its subsystem (Armory,
 * HeroTalents, Cosmetics, HeroKit, Forge or Domain). It returns null on success and a refusal text
 * otherwise. Some cases check a precondition here and then call an operation whose result is
 * ignored, while others return the subsystem's own answer. Only the building commands use the
 * clock, which is why an overload takes nowUtc explicitly.
 */
using System;
using System.Linq;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// What a player does with his profile, outside combat. Applied by
/// <see cref="ProfileCommands"/>.
/// </summary>
public sealed class ProfileCommand
{
    /// <summary>
    /// Apply matches Kind against these exact strings with a case-sensitive switch, so "Equiper" is
    /// reported as an unknown command.
    /// </summary>
    public const string Equip = "equiper";

    public const string Unequip = "retirer";

    public const string Recycle = "recycler";

    public const string MarkSeen = "vu";

    public const string ChooseClass = "classe";

    /// <summary>A talent point, and the keys to spend or unspend it.</summary>
    public const string LearnTalent = "talent-apprendre";

    public const string ForgetTalent = "talent-oublier";

    public const string ResetTalents = "talents-reinitialiser";

    public const string BuyCosmetic = "cosmetique-acheter";

    public const string WearCosmetic = "cosmetique-porter";

    public const string Rename = "nom";

    /// <summary>Setting a spell and the passive.</summary>
    public const string SetSpell = "sort";

    public const string SetPassive = "passif";

    /// <summary>
    /// The forge: a rune is set into a slot or taken out of it, and runes are
    /// fused.
    /// </summary>
    public const string SocketRune = "rune-sertir";

    public const string UnsocketRune = "rune-retirer";

    public const string FuseRunes = "runes-fusionner";

    public const string UpgradeItem = "objet-renforcer";

    /// <summary>Opening a slot in an item.</summary>
    public const string PierceItem = "objet-percer";

    public const string LearnPower = "pouvoir-apprendre";

    public const string ForgetPower = "pouvoir-oublier";

    public const string ResetPower = "pouvoir-reinitialiser";

    /// <summary>
    /// An empty Kind falls through to the default case and is refused as an unknown command.
    /// </summary>
    public string Kind { get; set; } = "";

    /// <summary>
    /// Item uid for Equip, Recycle, MarkSeen and the forge commands that act on one item.
    /// </summary>
    public int Uid { get; set; }

    /// <summary>
    /// Slot id for Unequip; talent, cosmetic, spell, passive, rune, power or building id elsewhere;
    /// the new name for Rename.
    /// </summary>
    public string Id { get; set; } = "";

    public string ClassId { get; set; } = "";

    /// <summary>
    /// The spell slot for SetSpell and the socket position for SocketRune and UnsocketRune.
    /// </summary>
    public int Index { get; set; }

    /// <summary>A building, bought and improved.</summary>
    public const string BuyBuilding = "batiment-acheter";

    public const string UpgradeBuilding = "batiment-ameliorer";

    /// <summary>And its yield, collected.</summary>
    public const string CollectBuilding = "batiment-recolter";

    public static ProfileCommand Of(string kind, int uid = 0, string id = "", string classId = "", int index = 0) =>
        new() { Kind = kind, Uid = uid, Id = id, ClassId = classId, Index = index };

    /// <summary>
    /// For example, Of("nom", id: "Ana") prints as "nom(0, Ana, , 0)".
    /// </summary>
    public override string ToString() => $"{Kind}({Uid}, {Id}, {ClassId}, {Index})";
}

public static class ProfileCommands
{
    /// <summary>The longest name a player may take.</summary>
    public const int MaxNameLength = 24;

    /// <summary>
    /// Applies one command. Returns null when done, otherwise the reason it
    /// was refused.
    /// </summary>
    public static string? Apply(PlayerProfile p, ProfileCommand c) =>
        Apply(p, c, DateTime.UtcNow);

    /// <summary>Applies with the moment it happens; the tests own their clock.</summary>
    public static string? Apply(PlayerProfile p, ProfileCommand c, DateTime nowUtc)
    {
        // Read once per call; in this method only ChooseClass uses it.
        var game = GameContent.Current;

        switch (c.Kind)
        {
            case ProfileCommand.Equip:
                return Armory.Equip(p, c.Uid);

            case ProfileCommand.Unequip:
                // The slot is checked here because Armory.Unequip's result is not used, so an
                // empty slot is refused with a reason before that call.
                if (!p.Equipped.ContainsKey(c.Id)) return "rien n'est porté à cet emplacement";
                Armory.Unequip(p, c.Id);
                return null;

            case ProfileCommand.Recycle:
                // Recycle is likewise a bare call, so a missing uid is reported here first.
                if (Armory.Find(p, c.Uid) is null) return "objet introuvable";
                Armory.Recycle(p, c.Uid);
                return null;

            case ProfileCommand.MarkSeen:
                var found = Armory.Find(p, c.Uid);
                if (found is null) return "objet introuvable";
                // The flag is set on the item instance that Find returned.
                found.Seen = true;
                return null;

            case ProfileCommand.ChooseClass:
                var chosen = game.Classes.FirstOrDefault(k => k.Id == c.ClassId);
                // The property pattern refuses an unknown class id (null) and a class whose
                // Available is false with the same message.
                if (chosen is not { Available: true }) return "classe pas encore jouable";
                p.HeroClass = c.ClassId;
                return null;

            case ProfileCommand.LearnTalent:
                return HeroTalents.Learn(p, c.ClassId, c.Id);

            case ProfileCommand.ForgetTalent:
                // Forget's result is not used, so the only refusal comes from a class that has no
                // talent tree.
                if (HeroTalents.Tree(c.ClassId) is null) return "classe sans arbre de talents";
                HeroTalents.Forget(p, c.ClassId, c.Id);
                return null;

            case ProfileCommand.ResetTalents:
                if (HeroTalents.Tree(c.ClassId) is null) return "classe sans arbre de talents";
                // Clears only the list HeroTalents.Learned returns for this class; other classes'
                // talents stay.
                HeroTalents.Learned(p, c.ClassId).Clear();
                return null;

            case ProfileCommand.BuyCosmetic:
                return Cosmetics.Buy(p, c.Id);

            case ProfileCommand.WearCosmetic:
                return Cosmetics.Equip(p, c.Id);

            case ProfileCommand.Rename:
                // A null Id counts as empty, and trimming comes before the length check, so "  Ana
                // " becomes "Ana" and a name made only of spaces fails at length 0.
                var name = (c.Id ?? "").Trim();
                // Length counts UTF-16 characters, so 24 passes and 25 is refused; a control
                // character anywhere also refuses the name.
                if (name.Length is 0 or > MaxNameLength || name.Any(char.IsControl))
                    return $"le nom compte de 1 à {MaxNameLength} caractères";

                p.Name = name;
                // Both castles carry the new author.
                foreach (var castle in new[] { p.Draft, p.Published })
                    if (castle is not null)
                        castle.Author = name;
                return null;

            case ProfileCommand.SetSpell:
                // The `?? ""` turns a null Id, possible after deserialization despite the default,
                // into an empty one before the subsystem sees it.
                return HeroKit.SetSpell(p, c.ClassId, c.Index, c.Id ?? "");

            case ProfileCommand.SetPassive:
                return HeroKit.SetPassive(p, c.ClassId, c.Id ?? "");

            case ProfileCommand.SocketRune:
                return Forge.Socket(p, c.Uid, c.Index, c.Id ?? "");

            case ProfileCommand.UnsocketRune:
                return Forge.Unsocket(p, c.Uid, c.Index);

            case ProfileCommand.FuseRunes:
                return Forge.Fuse(p, c.Id ?? "");

            case ProfileCommand.UpgradeItem:
                return Forge.Upgrade(p, c.Uid);

            case ProfileCommand.PierceItem:
                return Forge.Pierce(p, c.Uid);

            case ProfileCommand.LearnPower:
                return HeroKit.LearnPower(p, c.ClassId, c.Id ?? "");

            case ProfileCommand.ForgetPower:
                return HeroKit.ForgetPower(p, c.ClassId, c.Id ?? "");

            case ProfileCommand.ResetPower:
                return HeroKit.ResetPower(p, c.ClassId);

            case ProfileCommand.BuyBuilding:
                // The building commands are the only ones that receive the moment of the command.
                return Domain.Buy(p, c.Id ?? "", nowUtc);

            case ProfileCommand.UpgradeBuilding:
                return Domain.Upgrade(p, c.Id ?? "", nowUtc);

            case ProfileCommand.CollectBuilding:
                return Domain.Collect(p, c.Id ?? "", nowUtc);

            default:
                // The unknown Kind is echoed back so the sender can see what failed to match.
                return $"commande inconnue « {c.Kind} »";
        }
    }
}
