/*
 * Builds the home screen from the session's profile, its server account when the session is live,
 * and the current game content. BuildBody fills the body with a centred column holding the two
 * mode cards and the kingdom panel, then a footer bar anchored at the bottom. The footer buttons
 * open one dimmed overlay at a time through ShowOverlay, using the account, controls or content
 * panel builders. When the server later reports new data, ServerChanged asks Main to rebuild the
 * menu once, deferred, so the cards show the fresh account.
 */
using System;
using System.Linq;
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Écran d'accueil : les deux modes de jeu (Pilleur, Architecte), le Royaume (ordres royaux, Héraut)
/// et les réglages du profil.
/// </summary>
public partial class MenuScreen : ShellScreen
{
    /// <summary>
    /// The single overlay now on screen, or null. ShowOverlay frees the previous one before adding
    /// another, and both ways of closing reset this field.
    /// </summary>
    private Control? _overlay;
    /// <summary>
    /// Set on the first live ServerChanged call so that later server updates do not keep rebuilding
    /// the menu from this instance.
    /// </summary>
    private bool _refreshed;

    public MenuScreen()
    {
    }

    /// <summary>
    /// Passes the Home tab to the shell base.
    /// </summary>
    public MenuScreen(Main main)
        : base(main, MenuTab.Home)
    {
    }

    /// <summary>
    /// Read from the session on every access rather than cached, so handlers such as Rename compare
    /// against the profile as it is when they run.
    /// </summary>
    private PlayerProfile Profile => MainNode.Session.Profile;

    protected override void BuildBody()
    {
        var profile = Profile;
        var col = Ui.VBox(18);
        col.Alignment = BoxContainer.AlignmentMode.Center;
        Place(col, 0f, 0f, 0f, 70f);
        var title = Ui.Title("Projet Forteresse", 40, Ui.Gold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(title);
        var contenu = GameContent.Current;
        var vitrine = Ui.Label(
            "Prototype jouable · contenu " + contenu.Version + " · biome " + contenu.Biome.Name,
            13, Ui.Muted, false);
        vitrine.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(vitrine);

        // Chaque carte de mode ouvre l'onglet de son côté.
        var modes = Ui.HBox(40);
        modes.Alignment = BoxContainer.AlignmentMode.Center;
        col.AddChild(modes);
        var server = MainNode.Session.Server;
        // Holds the server only while the session is live; offline, account stays null, so the
        // raider card falls back to the solo text and the castle card skips the rating line.
        var live = MainNode.Session.Live ? server : null;
        var account = live?.Account;
        // First training castle this profile has never beaten; null once all are beaten (or if
        // there are none), which turns the line below into "Tutoriel terminé.".
        var target = GameSession.TrainingTargets().FirstOrDefault(t => profile.RecordFor(t.Castle).Victories == 0);
        var raidInfo = account is not null
            ? $"Cote {account.Raider.Rating} ±{account.Raider.Deviation} · ligne {account.Raider.BandLow}–{account.Raider.BandHigh}\n{account.Raider.Games} raid(s) classé(s)"
            : "Monde solo : pas de pillage classé.";
        raidInfo += target is null ? "\nTutoriel terminé." : "\nTutoriel : " + target.Castle.Name;
        modes.AddChild(ModeCard("Pillage", "Mode Pilleur", GlyphKind.Swords, "P", SideColor(GameSide.Raider),
            $"Pilleur niveau {profile.Raider.Level}", profile.Raider.Xp, profile.Raider.XpToNext,
            raidInfo, $"{profile.TotalVictories} victoire(s) sur {profile.TotalRaids} raid(s) · {profile.Inventory.Count} objet(s)",
            () => Open(MainNode, MenuTab.Pillage)));
        var castle = profile.Published;
        var castleInfo = castle is null
            ? "Aucun château publié :\nvous n'êtes pas pillable."
            : $"Château publié : « {castle.Name} » v{castle.Version}\n{CastleRules.TotalCost(castle)} / {CastleRules.Budget(castle)} BM · {castle.RoomCount} salles";
        // Only a live account carries a published castle score; offline this is null and
        // castleInfo keeps its two lines.
        var score = account?.Published;
        if (score is not null)
        {
            castleInfo += $"\nCote du château {score.Rating.Rating} · {score.Defenses} défense(s) sur {score.Raids}";
        }
        // The first entry of the defence log is the one reported; with an empty log the card shows
        // talent points spent instead.
        var last = profile.DefenseLog.FirstOrDefault();
        // Only the attacker text before the first space is kept; a name without a space is shown
        // whole.
        var castleStatus = last is null
            ? $"{CastleModifiers.TalentPointsSpent(profile.Draft)} point(s) de talent dépensé(s)"
            : "Dernière attaque : " + last.Attacker.Split(' ')[0] + ", " + (last.Defended ? "repoussé" : "sorti du donjon");
        modes.AddChild(ModeCard("Château", "Mode Architecte", GlyphKind.Tower, "C", SideColor(GameSide.Architect),
            $"Château niveau {profile.CastleTrack.Level} · Renommée {profile.Architect.Level}",
            profile.CastleTrack.Xp, profile.CastleTrack.XpToNext,
            castleInfo, castleStatus, () => Open(MainNode, MenuTab.Builder)));
        // The kingdom panel sits in the same row as a third column next to the two cards.
        modes.AddChild(WorldPanel());

        var footer = Ui.HBox(12);
        // Anchored to the full bottom width, then the offsets leave a 24 px margin on each side
        // and a 40 px high band from 56 to 16 px above the bottom edge.
        footer.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide, LayoutPresetMode.Minsize);
        footer.OffsetLeft = 24f;
        footer.OffsetRight = -24f;
        footer.OffsetTop = -56f;
        footer.OffsetBottom = -16f;
        Body.AddChild(footer);
        footer.AddChild(Ui.Title("Profil", 13));
        var nameEdit = new LineEdit { Text = profile.Name, MaxLength = ProfileCommands.MaxNameLength,
            PlaceholderText = "Votre nom", CustomMinimumSize = new Vector2(220.0f, 0.0f) };
        // Both submitting and leaving the field rename. Rename ignores a name equal to the current
        // profile name, so a focus exit after a submit that already took effect sends nothing
        // more.
        nameEdit.TextSubmitted += Rename;
        nameEdit.FocusExited += () => Rename(nameEdit.Text);
        footer.AddChild(nameEdit);
        // Vault gives the protected part of the Éclats for this castle level; the remainder is
        // shown as exposed, so a vault of 300 out of 1000 Éclats reads "Coffre-fort 300 · exposés
        // 700".
        var vault = LootCalculator.Vault(profile.Eclats, profile.CastleTrack.Level);
        footer.AddChild(Ui.Label(
            $"Coffre-fort {vault} · exposés {profile.Eclats - vault}", 12, Ui.Muted, false));
        footer.AddChild(Ui.Spacer());
        // Account details exist only with a live server session.
        if (MainNode.Session.Live)
        {
            footer.AddChild(Ui.Button("Compte", () => ShowOverlay(BuildAccountPanel()), 14));
        }
        footer.AddChild(Ui.Button("Commandes", () => ShowOverlay(BuildControls()), 14));
        footer.AddChild(Ui.Button("Options [O]", () => OptionsPanel.Open(this, MainNode), 14));
        footer.AddChild(Ui.Button("Maître du Jeu", () => ShowOverlay(BuildContentPanel()), 14));
        // The AI demo is offered only offline. It always raids the first library castle at hero
        // level 1 with a fresh seed and the Expert bot, and needs CastleLibrary.All to hold at
        // least one entry.
        if (!MainNode.Session.Live)
        {
            footer.AddChild(Ui.Button("Regarder l'IA jouer", () =>
            {
                var sample = CastleLibrary.All[0];
                MainNode.StartRaid(new RaidRequest
                {
                    Castle = sample.Castle, Defender = sample.Defender, HeroLevel = 1,
                    Seed = GameSession.NewSeed(), Purpose = RaidPurpose.Test, Bot = BotProfile.Expert,
                });
            }, 14));
        }
        footer.AddChild(Ui.Button("Quitter", MainNode.Quit, 14));
    }

    /// <summary>Carte d'un mode de jeu : son icône et ses titres dans la couleur du mode, le niveau et
    /// sa barre d'expérience, deux lignes d'état et la touche qui l'ouvre ; un clic ouvre le mode.</summary>
    private static Control ModeCard(string title, string subtitle, GlyphKind glyph, string key, Color color,
        string level, int xp, int xpToNext, string info, string status, Action open)
    {
        var col = Ui.VBox(8);
        col.CustomMinimumSize = new Vector2(300.0f, 400.0f);
        col.AddChild(new Glyph(glyph, color) { CustomMinimumSize = new Vector2(64, 64), SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter });
        var name = Ui.Title(title, 26, color);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(name);
        var sub = Ui.Label(subtitle, 13, Ui.Muted);
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(sub);
        col.AddChild(Ui.Rule());
        col.AddChild(Ui.Label(level, 14, Ui.Text, true));
        col.AddChild(Ui.Bar(Math.Min(xp, xpToNext), Math.Max(1, xpToNext), color));
        col.AddChild(Ui.Label($"{xp} / {xpToNext} XP", 11, Ui.Muted));
        col.AddChild(Ui.Label(info, 12, Ui.Text, true));
        col.AddChild(Ui.Label(status, 12, Ui.Muted, true));
        col.AddChild(Ui.Spacer(0, 0, true));
        var hint = Ui.Label($"Ouvrir  [{key}]", 12, color);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(hint);
        return new CardButton(col, open);
    }

    /// <summary>
    /// Returns a notice panel when offline or when the server has no account. Otherwise it returns
    /// a scrolling list of royal orders followed by herald messages.
    /// </summary>
    private Control WorldPanel()
    {
        var col = Ui.VBox(8);
        col.CustomMinimumSize = new Vector2(330.0f, 400.0f);
        var title = Ui.Title("Le Royaume", 20, Ui.Gold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(title);
        var server = MainNode.Session.Server;
        if (!MainNode.Session.Live || server.Account is null)
        {
            // With no end-of-service notice the text describes a development solo world; with one,
            // it shows the notice date in local time and its message.
            var notice = MainNode.Session.EndOfService;
            col.AddChild(Ui.Label(
                notice is null ? "Monde solo (version de développement)."
                : $"Le service du jeu a pris fin le {notice.Utc.ToLocalTime():dd/MM/yyyy}. {notice.Message}",
                13, Ui.Muted, true));
            col.AddChild(Ui.Label(
                "Le monde solo est entre les mains des joueurs : profil, campagnes et châteaux importés "
                + "sont gérés sur cet ordinateur.",
                12, Ui.Muted, true));
            return Ui.PanelBox(col);
        }
        var account = server.Account;
        // Horizontal scrolling is off so the list keeps the panel width, and the scroll area fills
        // the height left under the title inside the 400 px minimum.
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        col.AddChild(scroll);
        var listBox = Ui.VBox(8);
        listBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(listBox);
        var world = account.World;
        var orders = world.Orders;
        listBox.AddChild(Ui.Title("Ordres Royaux", 13, Ui.Accent));
        if (orders.Count == 0)
        {
            listBox.AddChild(Ui.Label("Aucun Ordre en cours.", 12, Ui.Muted, false));
        }
        foreach (var order in orders)
        {
            // Any goal other than rooms cleared or victories is worded as defences held.
            var side = order.Goal switch
            {
                OrderGoal.RoomsCleared => "salles franchies",
                OrderGoal.Victories => "raids réussis",
                _ => "défenses tenues",
            };
            // Orders not won, lost or cancelled are still running and show their end time in local
            // time.
            var how = order.State switch
            {
                OrderState.Succeeded => Ui.Colored("réussi", Ui.Good),
                OrderState.Failed => Ui.Colored("échoué", Ui.Bad),
                OrderState.Cancelled => Ui.Colored("annulé", Ui.Muted),
                _ => Ui.Colored($"jusqu'au {order.EndsUtc.ToLocalTime():dd/MM HH:mm}", Ui.Muted),
            };
            listBox.AddChild(Ui.Rich($"[b]{order.Title}[/b] · {how}\n{order.Description}", 12));
            // Progress is capped at the target so the bar never overfills, while the label below
            // still shows the raw count, for example 12 / 10.
            listBox.AddChild(Ui.Bar(Math.Min(order.Progress, order.Target), order.Target, Ui.Accent));
            listBox.AddChild(Ui.Label(
                $"{order.Progress} / {order.Target} {side}"
                + (order.RewardRenown > 0 ? $" · +{order.RewardRenown} Renommée aux contributeurs" : ""),
                11, Ui.Muted));
        }
        listBox.AddChild(Ui.Rule());
        listBox.AddChild(Ui.Title("Héraut", 13, Ui.Accent));
        // At most three personal account messages come first, then at most four world herald
        // entries, so no more than seven are listed.
        foreach (var message in account.Messages.Take(3).Concat(world.Herald.Take(4)))
        {
            listBox.AddChild(Ui.Rich(
                $"[b]{message.Title}[/b]{(message.Personal ? Ui.Colored("  (pour vous)", Ui.Accent) : "")}\n{message.Text}", 12));
        }
        // Checks the full counts; since Take only limits, this is true exactly when nothing was
        // listed above.
        if (account.Messages.Count + world.Herald.Count == 0)
        {
            listBox.AddChild(Ui.Label("Aucun message.", 12, Ui.Muted, false));
        }
        return Ui.PanelBox(col);
    }

    protected override void ServerChanged()
    {
        // Le serveur a répondu : on reconstruit l'écran une seule fois avec les données fraîches.
        if (!GodotObject.IsInstanceValid(this) || _refreshed || !MainNode.Session.Live)
        {
            return;
        }
        _refreshed = true;
        // Deferred so the menu is rebuilt after the current callback returns rather than while
        // this screen is still handling it; a screen opened meanwhile is not replaced.
        Callable.From(() => { if (GodotObject.IsInstanceValid(this) && IsInsideTree()) MainNode.ShowMenu(); }).CallDeferred();
    }

    private void ShowOverlay(Control content)
    {
        // Only one overlay is kept: any earlier one is freed before the new one is built.
        _overlay?.QueueFree();
        // A full-screen backdrop of 60 % black dims the menu behind the panel.
        var overlay = new ColorRect { Color = new Color(0.0f, 0.0f, 0.0f, 0.6f) };
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var panel = Ui.VBox(10);
        panel.CustomMinimumSize = new Vector2(560.0f, 0.0f);
        panel.AddChild(content);
        // The close handler captures this overlay, so it frees the overlay it belongs to, then
        // clears the field.
        var close = Ui.Button("Fermer", () => { overlay.QueueFree(); _overlay = null; }, 14);
        close.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        panel.AddChild(close);
        overlay.AddChild(Ui.CenteredScroll(Ui.PanelBox(panel, 18)));
        // A mouse press that reaches the backdrop itself, outside the panel, also closes the
        // overlay.
        overlay.GuiInput += e =>
        {
            if (e is InputEventMouseButton mb && mb.Pressed)
            {
                overlay.QueueFree();
                _overlay = null;
            }
        };
        AddChild(overlay);
        _overlay = overlay;
    }

    /// <summary>Renommer envoie une commande « nom » au profil de la session.</summary>
    private void Rename(string name)
    {
        // Surrounding spaces are trimmed; a blank result or the unchanged name sends no command.
        name = name.Trim();
        if (name.Length == 0 || name == Profile.Name)
        {
            return;
        }
        // Sends the "nom" profile command with the new name through the session.
        MainNode.Session.Do(ProfileCommand.Of("nom", id: name));
    }

    private Control BuildAccountPanel()
    {
        var server = MainNode.Session.Server;
        var col = Ui.VBox(8);
        col.AddChild(Ui.Title("Compte", 18));
        var login = server.Account?.Login;
        // A null or empty login is replaced by a hint to ask the game master for one.
        var who = login is not null && login.Length > 0
            ? login
            : "(sans identifiant : demandez-en un au Maître du Jeu)";
        col.AddChild(Ui.Rich(
            $"Identifiant : [b]{who}[/b]\nNom en jeu : [b]{Profile.Name}[/b]\nServeur : {server.Url}",
            14));
        col.AddChild(Ui.Label(
            "Héros, inventaire, Éclats, Couronnes, château, cotes et progression sont enregistrés sur "
            + "le serveur, liés à ce compte : connectez-vous depuis un autre PC pour retrouver exactement la même partie.",
            13, Ui.Muted));
        col.AddChild(Ui.Label(
            "Changer de mot de passe : " + server.AccountPageUrl + " (toutes vos sessions se ferment).",
            13, Ui.Muted));
        var buttons = Ui.HBox(8);
        col.AddChild(buttons);
        buttons.AddChild(Ui.Button("Page du compte", () => OS.ShellOpen(server.AccountPageUrl), 14));
        // Logout is deferred so it runs after this button's press handler has finished.
        buttons.AddChild(Ui.PrimaryButton("Se déconnecter", () => Callable.From(MainNode.Logout).CallDeferred(), 14));
        return col;
    }

    private Control BuildControls()
    {
        var col = Ui.VBox(8);
        col.AddChild(Ui.Title("Commandes du Rempart", 18));
        var bindings = Settings.Current;
        // The separator passed to Text closes and reopens the bold tag, so together with the
        // wrapping tags each key name it lists comes out bold with « ou » between them.
        string Key(GameAction action) => "[b]" + bindings.Text(action, "[/b] ou [b]") + "[/b]";
        col.AddChild(Ui.Rich(
            $"Se déplacer : {Key(GameAction.MoveUp)} · {Key(GameAction.MoveLeft)} · {Key(GameAction.MoveDown)} · {Key(GameAction.MoveRight)}\n"
            + $"Viser : souris\nAttaque : {Key(GameAction.Attack)} (maintenir)\nEsquive (invulnérable) : {Key(GameAction.Dodge)}\n"
            + $"Sorts (onglet Héros) : {Key(GameAction.Spell1)} · {Key(GameAction.Spell2)} · {Key(GameAction.Spell3)} · {Key(GameAction.Spell4)}\n"
            + $"Potion : {Key(GameAction.Potion)}   Pause : [b]Échap[/b]\n"
            + $"Butin : marchez dessus pour le ramasser (son contenu se révèle à la fin du raid)\n"
            + $"Pavé tactile sous Linux : flèches, Maj, Ctrl et Suppr ne le bloquent pas\n"
            + $"Manette : sticks, RT attaque, A esquive, B, X, RB et LB sorts 1 à 4, Y potion", 14));
        // Opens the options panel directly on its controls tab.
        var rebind = Ui.Button("Changer les touches  [O]", () => OptionsPanel.Open(this, MainNode, keysTab: true), 13);
        rebind.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        col.AddChild(rebind);
        var biome = GameContent.Current.Biome;
        // Converts the grace tick count to seconds at 30 ticks per second, shown with at most one
        // decimal: 90 ticks read 3 s, 45 ticks read 1.5 s.
        var grace = ContentDb.ForgeHeatGraceTicks / (double)ContentDb.TicksPerSecond;
        col.AddChild(Ui.Label(
            $"Biome {biome.Name} : rester immobile plus de {grace:0.#} s brûle. Chaque danger est annoncé par un télégraphe orange.",
            13, Ui.Muted));
        col.AddChild(Ui.Rule());
        col.AddChild(Ui.Title("Menus", 14));
        col.AddChild(Ui.Label(
            "Échap : accueil\n"
            + "Pillage : P pillage · M campagne · H héros · I inventaire · T talents · B apparence · F amis\n"
            + "Château : C château · M campagne · A atelier · T talents · D domaine · B cosmétiques\n"
            + "O : options (sons, touches)\nM et T ouvrent l'onglet du côté où l'on se trouve.",
            13, Ui.Text));
        return col;
    }
    /// <summary>
    /// Shows the content version and hash, then one of three states: game-master files rejected,
    /// files overridden, or default content. It adds the local folder and reload buttons only when
    /// offline.
    /// </summary>
    private Control BuildContentPanel()
    {
        var col = Ui.VBox(6);
        var content = GameContent.Current;
        var status = MainNode.Session.ContentStatus;
        col.AddChild(Ui.Title("Contenu du jeu (Maître du Jeu)", 16));
        var summary = $"Version {content.Version} · empreinte {content.Hash}";
        // A failed load lists up to four errors in red and then counts the rest, so six errors
        // give four lines plus "… et 2 autre(s)".
        if (status is not null && !status.Success)
        {
            summary += $"\n[color=#{Ui.Hex(Ui.Bad)}]Fichiers du MJ invalides, contenu par défaut utilisé :[/color]";
            foreach (var error in status.Errors.Take(4))
            {
                summary += $"\n[color=#{Ui.Hex(Ui.Bad)}]• {error}[/color]";
            }
            if (status.Errors.Count > 4)
            {
                summary += $"\n[color=#{Ui.Hex(Ui.Bad)}]… et {status.Errors.Count - 4} autre(s)[/color]";
            }
        }
        else if (status?.OverriddenFiles is { Count: > 0 } overridden)
        {
            // At most six overridden file names are joined, followed by an ellipsis when there are
            // more.
            summary += $"\n[color=#{Ui.Hex(Ui.Accent)}]Modifié par le MJ : {string.Join(", ", overridden.Take(6))}{(overridden.Count > 6 ? "…" : "")}[/color]";
        }
        else
        {
            summary += $"\n[color=#{Ui.Hex(Ui.Muted)}]Contenu par défaut, sans modification du MJ.[/color]";
        }
        var label = Ui.Rich(summary, 13);
        label.CustomMinimumSize = new Vector2(540.0f, 0.0f);
        col.AddChild(label);
        // While live, content comes from the server, so the panel ends here with the server
        // console address and without the local folder buttons.
        if (MainNode.Session.Live)
        {
            col.AddChild(Ui.Label("Contenu reçu du serveur : les fichiers du Maître du Jeu local sont ignorés pendant le service.", 12, Ui.Muted));
            col.AddChild(Ui.Label("Le Maître du Jeu agit sur le monde, les joueurs et l'équilibrage depuis la console du serveur : " + MainNode.Session.Server.Url + "/mj/", 12, Ui.Accent));
            return col;
        }
        var row = Ui.HBox(6);
        col.AddChild(row);
        row.AddChild(Ui.Button("Dossier du MJ", () => OS.ShellOpen(GameSession.Global("user://contenu_mj")), 13));
        row.AddChild(Ui.Button("Fichiers par défaut", () =>
        {
            // Writes the default content files first so the folder opened next has files in it.
            MainNode.Session.ExportDefaultContent();
            OS.ShellOpen(GameSession.Global("user://contenu_par_defaut"));
        }, 13));
        row.AddChild(Ui.Button("Recharger", () =>
        {
            // Reloads the content, then rebuilds the menu deferred so the new version and status
            // appear on the screen.
            MainNode.Session.LoadContent();
            Callable.From(MainNode.ShowMenu).CallDeferred();
        }, 13));
        col.AddChild(Ui.Label("Copiez un fichier des « fichiers par défaut » dans le dossier du MJ, modifiez-le, puis rechargez. Objets, talents du château et variantes de l'Atelier sont aussi réglables (dossiers objets/, talents/, personnalisation/).", 12, Ui.Muted, true));
        return col;
    }
}
