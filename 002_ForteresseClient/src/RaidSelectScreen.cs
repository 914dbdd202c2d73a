/*
 * Builds a two-pane screen: a scrollable table of raid targets on the left and a detail panel on
 * the right. Load fetches the ladder from the server when the session is live, or takes the
 * imported castles otherwise. It tags each target with a section header and passes the list to
 * Fill, which rebuilds the column headers and rows and chooses the row to highlight. Select
 * redraws the detail panel from Stats, showing rating gains for ladder entries or challenge and
 * loot estimates for imported castles. ChooseHero stores the target as the session's pending
 * target, and Fill reads it back to re-highlight that castle when the screen returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Online;
using Godot;

namespace Forteresse.Client;

/// <summary>Choix du château à attaquer.</summary>
public partial class RaidSelectScreen : ShellScreen
{
    /// <summary>Château à mettre en évidence au prochain affichage (onglet Amis, depuis une autre scène).</summary>
    public static string Focus { get; set; }

    private VBoxContainer _detail;
    private VBoxContainer _list;
    /// <summary>
    /// One row per entry of _targets, in the same order, so a row index is also a target index.
    /// </summary>
    private readonly List<CardButton> _rows = [];
    /// <summary>
    /// Section header text for the target at the same index, filled only from ladder data; solo
    /// targets have no entry here and get no header.
    /// </summary>
    private readonly List<string> _sections = [];
    private List<RaidTarget> _targets = [];
    /// <summary>
    /// Index into _targets of the highlighted row, clamped by Select.
    /// </summary>
    private int _selected;
    /// <summary>
    /// True from the start of Load until the ladder reply arrives; while set, Fill neither selects
    /// a row nor clears Focus.
    /// </summary>
    private bool _loading;
    private RichTextLabel _ladderInfo;
    private HBoxContainer _columns;

    public RaidSelectScreen() { }
    public RaidSelectScreen(Main main) : base(main, MenuTab.Pillage) { }

    private PlayerProfile Profile => MainNode.Session.Profile;
    private ServerLink Server => MainNode.Session.Server;

    protected override void BuildBody()
    {
        var split = Ui.HBox(24);
        Place(split, 24, 16, 24, 16);
        var left = Ui.VBox(10);
        left.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        split.AddChild(left);
        left.AddChild(Header("Châteaux à piller",
            "Les châteaux des autres joueurs, classés par cote (Glicko-2). Traversez le donjon jusqu'à la salle des coffres, derrière la salle du boss, puis sortez avant la fin du chrono : la porte du donjon ne s'ouvre qu'à la mort du boss et de tous les monstres qui vous poursuivent, la porte de sortie dès que vous entrez dans la salle des coffres. Le serveur fixe le château et la graine, simule le raid au rythme de vos entrées et décide du résultat."));

        _ladderInfo = Ui.Rich("", 13);
        left.AddChild(_ladderInfo);
        _columns = Ui.HBox(8);
        left.AddChild(_columns);
        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        left.AddChild(scroll);
        _list = Ui.VBox(6);
        _list.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(_list);
        var bar = Ui.HBox(8);
        left.AddChild(bar);
        // Rebuilds the whole screen through MainNode.ShowRaidSelect, deferred so the replacement
        // runs after the click handler has returned.
        bar.AddChild(Ui.Button("Actualiser", () => Callable.From(MainNode.ShowRaidSelect).CallDeferred(), 13));
        bar.AddChild(Ui.Button("Campagne (tutoriel)  [M]", () => Open(MainNode, MenuTab.RaiderCampaign), 13));
        if (MainNode.Session.Live)
            bar.AddChild(Ui.Button("Amis  [F]", () => Open(MainNode, MenuTab.Friends), 13));
        if (!MainNode.Session.Live)
            bar.AddChild(Ui.Button("Châteaux importés", () => OS.ShellOpen(GameSession.Global("user://chateaux_importes")), 13));

        _detail = Ui.VBox(10);
        var panel = Ui.PanelBox(_detail, 18);
        panel.CustomMinimumSize = new Vector2(530, 0);
        split.AddChild(panel);
        // Load is async void, so BuildBody returns before the ladder arrives and the list starts
        // out empty.
        Load();
    }

    // ---------------------------------------------------------------- liste

    private async void Load()
    {
        _loading = true;
        // An empty Fill clears the previous rows and column headers right away; because _loading
        // is set, no row is selected yet.
        Fill([], null);
        _ladderInfo.Text = Ui.Colored(MainNode.Session.Live ? "Le serveur cherche des châteaux…" : "", Ui.Muted);
        LadderResponse ladder = null;
        string error = null;
        if (MainNode.Session.Live)
        {
            // Only ServerException is caught; its message is shown in the ladder info line and the
            // target list stays empty.
            try { ladder = await Server.LadderAsync(); }
            catch (ServerException e) { error = e.Message; }
        }
        // The screen may have been freed during the await, for example after a tab switch, so
        // nothing below may touch its nodes.
        if (!GodotObject.IsInstanceValid(this)) return;
        _loading = false;
        var targets = new List<RaidTarget>();
        _sections.Clear();
        if (ladder != null)
        {
            // Width of the player's own band, at least 1; it labels lower-band entries on the
            // assumption that every band has this width. For example, BandLow 1400 and BandHigh
            // 1499 give 100, so an entry with BandLow 1300 is labelled 1300–1399.
            int width = Mathf.Max(1, ladder.Player.BandHigh - ladder.Player.BandLow + 1);
            // Section d'amis en tête.
            void Section(IEnumerable<LadderEntry> entries, System.Func<LadderEntry, string> header)
            {
                foreach (var entry in entries)
                {
                    targets.Add(RaidTarget.FromLadder(entry));
                    _sections.Add(header(entry));
                }
            }
            Section(ladder.Friends, _ => "Vos amis · toutes lignes de cote");
            // Widenings 0 means the castles come from the player's own band; otherwise the label
            // shows the widened range Low–High.
            Section(ladder.Castles, e => ladder.Widenings == 0 ? $"Votre ligne · {ladder.Low}–{ladder.High}" : $"Recherche élargie · {ladder.Low}–{ladder.High}");
            Section(ladder.Lower, e => $"Ligne du dessous · {e.BandLow}–{e.BandLow + width - 1}");
        }
        if (!MainNode.Session.Live)
        {
            // Monde solo : châteaux importés à la main.
            targets.AddRange(MainNode.Session.ImportedTargets());
        }
        // Priority: ladder summary, then the server error in red, then the solo-world hint.
        _ladderInfo.Text = ladder != null ? LadderText(ladder) : error != null ? Ui.Colored(error, Ui.Bad) : SoloText();
        Fill(targets, ladder);
    }

    private string LadderText(LadderResponse l)
    {
        var p = l.Player;
        var text = $"Votre cote (Glicko-2) : [b]{p.Rating}[/b] ±{p.Deviation} ({p.Games} raid(s) classé(s)) · ligne [b]{p.BandLow}–{p.BandHigh}[/b]";
        // With no published castles at all, returns only the rating line and the campaign hint.
        if (l.TotalCastles == 0)
            return text + "\n" + Ui.Colored("Aucun château publié par un autre joueur pour l'instant. Entraînez-vous dans l'onglet Campagne.", Ui.Muted);
        string extra = (l.Lower.Count > 0 ? $" · {l.Lower.Count} dans les lignes du dessous" : "")
                     + (l.Friends.Count > 0 ? $" · {l.Friends.Count} château(x) d'amis" : "");
        return text + "\n" + (l.Widenings == 0
            ? Ui.Colored($"{l.Castles.Count} château(x) dans votre ligne de cote", Ui.Good)
            : Ui.Colored($"Votre ligne est vide : recherche élargie à {l.Low}–{l.High} ({l.Widenings} ligne(s) de chaque côté)", Ui.Gold))
            + Ui.Colored(extra + ".", Ui.Muted);
    }

    private static string SoloText() =>
        Ui.Colored($"Monde solo : pas de classement. Les châteaux importés sont pillables : déposez leurs fichiers .json dans {GameSession.Global("user://chateaux_importes")}.", Ui.Muted);

    /// <summary>Tableau : une ligne par château, avec ses statistiques (clic = détail, double-clic = héros).</summary>
    private void Fill(List<RaidTarget> targets, LadderResponse ladder)
    {
        _targets = targets;
        _rows.Clear();
        // QueueFree removes nodes at the end of the frame, so both the rows and the header cells
        // are cleared here before new ones are added.
        foreach (var child in _list.GetChildren().Concat(_columns.GetChildren()))
            child.QueueFree();
        bool online = ladder != null;
        _columns.AddChild(Ui.Spacer(8, 0));
        AddColumn(_columns, "Château", 250);
        AddColumn(_columns, "Niv.", 46);
        // Column widths must match the cell widths in BuildRow (250, 46, 56, then 96 online or 70
        // offline, then 70) for headers to line up.
        AddColumn(_columns, online ? "Cote" : "Défi", 56);
        AddColumn(_columns, online ? "Gain / perte" : "Butin", online ? 96 : 70);
        AddColumn(_columns, "Record", 70);
        // Le château dont vous venez de voir la fiche (ou l'onglet Amis) ressort au retour de l'attaque.
        var pending = MainNode.Session.PendingTarget;
        // Focus takes precedence over the pending target. FindIndex returns -1 for an unknown id,
        // and Max turns that into 0, so the first row is highlighted.
        string focus = Focus ?? pending?.Castle.Id;
        _selected = Mathf.Max(0, focus == null ? 0 : _targets.FindIndex(t => t.Castle.Id == focus));
        if (!_loading) Focus = null;
        string currentSection = null;
        for (int i = 0; i < _targets.Count; i++)
        {
            // Copies the index for the closures below, which run later on click.
            int index = i;
            // A header is written only when the section changes from the previous target, so
            // consecutive entries of one section share a single title.
            if (i < _sections.Count && _sections[i] != currentSection)
            {
                currentSection = _sections[i];
                _list.AddChild(Ui.Title(currentSection, 12, Ui.Gold));
            }
            var row = BuildRow(_targets[i]);
            row.Clicked += () => Select(index);
            row.DoubleClicked += () => ChooseHero(_targets[index]);
            _rows.Add(row);
            _list.AddChild(row);
        }
        // Skipped during loading because the list is empty then, and Select would show the "no
        // castle" message too early.
        if (!_loading) Select(_selected);
    }

    private static void AddColumn(HBoxContainer row, string text, float width)
    {
        var l = Ui.Title(text, 11, Ui.Muted);
        l.CustomMinimumSize = new Vector2(width, 0);
        row.AddChild(l);
    }

    // ---------------------------------------------------------------- statistiques

    /// <summary>Mémoire de ce château, indice de défi, butin estimé et bouclier — pour le tableau et la fiche.</summary>
    private (CastleRecord record, double challenge, LootBreakdown estimate, bool shielded) Stats(RaidTarget target)
    {
        var p = Profile;
        var castle = target.Castle;
        // Records are looked up by PlayerProfile.RecordKey; an unknown castle gets a fresh
        // CastleRecord, so its attempt count starts at zero.
        var record = p.Records.TryGetValue(PlayerProfile.RecordKey(castle), out var r) ? r : new CastleRecord();
        // Compares the castle's level with the raider's level; the colour thresholds and the
        // "déconseillé" advice read this value.
        double challenge = Curves.ChallengeIndex(castle.Level, p.Raider.Level).ToDouble();
        bool shielded = p.IsShielded(castle.Id, DateTime.UtcNow);
        // Passes Attempts + 1, so the estimate is for the next try, and passes the shield state so
        // a shielded castle's reduced loot is included.
        var estimate = LootCalculator.Compute(target.Defender.Stock, target.Defender.Level, p.Raider.Level,
            true, castle.RoomCount, castle.RoomCount, record.Attempts + 1, shielded);
        return (record, challenge, estimate, shielded);
    }

    /// <summary>
    /// Up to 1.15 is green, up to 1.3 gold, above that red. For example, 1.2 is gold, while 1.31 is
    /// red and also triggers the advice text in Select.
    /// </summary>
    private static Color ChallengeColor(double ci) => ci <= 1.15 ? Ui.Good
        : ci <= 1.3 ? Ui.Gold : Ui.Bad;

    /// <summary>Une ligne = une carte : nom + niveau + défi (ou cote) + butin (ou gain) + record. Clic = fiche technique.</summary>
    private CardButton BuildRow(RaidTarget target)
    {
        var (record, challenge, estimate, _) = Stats(target);
        var row = Ui.HBox(8);
        void Cell(string text, float w, Color c)
        {
            var l = Ui.Label(text, 14, c, false);
            l.CustomMinimumSize = new Vector2(w, 0);
            l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(l);
        }
        var names = Ui.VBox(0);
        names.CustomMinimumSize = new Vector2(250, 0);
        names.AddChild(Ui.Label(target.Castle.Name, 15, Ui.Text, false));
        // The subtitle turns steel for friends' castles; Ranked is null for imported castles, so
        // they keep the muted colour.
        names.AddChild(Ui.Label(target.Origin + " · " + target.Defender.Name, 11, target.Ranked?.Friend == true ? Ui.Steel : Ui.Muted, false));
        row.AddChild(names);
        Cell(target.Castle.Level.ToString(), 46, Ui.Text);
        if (target.Ranked != null)
        {
            var entry = target.Ranked;
            Cell(entry.Summary.Rating.Rating.ToString(), 56, Ui.Text);
            // Friendly raids leave ratings unchanged, so the word "amical" replaces the win/loss
            // numbers.
            Cell(entry.Friend ? "amical" : $"+{entry.WinGain} / {entry.LossCost}", 96, entry.Friend ? Ui.Steel : Ui.Gold);
        }
        else
        {
            Cell($"{challenge:0.00}", 56, ChallengeColor(challenge));
            Cell($"{estimate.AttackerGain}", 70, Ui.Gold);
        }
        // The best time appears once any time has been recorded, but it is green only if the
        // castle has been beaten at least once.
        Cell(record.BestTicks > 0 ? Ui.FormatTime(record.BestTicks) : "—", 70, record.Victories > 0 ? Ui.Good : Ui.Muted);
        return new CardButton(row);
    }

    private void Select(int index)
    {
        // With no targets, the panel shows only a hint and a campaign button, and _selected is
        // left as it was.
        if (_targets.Count == 0)
        {
            foreach (Node child in _detail.GetChildren())
                child.QueueFree();
            _detail.AddChild(Ui.Label(MainNode.Session.Live
                ? "Aucun château à piller pour l'instant."
                : "Aucun château importé dans le monde solo.", 15, Ui.Muted, false));
            _detail.AddChild(Ui.Button("Campagne : le tutoriel  [M]", () => Open(MainNode, MenuTab.RaiderCampaign), 14));
            return;
        }
        // The clamp keeps an out-of-range index, such as one kept from a longer earlier list,
        // inside the current list.
        _selected = Mathf.Clamp(index, 0, _targets.Count - 1);
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].Selected = i == _selected;
        foreach (Node child in _detail.GetChildren())
            child.QueueFree();

        var target = _targets[_selected];
        var castle = target.Castle;
        var (record, challenge, estimate, shielded) = Stats(target);

        _detail.AddChild(Ui.Title(castle.Name, 20, Ui.Gold));
        _detail.AddChild(Ui.Label($"{target.Origin} : {target.Defender.Name} · version {castle.Version}", 12, Ui.Muted, false));
        var picture = Ui.HBox(8);
        picture.AddChild(new CastlePlan(castle, new Vector2(150, 120), fill: false));
        picture.AddChild(new CastleMiniMap(castle, new Vector2(332, 120)) { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        _detail.AddChild(picture);
        _detail.AddChild(Ui.Label(target.Pitch, 13, Ui.Text));
        _detail.AddChild(Ui.Rule());

        // Ladder entries use the server's Challenge value, not the local one from Stats. This
        // branch returns early, so ladder castles never get the AI demo button.
        if (target.Ranked is {} entry)
        {
            var s = entry.Summary;
            string advice = entry.Challenge > 1.3 ? Ui.Colored("  (écart > 30 % : déconseillé)", Ui.Bad) : "";
            // The domain and chest loot lines are added only when their combined Éclats and
            // essence are above zero.
            _detail.AddChild(Ui.Rich(
                $"Cote du château [b]{s.Rating.Rating}[/b] ±{s.Rating.Deviation} ({s.Raids} raid(s), {s.Defenses} défense(s) tenue(s))\n" +
                (entry.Friend
                    ? Ui.Colored("Raid amical : votre cote et celle du château ne changent pas ; le butin et le domaine se pillent comme ailleurs.", Ui.Steel) + "\n"
                    : $"Victoire : {Ui.Colored($"[b]+{entry.WinGain}[/b]", Ui.Good)} · échec : {Ui.Colored($"[b]{entry.LossCost}[/b]", Ui.Bad)} à votre cote\n") +
                $"Niveau [b]{castle.Level}[/b] · {castle.RoomCount} salles · {s.Threat} BM · indice de défi {Ui.Colored($"{entry.Challenge:0.00}", ChallengeColor(entry.Challenge))}{advice}\n" +
                (entry.DomainEclats + entry.DomainEssence > 0
                    ? $"En cassant ses bâtiments de production : {Ui.Colored($"[b]{entry.DomainEclats} Éclats[/b]", Ui.Gold)} et {Ui.Colored($"[b]{entry.DomainEssence} essence[/b]", Ui.Rooms)} (pour votre château)\n" : "") +
                (entry.ChestEclats + entry.ChestEssence > 0
                    ? $"En plus, si vous finissez le donjon, ses coffres : {Ui.Colored($"[b]{entry.ChestEclats} Éclats[/b]", Ui.Gold)} et {Ui.Colored($"[b]{entry.ChestEssence} essence[/b]", Ui.Rooms)}\n" : "") +
                Ui.Colored("Le contenu des salles reste secret : le serveur l'envoie salle par salle pendant le raid.", Ui.Muted), 14
            ));
            _detail.AddChild(Ui.Spacer(0, 4));
            var play = Ui.PrimaryButton("Choisir le héros  ›", () => ChooseHero(target), 18);
            play.CustomMinimumSize = new Vector2(0, 48);
            _detail.AddChild(play);
            return;
        }

        string advisory = challenge > 1.3 ? Ui.Colored("  (écart > 30 % : déconseillé)", Ui.Bad) : "";
        // The talents line is added only when the castle has at least one talent or customised
        // element.
        string extra = castle.Talents.Count + castle.Customization.Count == 0 ? ""
            : $"\nTalents appris {castle.Talents.Count} · éléments personnalisés {castle.Customization.Count}";
        _detail.AddChild(Ui.Rich(
            $"Niveau [b]{castle.Level}[/b] · {castle.RoomCount} salles · {CastleRules.TotalCost(castle)} BM\n" +
            $"Indice de défi [b]{Ui.Colored($"{challenge:0.00}", ChallengeColor(challenge))}[/b]{advisory}{extra}", 14));
        _detail.AddChild(Ui.Rich(
            $"Essais {record.Attempts} · victoires {record.Victories} · {(record.BestTicks > 0 ? "record " + Ui.FormatTime(record.BestTicks) : "pas de record")}\n" +
            $"Butin si victoire : {Ui.Colored($"[b]{estimate.AttackerGain} Éclats[/b]", Ui.Gold)} (essai n° {record.Attempts + 1})" +
            (shielded ? "\n" + Ui.Colored("Bouclier actif : butin ×0,25", new Color(0.5f, 0.82f, 1f, 1f)) : "") +
            $"\nButin : sur les monstres tués ({GameContent.Current.Inventory.Drops.MonsterPercent} %), près des pièges, et sur le Gardien", 14));
        _detail.AddChild(Ui.Spacer(0, 4));
        var btn = Ui.PrimaryButton("Choisir le héros  ›", () => ChooseHero(target), 18);
        btn.CustomMinimumSize = new Vector2(0, 48);
        _detail.AddChild(btn);
        // Starts a test raid with the Expert bot on a fresh seed at the raider's level, then comes
        // back to this screen.
        var watch = Ui.Button("Regarder l'IA Expert", () => MainNode.StartRaid(new RaidRequest
        {
            Castle = castle, Defender = target.Defender, HeroLevel = Profile.Raider.Level,
            Seed = GameSession.NewSeed(), Purpose = RaidPurpose.Test,
            Bot = BotProfile.Expert, ReturnTo = Screen.RaidSelect,
        }), 14);
        _detail.AddChild(watch);
    }

    /// <summary>Le héros se choisit sur un écran dédié, avant toute saisie de runes.</summary>
    private void ChooseHero(RaidTarget target)
    {
        // Hero selection reads this pending target, and Fill also uses it on return to highlight
        // the same castle again.
        MainNode.Session.PendingTarget = target;
        Callable.From(MainNode.ShowHeroSelect).CallDeferred();
    }
}
