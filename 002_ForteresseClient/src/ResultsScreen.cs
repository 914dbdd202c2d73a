/*
 * The end-of-raid page built from a RaidOutcome: the result (victory, death, timeout, abandon or a
 * raid stopped by the server), the raid's figures, the rewards GameRules.ApplyRaid credited (or why
 * there are none), the replay's check and the file it was saved to. An online raid's finish request
 * is sent to the server from here and its answer shown. The first button leaves through
 * Main.BackFromRaid, to the screen the raid came from; the second watches the saved replay again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Forteresse.Simulation.Replay;
using Forteresse.Simulation.Sim;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Bilan d'un raid : l'issue, les récompenses, la vérification du replay et son fichier.
/// </summary>
public partial class ResultsScreen : Control
{
    private readonly Main _main = null!;
    private readonly RaidOutcome _outcome = null!;
    private Label? _serverStatus;

    /// <summary>Constructeur sans paramètre pour Godot.</summary>
    public ResultsScreen()
    {
    }

    public ResultsScreen(Main main, RaidOutcome outcome)
    {
        _main = main;
        _outcome = outcome;
    }

    public override void _Ready()
    {
        var o = _outcome;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(Ui.Backdrop());

        var panel = Ui.VBox(10);
        panel.CustomMinimumSize = new Vector2(640, 0);
        AddChild(Ui.CenteredScroll(Ui.PanelBox(panel, 26)));

        var (title, subtitle, color) = Headline(o);
        var heading = Ui.Title(title, 30, color);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(heading);
        var sub = Ui.Label(subtitle, 15, Ui.Text, true);
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(sub);
        panel.AddChild(Ui.Rule());

        // Who played and what the raid came to; the hero's health is the one read at the end.
        string who = o.Request.Replay != null ? "Replay" : (o.Request.Bot is { } bot ? "IA " + bot.Name : "Vous");
        panel.AddChild(Ui.Title("Le raid", 16, Ui.Gold));
        panel.AddChild(Ui.Label($"{who} · durée {Ui.FormatTime(o.Ticks)} · salles conquises {GameRules.RoomsCleared(o.Sim)} · "
            + $"monstres tués {o.Stats.MonstersKilled}\nPotions bues {o.Stats.PotionsUsed} · coups esquivés {o.Stats.DodgedHits} · "
            + $"points de vie {o.HeroHp} / {o.HeroMaxHp}", 14, Ui.Text, true));

        panel.AddChild(Ui.Title("Récompenses", 16, Ui.Gold));
        panel.AddChild(Ui.Rich(Rewards(o), 14));

        panel.AddChild(Ui.Title("Replay", 16, Ui.Gold));
        panel.AddChild(Ui.Label(o.Verdict.Valid
            ? $"Vérifié : la relecture retrouve la même fin (tick {o.Verdict.Tick})."
            : "Non vérifié : " + o.Verdict.Message, 14, o.Verdict.Valid ? Ui.Good : Ui.Bad, true));
        panel.AddChild(Ui.Label(o.ReplayPath is { } path ? "Enregistré dans " + path : "Non enregistré : l'écriture du fichier a échoué.",
            12, Ui.Muted, true));

        // Online, the server checks the last inputs and the outcome; a raid it refused has nothing
        // more to send.
        if (o.Rejected != null || (o.Finish != null && o.Request.Ticket != null))
        {
            panel.AddChild(Ui.Title("Serveur", 16, Ui.Gold));
            _serverStatus = Ui.Label(o.Rejected != null ? "Raid interrompu par le serveur : " + o.Rejected : "Le serveur vérifie le raid…",
                14, o.Rejected != null ? Ui.Bad : Ui.Muted, true);
            panel.AddChild(_serverStatus);
            if (o.Rejected == null) { _ = SendFinish(); }
        }

        panel.AddChild(Ui.Spacer(0, 6));
        var row = Ui.HBox(12);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        panel.AddChild(row);
        row.AddChild(Ui.PrimaryButton(o.Request.Purpose == RaidPurpose.Attack ? "Continuer" : "Retour",
            () => _main.BackFromRaid(o.Request), 16));
        // Revoir le raid : son fichier rejoue les mêmes entrées jusqu'à la même fin, sans récompense.
        if (o.ReplayPath is { } saved)
            row.AddChild(Ui.Button("Revoir le raid", () => _main.StartRaid(new RaidRequest
            {
                Replay = RaidReplay.FromJson(System.IO.File.ReadAllText(saved)), ReplayPath = saved, Castle = o.Request.Castle,
                Defender = o.Request.Defender, ReturnTo = o.Request.ReturnTo,
            }), 16));
    }

    /// <summary>Le titre, sa ligne d'explication et sa couleur, selon l'issue.</summary>
    private static (string Title, string Subtitle, Color Color) Headline(RaidOutcome o) => o.Status switch
    {
        RaidStatus.Victory => ("VICTOIRE !", "Vous êtes sorti du donjon.", Ui.Good),
        RaidStatus.Running => ("RAID INTERROMPU", "Le serveur a arrêté le raid.", Ui.Bad),
        _ => o.Reason switch
        {
            DefeatReason.Timeout => ("TEMPS ÉCOULÉ", "Le temps du raid est écoulé.", Ui.Bad),
            DefeatReason.Abandon => ("RAID ABANDONNÉ", "Vous avez quitté le donjon.", Ui.Muted),
            _ => ("VAINCU", "Tué par : " + (o.Stats.DeathCause ?? "Le château"), Ui.Bad),
        },
    };

    /// <summary>Les gains crédités au profil, ou la raison pour laquelle il n'y en a pas.</summary>
    private static string Rewards(RaidOutcome o)
    {
        if (o.Rewards is not { } r)
        {
            return Ui.Colored(o.Request.Ticket != null ? "Le butin d'un raid en ligne est crédité par le serveur."
                : o.Request.Purpose != RaidPurpose.Attack ? (o.Request.Replay != null ? "Replay" : "Raid d'essai") + " : aucune récompense."
                : !o.Verdict.Valid ? "Aucune récompense : le replay n'a pas pu être vérifié."
                : "Aucune récompense.", Ui.Muted);
        }
        string extractor = GameContent.Current.Inventory.Drops.ExtractorName;
        var lines = new List<string>
        {
            $"Éclats : {Ui.Colored($"+{r.Loot.AttackerGain}", Ui.Gold)}"
                + (r.Loot.SystemBonus > 0 ? $" (dont {r.Loot.SystemBonus} de prime)" : ""),
            $"Expérience : +{r.XpGained}" + (r.LevelsGained > 0 ? Ui.Colored($" · +{r.LevelsGained} niveau{(r.LevelsGained > 1 ? "x" : "")} !", Ui.Good) : ""),
        };
        if (r.PowerStonesGained > 0) { lines.Add($"Pierres de pouvoir : +{r.PowerStonesGained}"); }
        if (r.CrownsGained > 0) { lines.Add($"Couronnes : +{r.CrownsGained}"); }
        if (r.ChestExtractors > 0) { lines.Add($"{extractor} (coffres) : +{r.ChestExtractors}"); }
        // Each pickup: an item in its rarity colour (recycled when the bag was full), a gem in its
        // own colour, or an extractor.
        foreach (var gain in r.Found)
        {
            lines.Add("Trouvé : " + (gain.Item is { } item
                ? Ui.Colored(item.Def.Name, ItemCell.RarityColor(item.Def))
                    + (item.Owned is null ? $" — sacoche pleine, recyclé : +{item.Eclats} Éclats" : "")
                : gain.Rune is { } rune ? Ui.Colored(rune.Name, Color.FromHtml(rune.Color))
                : extractor));
        }
        lines.Add($"Tentative n° {r.AttemptNumber}"
            + (r.NewRecord ? Ui.Colored($" · nouveau record : {Ui.FormatTime(r.Ticks)}", Ui.Gold) : "")
            + (r.ShieldWasActive ? Ui.Colored(" · bouclier actif : butin réduit", Ui.Muted) : ""));
        return string.Join("\n", lines);
    }

    /// <summary>Déclare la fin du raid au serveur, qui le vérifie et renvoie le compte.</summary>
    private async Task SendFinish()
    {
        string text;
        Color color;
        // What the account held before, to show what the server credited and how the rating moved.
        var server = _main.Session.Server;
        int eclats = _main.Session.Profile.Eclats, rating = server.Account?.Raider.Rating ?? 0;
        try
        {
            var after = (await server.FinishRaidAsync(_outcome.Request.Ticket!.RaidId, _outcome.Finish)).Account;
            (text, color) = ("Raid validé par le serveur : le compte est à jour." + (after is null ? "" :
                $"\nÉclats {after.Profile.Eclats - eclats:+0;-0;+0} · pilleur niveau {after.Profile.Raider.Level} "
                + $"({after.Profile.Raider.Xp} / {after.Profile.Raider.XpToNext} XP) · cote {rating} → {after.Raider.Rating}"), Ui.Good);
        }
        catch (ServerException e)
        {
            (text, color) = ("Fin du raid refusée par le serveur : " + e.Message, Ui.Bad);
        }
        // The player may have left while the server answered.
        if (!IsInstanceValid(this) || _serverStatus is null || !IsInstanceValid(_serverStatus)) { return; }
        _serverStatus.Text = text;
        _serverStatus.AddThemeColorOverride("font_color", color);
    }
}
