/*
 * Lets the player edit their draft castle (the profile's Draft object) in place and drive tests,
 * analysis and publishing from one Godot screen. BuildBody creates the controls once. Every edit
 * to the draft then goes through Changed, which counts the edit, saves the session and calls
 * Refresh. Refresh rebuilds the toolbar, palette, behaviour panel, rule list and details, and
 * finally asks the canvas to redraw. The EditorCanvas reads the public state properties (Draft,
 * RoomIndex, Tool, Slots, selection) and calls back into ClickAt, ClickSlot, AimableAt and Aim. An
 * AI analysis is kept together with the JSON of the draft it was run on, so it shows only while
 * the draft is unchanged.
 */
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Online;
using Godot;

namespace Forteresse.Client;

/// <summary>L'éditeur de château : plan + palette d'éléments dans un panneau central, zoomable,
/// à déplacer avec la molette, la souris au milieu ou Maj ; tester, analyser par simulation,
/// publier sur le serveur.</summary>
[global::Godot.ScriptPath("res://scripts/ArchitectScreen.cs")]
public partial class ArchitectScreen : ShellScreen
{
    private static readonly System.Globalization.CultureInfo CultureInfoFr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Groupe dont la palette est affichée (gardé d'une ouverture de l'éditeur à l'autre).</summary>
    private static PaletteGroup _group = PaletteGroup.Monsters;

    private Main _main;
    /// <summary>
    /// The same object as Profile.Draft, so every edit here changes the profile directly;
    /// Session.Save is what persists it.
    /// </summary>
    private CastleData _draft;

    /// <summary>
    /// Selected zone: values 0 to RoomCount-1 are rooms, and RoomCount itself stands for the
    /// entrance. Refresh clamps the value to that range.
    /// </summary>
    private int _room;
    private EditorTool _tool = EditorTool.Place;
    private ElementKind _kind = ElementKind.Spikes;
    /// <summary>
    /// Only used for special kinds (mini-boss, production building). ClickAt ignores it for other
    /// kinds, and choosing a regular card resets it to null.
    /// </summary>
    private string _placeId;
    /// <summary>
    /// Angle for the next placement, in tenths of a degree in world orientation; each placement
    /// converts it into the room's own frame.
    /// </summary>
    private int _placeAngle;
    private ValidationReport _report;
    /// <summary>
    /// JSON of the draft that _report was computed from; CurrentReport compares it with the current
    /// DraftJson.
    /// </summary>
    private string _reportFor;

    private EditorCanvas _canvas;
    private PanelContainer _behaviorPanel;
    private PlacedElement _selected;
    /// <summary>
    /// Room of _selected, or -1 when nothing was ever selected. Refresh drops the selection once
    /// that room is gone or no longer contains the element.
    /// </summary>
    private int _selectedRoom = -1;
    /// <summary>
    /// The guardian is handled in two steps: _guardianSelected opens its panel, and _guardianHeld
    /// means the next click on the plan tries to drop it.
    /// </summary>
    private bool _guardianHeld;
    private bool _guardianSelected;
    private Label _roomTitle;
    private Button _moveButton;
    private HBoxContainer _groupTabs;
    private HBoxContainer _palette;
    private Label _budget, _roomsLabel, _hover, _status;
    private ProgressBar _budgetBar, _roomsBar;
    private RichTextLabel _issues, _details;
    private LineEdit _name;
    private Button _publish, _talentsButton, _workshopButton;
    private bool _moving;
    /// <summary>
    /// Edit counter: bumped by every change, so the cached JSON below is rebuilt only after the
    /// draft may have changed.
    /// </summary>
    private int _edits;
    /// <summary>
    /// Starts at -1 so the first read of DraftJson always serialises, even with zero edits.
    /// </summary>
    private int _jsonEdits = -1;
    private string _json = "";

    public PlayerProfile Profile => _main.Session.Profile;

    /// <summary>Brouillon (JSON) que le créateur a terminé en test.</summary>
    public static string CreatorClearedJson { get; set; }

    /// <summary>
    /// Godot creates script instances through a parameterless constructor; the working constructor
    /// is the one that takes Main.
    /// </summary>
    public ArchitectScreen() { }

    /// <summary>
    /// Registers the screen under the Builder menu tab.
    /// </summary>
    public ArchitectScreen(Main main) : base(main, MenuTab.Builder)
    {
        _main = main;
    }

    protected override void BuildBody()
    {
        // The author is stamped with the current profile name each time the screen is built.
        _draft = Profile.Draft;
        _draft.Author = Profile.Name;

        var row = Ui.HBox(12);
        Place(row, 12, 8, 12, 10);

        // Gauche : la vue du château, où le plan se dessine, et la barre d'outils.
        var left = Ui.VBox(6);
        left.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(left);

        // Clipping keeps the zoomed or panned plan inside its area. The HUD, room bar and
        // behaviour panel are added after the canvas as siblings, so they draw on top of it.
        var canvasArea = new Control
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipContents = true,
        };
        left.AddChild(canvasArea);
        _canvas = new EditorCanvas(this);
        _canvas.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        canvasArea.AddChild(_canvas);
        var hud = Ui.VBox(2);
        hud.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomWide);
        // Anchored to the bottom edge with an 84-pixel strip; ignoring the mouse keeps the strip
        // from swallowing clicks meant for the canvas beneath.
        hud.OffsetTop = -84;
        hud.OffsetLeft = 8;
        hud.OffsetRight = -8;
        hud.MouseFilter = Control.MouseFilterEnum.Ignore;
        canvasArea.AddChild(hud);
        hud.AddChild(Ui.Label(
            "Clic gauche : choisir, poser · Clic droit : retirer · Molette : zoom · " +
            "Clic du milieu ou Maj + glisser : déplacer la vue · R : orienter (lance-flammes, lame, " +
            "regard d'un monstre) · Cône clair : vision d'un monstre · " +
            "Cercles : Traqueur (rouge), Garde (bleu), Agressif (aucun)",
            14 - 3, Ui.Muted, wrap: true));
        _hover = Ui.Label("", 14, Ui.Text);
        _hover.ClipText = true;
        hud.AddChild(_hover);
        _status = Ui.Label("", 13, Ui.Gold, wrap: true);
        hud.AddChild(_status);

        canvasArea.AddChild(BuildRoomBar());
        // RefreshBehaviorPanel later reads child 0 of this panel as the VBox that holds its
        // controls.
        _behaviorPanel = Ui.PanelBox(Ui.VBox(4), 8);
        _behaviorPanel.Position = new Vector2(8, 96);
        canvasArea.AddChild(_behaviorPanel);

        left.AddChild(BuildToolbar());

        // Droite : palette, actions, compte rendu.
        row.AddChild(BuildRightPanel());

        // Fills every label and list that was created empty above.
        Refresh();
    }

    /// <summary>Nom de la zone et outils d'orientation par-dessus le plan.</summary>
    private Control BuildRoomBar()
    {
        var col = Ui.VBox(4);
        _roomTitle = Ui.Label("", 13, Ui.Gold, wrap: true);
        _roomTitle.CustomMinimumSize = new Vector2(380, 0);
        col.AddChild(_roomTitle);

        var row = Ui.HBox(4);
        // One step is a sixth of a turn; the title shows the rotation as steps × 60°.
        row.AddChild(Ui.Button("↺", () => RotateZone(-1), 12));
        row.AddChild(Ui.Button("↻", () => RotateZone(+1), 12));
        _moveButton = Ui.Button("Déplacer", ToggleMove, 12);
        row.AddChild(_moveButton);
        row.AddChild(Ui.Button("− Salle", () => RemoveRoom(), 12));
        row.AddChild(Ui.Button("Vue d'ensemble", () => _canvas.Fit(), 12));
        col.AddChild(row);

        var panel = Ui.PanelBox(col, 8);
        panel.Position = new Vector2(8, 8);
        return panel;
    }

    /// <summary>Barre du bas : groupes d'éléments, budget, salles et palette horizontale.</summary>
    private Control BuildToolbar()
    {
        var col = Ui.VBox(6);

        var top = Ui.HBox(4);
        col.AddChild(top);
        _groupTabs = Ui.HBox(4);
        top.AddChild(_groupTabs);
        top.AddChild(Ui.Spacer(0, 0, expand: true));
        // The out parameters fill _budget and _budgetBar, which Refresh updates on each edit.
        top.AddChild(LabeledBar("Menace", Ui.Threat, out _budget, out _budgetBar));
        top.AddChild(Ui.Spacer(10, 0, expand: false));
        top.AddChild(LabeledBar("Salles", Ui.Rooms, out _roomsLabel, out _roomsBar));

        // Only horizontal scrolling; the minimum height of 104 fits one row of cards.
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 104),
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _palette = Ui.HBox(6);
        scroll.AddChild(_palette);
        col.AddChild(scroll);

        return Ui.PanelBox(col, 8);
    }

    /// <summary>
    /// Rebuilds tabs and palette from scratch on every call, so selection highlights always match
    /// _tool, _kind and _placeId.
    /// </summary>
    private void RefreshToolbar()
    {
        // The old buttons are queued for freeing and removed at the end of the frame; the new ones
        // are added right after.
        foreach (var node in _groupTabs.GetChildren().Concat(_palette.GetChildren()))
            node.QueueFree();

        foreach (var (group, label) in new[]
        {
            (PaletteGroup.Rooms, "Salles"),
            (PaletteGroup.Monsters, "Monstres"),
            (PaletteGroup.Traps, "Pièges"),
            (PaletteGroup.Buildings, "Bâtiments"),
            (PaletteGroup.Tools, "Outils"),
        })
        {
            var tab = Ui.Button(label.ToUpperInvariant(), () =>
            {
                // Switching tabs drops a guardian being held, so a click in the new tab is not
                // taken as a drop.
                _group = group;
                _guardianHeld = false;
                Refresh();
            }, 12);
            tab.AddThemeFontOverride("font", Ui.Caps);
            if (group == _group) Ui.Style(tab, selected: true);
            _groupTabs.AddChild(tab);
        }

        // The Rooms tab shows room types for the selected zone instead of elements.
        if (_group == PaletteGroup.Rooms)
        {
            RefreshRoomTypes();
            return;
        }

        if (_group == PaletteGroup.Tools)
        {
            // Choosing a tool only rebuilds the toolbar, since nothing in the draft changes.
            foreach (var (tool, name, hint) in new[]
            {
                (EditorTool.Erase, "Gomme", "Retirer un élément (ou clic droit)."),
                (EditorTool.Rotate, "Orienter", "Glisser depuis un lance-flammes, une lame, un lance-dards ou un monstre posé : " +
                    "il se tourne vers la souris, à n'importe quel angle."),
            })
            {
                var body = Ui.VBox(4);
                body.CustomMinimumSize = new Vector2(150, 84);
                body.AddChild(Ui.Title(name, 12, Ui.Gold));
                body.AddChild(Ui.Label(hint, 11, Ui.Muted, wrap: true));
                var card = new CardButton(body) { Selected = _tool == tool };
                card.Clicked += () =>
                {
                    _tool = tool;
                    SetStatus(hint);
                    RefreshToolbar();
                };
                _palette.AddChild(card);
            }
            return;
        }

        // Éléments posables du groupe.
        foreach (var def in ContentDb.Placeable
            .Where(d => _group switch
            {
                PaletteGroup.Monsters => d.Category == ElementCategory.Monster,
                PaletteGroup.Traps => d.Category == ElementCategory.Trap,
                _ => ElementIds.IsBreakable(d.Kind),
            })
            .OrderBy(d => d.UnlockLevel)
            .ThenBy(d => (int)d.Kind))
        {
            var kind = def.Kind;
            // Locked cards stay visible but dimmed; clicking one only explains at which castle
            // level it unlocks.
            var locked = def.UnlockLevel > _draft.Level;

            var cell = Ui.VBox();
            cell.CustomMinimumSize = new Vector2(112, 0);
            cell.AddChild(new ElementPreview(kind, new Vector2(112, 52)));
            var name = Ui.Label(def.Name, 11, Ui.Text);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.ClipText = true;
            name.CustomMinimumSize = new Vector2(112, 0);
            cell.AddChild(name);
            // The cost is asked for the selected room, so the same card can show a different price
            // after another zone is selected. A cost of 0 is shown as free.
            var cost = CastleRules.ElementCost(_draft, _room, kind);
            var summary = Ui.Label(locked ? $"niveau {def.UnlockLevel}" : (cost == 0 ? "gratuit" : $"{cost} BM"), 11,
                locked ? Ui.Bad : Ui.Threat);
            summary.HorizontalAlignment = HorizontalAlignment.Center;
            cell.AddChild(summary);

            var card = new CardButton(cell)
            {
                Selected = _tool == EditorTool.Place && _kind == kind,
                Dimmed = locked,
                TooltipText = locked
                    ? $"{def.Description}\nSe débloque au niveau {def.UnlockLevel} du château."
                    : def.Description,
            };
            card.Clicked += () =>
            {
                if (locked)
                {
                    SetStatus($"{def.Name} se débloque au niveau {def.UnlockLevel} du château " +
                        $"(niveau actuel : {_draft.Level}). L'essence fait monter le château de niveau.");
                    return;
                }
                // Resetting _placeId keeps a regular kind from carrying the id of a previously
                // chosen special card.
                _tool = EditorTool.Place;
                _kind = kind;
                _placeId = null;
                SetStatus(def.Description);
                RefreshToolbar();
            };
            _palette.AddChild(card);
        }

        // Special cards come after the regular ones in the same palette.
        if (_group == PaletteGroup.Monsters)
            AddMiniBossCards();
        else if (_group == PaletteGroup.Buildings)
            AddProductionBuildingCards();
    }

    /// <summary>Carte d'un élément de groupe pris à part (mini-boss, bâtiment de production).</summary>
    private void AddSpecialCard(ElementKind kind, string id, string name, string detail, Color detailColor,
        string tooltip, string refusal)
    {
        var cell = Ui.VBox();
        cell.CustomMinimumSize = new Vector2(112, 0);
        cell.AddChild(new ElementPreview(kind, new Vector2(112, 52), id));
        var title = Ui.Label(name, 11, Ui.Text);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.ClipText = true;
        title.CustomMinimumSize = new Vector2(112, 0);
        cell.AddChild(title);
        var text = Ui.Label(detail, 11, detailColor);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        cell.AddChild(text);

        // Several cards share one kind (every mini-boss is MiniBoss), so a card counts as selected
        // only when _placeId matches its id too. A non-null refusal dims the card and turns a
        // click into an explanation.
        var card = new CardButton(cell)
        {
            Selected = _tool == EditorTool.Place && _kind == kind && _placeId == id,
            Dimmed = refusal != null,
            TooltipText = refusal == null ? tooltip : $"{tooltip}\n{refusal}",
        };
        card.Clicked += () =>
        {
            if (refusal != null)
            {
                SetStatus($"{name} : {refusal}");
                return;
            }
            _tool = EditorTool.Place;
            _kind = kind;
            _placeId = id;
            SetStatus(tooltip);
            RefreshToolbar();
        };
        _palette.AddChild(card);
    }

    /// <summary>Les cartes des mini-boss, à poser dans une salle avec un bâtiment de production.</summary>
    private void AddMiniBossCards()
    {
        foreach (var mb in ContentDb.MiniBosses)
        {
            var locked = mb.UnlockLevel > _draft.Level;
            // The refusal is set only while the mini-boss is locked, so an unlocked one always
            // selects on click.
            AddSpecialCard(ElementKind.MiniBoss, mb.Id, mb.Name,
                locked ? $"niveau {mb.UnlockLevel}" : $"{mb.Cost} BM",
                locked ? Ui.Bad : Ui.Threat,
                $"Mini-boss : {mb.Description} " +
                "Se pose dans une salle qui contient un bâtiment de production (un mini-boss par bâtiment), " +
                "ni dans la première salle ni dans la salle de sortie.",
                locked ? $"se débloque au niveau {mb.UnlockLevel} du château (niveau actuel : {_draft.Level})" : null);
        }
    }

    /// <summary>Les bâtiments de production possédés, posables dans une salle du château.</summary>
    private void AddProductionBuildingCards()
    {
        var owned = Profile.Domain;
        // Without owned buildings, the palette shows one info card with no click handler.
        if (owned.Count == 0)
        {
            var col = Ui.VBox(4);
            col.CustomMinimumSize = new Vector2(320, 84);
            col.AddChild(Ui.Title("Bâtiments de production", 12, Ui.Gold));
            col.AddChild(Ui.Label("Construisez-les dans l'onglet Domaine [D], puis posez-les ici : " +
                "ils ne produisent que posés dans le château publié.", 11, Ui.Muted, wrap: true));
            _palette.AddChild(new CardButton(col));
            return;
        }
        foreach (var b in owned)
        {
            var def = Domain.Def(b.Id);
            // Buildings whose id has no definition are skipped.
            if (def == null) continue;
            // Looks through every room. A building already placed gets a refusal, so the palette
            // can place each owned building at most once.
            var placed = _draft.Rooms.Any(r => r.Elements.Any(
                e => e.Kind == ElementKind.ProductionBuilding && e.Id == b.Id));
            AddSpecialCard(ElementKind.ProductionBuilding, b.Id, def.Name,
                placed ? "posé" : $"niveau {b.Level}",
                placed ? Ui.Good : Ui.Rooms,
                $"{def.Name} : ne produit que posé dans le château publié. La moitié de sa réserve est " +
                $"protégée ; un pilleur qui le casse " +
                $"emporte {GameContent.Current.Domain.BreakPercent} % du reste. Ni dans la première salle " +
                "ni dans la salle de sortie.",
                placed ? "déjà posé dans le château (retirez-le pour le déplacer)" : null);
        }
    }

    /// <summary>Palette des types de salles qu'on peut donner à la zone sélectionnée.</summary>
    private void RefreshRoomTypes()
    {
        var map = new CastleMap(_draft);
        // The entrance has no room type, so it only gets an explanation card.
        if (map.IsEntrance(_room))
        {
            var info = Ui.VBox(4);
            info.CustomMinimumSize = new Vector2(320, 84);
            info.AddChild(Ui.Title("Entrée", 12, Ui.Gold));
            info.AddChild(Ui.Label(
                "Une clairière devant la porte du château, d'où part le héros. Ce n'est pas une salle : elle ne " +
                "compte pas dans le nombre de salles et ne reçoit ni monstre ni piège. On peut la déplacer " +
                "et la tourner.",
                11, Ui.Muted, wrap: true));
            _palette.AddChild(new CardButton(info));
            return;
        }

        var current = map.Type(_room);
        // Only types of the same RoomKind as the current type are offered, so a room changes type
        // but never kind.
        foreach (var type in GameContent.Current.Build.Buildable
            .Where(t => t.Kind == current.Kind).OrderBy(t => t.UnlockLevel))
        {
            // CanUseRoomType returns null when the type is allowed and a reason otherwise; the
            // click handler asks again before applying the type.
            var locked = CastleRules.CanUseRoomType(_draft, type) != null;
            var cell = Ui.VBox();
            cell.CustomMinimumSize = new Vector2(112, 0);
            cell.AddChild(new RoomTypePreview(type, new Vector2(112, 56)));
            var name = Ui.Label(type.Name, 11, Ui.Text);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.ClipText = true;
            name.CustomMinimumSize = new Vector2(112, 0);
            cell.AddChild(name);
            // One passage gives "1 passage", two give "2 passages".
            var summaryText = locked ? $"niveau {type.UnlockLevel}" : $"{type.Passages.Count} passage{(type.Passages.Count > 1 ? "s" : "")}";
            var summary = Ui.Label(summaryText, 11, locked ? Ui.Bad : Ui.Rooms);
            summary.HorizontalAlignment = HorizontalAlignment.Center;
            cell.AddChild(summary);

            var card = new CardButton(cell)
            {
                Selected = ReferenceEquals(type, current),
                Dimmed = locked,
                TooltipText = locked
                    ? $"{type.Description}\nSe débloque au niveau {type.UnlockLevel} du château."
                    : type.Description,
            };
            card.Clicked += () =>
            {
                var why = CastleRules.CanUseRoomType(_draft, type);
                if (why != null)
                {
                    SetStatus($"{why} (niveau actuel : {_draft.Level}). Un nouveau type de salle se débloque tous les 5 niveaux.");
                    return;
                }
                SetRoomType(type);
            };
            _palette.AddChild(card);
        }
    }

    private Control BuildRightPanel()
    {
        var col = Ui.VBox(6);
        var panel = Ui.PanelBox(col, 10);
        panel.CustomMinimumSize = new Vector2(268, 0);

        col.AddChild(Ui.Title("Nom du château", 11, Ui.Muted));
        _name = new LineEdit { Text = _draft.Name, MaxLength = 40 };
        // Every keystroke goes through Changed, so the name is saved and the whole screen
        // refreshed as it is typed.
        _name.TextChanged += t => { _draft.Name = t; Changed(); };
        col.AddChild(_name);

        var track = Profile.CastleTrack;
        var maxLevel = GameContent.Current.Progression.MaxLevel;
        var levelRow = Ui.HBox(8);
        levelRow.AddChild(Ui.Label($"Château niveau {track.Level} / {maxLevel}", 14, Ui.Gold));
        levelRow.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        // Below the maximum level the label shows essence progress; at the maximum it shows
        // encrage stones instead.
        levelRow.AddChild(Ui.Label(track.Level < maxLevel ? $"{track.Xp} / {track.XpToNext} essence"
            : $"{Profile.EncrageStones} pierre(s) d'encrage", 12, Ui.Rooms));
        col.AddChild(levelRow);
        // The max of 1 keeps the bar from getting a zero maximum when XpToNext is 0.
        col.AddChild(Ui.Bar(track.Xp, Math.Max(1, track.XpToNext), Ui.Rooms, 6));
        // Picks the first entry of ContentDb.ByUnlock whose unlock level is above the castle
        // level; with none left, the sentence is omitted.
        var nextUnlock = ContentDb.ByUnlock.FirstOrDefault(d => d.UnlockLevel > track.Level);
        col.AddChild(Ui.Label(
            "L'essence vient du domaine, des tentatives des attaquants et de leur mort." +
            $"{(nextUnlock != null ? $" Prochain déblocage : {nextUnlock.Name} (niveau {nextUnlock.UnlockLevel})." : "")} " +
            $"Au niveau {maxLevel}, l'essence devient des pierres d'encrage.",
            11, Ui.Muted, wrap: true));

        var talents = Ui.HBox(6);
        col.AddChild(talents);
        _talentsButton = Ui.Button("", () =>
        {
            // Subject is set before the CastleTalents tab is opened.
            TalentScreen.Subject = "chateau";
            Open(_main, MenuTab.CastleTalents);
        }, 12);
        _workshopButton = Ui.Button("", () => Open(_main, MenuTab.Workshop), 12);
        foreach (var b in new[] { _talentsButton, _workshopButton })
        {
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            talents.AddChild(b);
        }

        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        col.AddChild(grid);
        // Adds a button as a cell of the two-column action grid.
        void Wide(Button b)
        {
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            b.ClipText = true;
            grid.AddChild(b);
        }
        Wide(Ui.Button("Tester (jouer)", TestPlay, 13));
        Wide(Ui.Button("Regarder l'IA", WatchBot, 13));
        Wide(Ui.Button("Analyse IA", Analyse, 13));
        _publish = Ui.PrimaryButton("Publier", Publish, 13);
        Wide(_publish);
        var visitors = Ui.Button("Visiteurs IA", Visitors, 13);
        // Online, the button stays visible but disabled; Visitors also checks Live itself.
        visitors.Disabled = _main.Session.Live;
        visitors.TooltipText = visitors.Disabled
            ? "En ligne, ce sont les autres joueurs qui attaquent votre château."
            : "Hors ligne, des pilleurs IA tiennent la place des autres joueurs.";
        Wide(visitors);
        Wide(Ui.Button("Exporter", Export, 13));
        Wide(Ui.Button("Tout effacer", Reset, 13));

        _issues = Ui.Rich("", 12);
        col.AddChild(_issues);

        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        col.AddChild(scroll);
        _details = Ui.Rich("", 12);
        _details.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(_details);

        return panel;
    }

    /// <summary>Label + barre empilés, dans la colonne du budget et celle des salles.</summary>
    internal static Control LabeledBar(string title, Color color, out Label label, out ProgressBar bar)
    {
        var col = Ui.VBox(1);
        col.CustomMinimumSize = new Vector2(190, 0);
        label = Ui.Label(title, 12, color);
        col.AddChild(label);
        // Starts at 0 out of 1; Refresh sets the real maximum and value.
        bar = Ui.Bar(0, 1, color, 9);
        col.AddChild(bar);
        return col;
    }

    public CastleData Draft => _draft;
    public int RoomIndex => _room;
    public EditorTool Tool => _tool;
    public ElementKind Kind => _kind;
    public string PlaceId => _placeId;
    public int PlaceAngle => _placeAngle;
    /// <summary>
    /// Returns the stored analysis only while the draft serialises to the JSON it was run on. For
    /// example, analysing and then renaming the castle hides the report; renaming it back makes the
    /// JSON equal again, and the report reappears.
    /// </summary>
    public ValidationReport CurrentReport => _reportFor == DraftJson ? _report : null;
    /// <summary>Signature texte du brouillon, pour savoir s'il a changé depuis le dernier calcul.</summary>
    private string DraftJson
    {
        get
        {
            // Serialises at most once per value of _edits; reads in between return the cached
            // string.
            if (_jsonEdits != _edits) { _json = _draft.ToJson(); _jsonEdits = _edits; }
            return _json;
        }
    }
    public PaletteGroup Group => _group;
    public bool Moving => _moving;
    /// <summary>
    /// Free hexes the canvas offers to click: spots to add a room or destinations for a move. They
    /// are recomputed by Refresh.
    /// </summary>
    private List<Hex> _slots = [];
    public IReadOnlyList<Hex> Slots => _slots;
    public bool GuardianHeld => _guardianHeld;
    public bool GuardianSelected => _guardianSelected;
    public PlacedElement SelectedElement => _selected;
    /// <summary>
    /// Null when nothing is selected, so the canvas never reads _selectedRoom on its own.
    /// </summary>
    public int? SelectedElementRoom => _selected != null ? _selectedRoom : null;

    /// <summary>Rayon de vision effectif d'un monstre de la salle, modificateurs du château compris.</summary>
    public static float SightOf(CastleData castle, int room, PlacedElement e)
    {
        var kind = e.Kind;
        var stats = ContentDb.StatsOf(e);
        var baseSight = stats is { Sight.Raw: > 0 } ? stats.Sight.ToFloat() : ContentDb.Raid.DefaultSight.ToFloat();
        return Math.Max(1f, baseSight + CastleModifiers.ForElement(castle, room, kind).Sight);
    }

    public void SetHover(string text) => _hover.Text = text;
    public void SetStatus(string text) => _status.Text = text;

    /// <summary>Tourne l'angle de la pose suivante.</summary>
    public void RotatePlaceAngle(int tenths)
    {
        // Angles.Normalize keeps the sum in its canonical range, so repeated presses wrap around
        // instead of growing.
        _placeAngle = Angles.Normalize(_placeAngle + tenths);
        SetStatus($"Prochain élément orienté vers {Angles.Text(_placeAngle)} (lance-flammes, lame, " +
            "lance-dards, regard d'un monstre). Après la pose, glisser oriente l'élément à n'importe " +
            "quel angle.");
        // Only the hover preview changes; the draft is untouched, so nothing is saved.
        _canvas.RefreshHover();
    }

    /// <summary>
    /// The single path for persisted edits: count the edit (which invalidates the JSON cache), save
    /// the session, then refresh everything.
    /// </summary>
    private void Changed(bool structural = false)
    {
        _edits++;
        _main.Session.Save();
        Refresh();
    }

    /// <summary>
    /// Recomputes all derived state from _draft and the selection fields, then redraws; call it
    /// after any change to either.
    /// </summary>
    private void Refresh()
    {
        // The upper bound is RoomCount, not RoomCount-1, so the entrance stays selectable. With 5
        // rooms, a stale index of 7 becomes 5, the entrance.
        _room = Math.Clamp(_room, 0, _draft.RoomCount);
        // Move mode lists destinations for the selected zone. Otherwise, add-slots are offered
        // only below the room limit; at the limit the list is empty and the canvas shows none.
        _slots = _moving ? MoveSlots()
            : _draft.RoomCount < CastleLayout.MaxRooms(_draft) ? AddSlots()
            : [];
        if (_selected != null && (_selectedRoom >= _draft.RoomCount
                || !_draft.Rooms[_selectedRoom].Elements.Contains(_selected)))
            _selected = null;

        RefreshBehaviorPanel();

        _moveButton.Text = _moving ? "Annuler" : "Déplacer";

        // Barre de la zone.
        var map = new CastleMap(_draft);
        // Rooms are shown 1-based: index 0 is "Salle 1".
        var zone = map.IsEntrance(_room) ? "Entrée" : _room == map.ExitRoom ? "Sortie" : $"Salle {_room + 1}";
        _roomTitle.Text = $"{zone} · {map.Type(_room).Name} · {map.Rotation(_room) * 60}°";

        // Budget.
        var cost = CastleRules.TotalCost(_draft);
        var budget = CastleRules.Budget(_draft);
        _budget.Text = $"MENACE  {cost} / {budget} BM (niveau {_draft.Level})";
        // Over budget the label turns red, and the bar value is capped at the budget so it stays
        // within its maximum.
        _budget.AddThemeColorOverride("font_color", cost > budget ? Ui.Bad : Ui.Threat);
        _budgetBar.MaxValue = budget;
        _budgetBar.Value = Math.Min(cost, budget);
        _roomsLabel.Text = $"SALLES  {_draft.RoomCount} / {CastleLayout.MaxRooms(_draft)} " +
            "(entrée et salle des coffres non comprises)";
        _roomsBar.MaxValue = CastleLayout.MaxRooms(_draft);
        _roomsBar.Value = _draft.RoomCount;
        _talentsButton.Text = $"Talents {CastleModifiers.TalentPointsSpent(_draft)}/{CastleModifiers.TalentPointsAvailable(_draft)}" +
            $"{(CastleModifiers.EncrageOpen(_draft) ? $" · encrage {CastleModifiers.EncrageSpent(_draft)}/{Profile.EncrageStones}" : "")}";
        _workshopButton.Text = $"Atelier ({_draft.Customization.Values.Sum(v => v.Count)})";

        RefreshToolbar();

        // Règles, IA, publication.
        var rule = CastleRules.Validate(_draft);
        var report = CurrentReport;
        // Compares the JSON stored when the creator cleared a test run with the current draft; any
        // later edit clears the mark.
        var cleared = CreatorClearedJson == DraftJson;

        var issues = new System.Text.StringBuilder();
        // An empty validation list prints both the rules line and the path line below; otherwise
        // each issue is listed in red.
        if (rule.Count == 0)
            issues.Append($"[color=#{Ui.Hex(Ui.Good)}]Règles respectées.[/color]\n");
        else foreach (var issue in rule)
            issues.Append($"[color=#{Ui.Hex(Ui.Bad)}]• {issue}[/color]\n");
        if (rule.Count == 0)
            issues.Append($"[color=#{Ui.Hex(Ui.Good)}]Un chemin mène à la sortie : publiable.[/color]\n");
        // A cleared test run takes precedence over the AI verdict; the AI verdict shows only while
        // the stored analysis matches the draft.
        if (cleared)
            issues.Append($"[color=#{Ui.Hex(Ui.Muted)}]Vous l'avez terminé en test.[/color]\n");
        else if (report != null)
            issues.Append(report.ExpertCleared
                ? $"[color=#{Ui.Hex(Ui.Muted)}]L'IA Expert l'a terminé.[/color]\n"
                : $"[color=#{Ui.Hex(Ui.Gold)}]Aucune IA Expert ne l'a terminé : il est très difficile " +
                  "(publiable quand même).[/color]\n");

        var published = Profile.Published;
        issues.Append(published != null
            ? $"Publié : « {published.Name} » v{published.Version}" +
              (published.ToJson() == WithVersion(published.Version) ? "" : " (brouillon modifié)")
            : "Aucun château publié : vous n'êtes pas pillable.");

        _issues.Text = issues.ToString();
        // Publishing stays disabled while any rule fails; the action itself checks again through
        // CheckRules.
        _publish.Disabled = rule.Count > 0;
        if (published != null && !WorkshopScreen.SameChoices(published, _draft))
            _issues.Text += "\n" + Ui.Colored("Talents ou variantes modifiés depuis la publication.", Ui.Gold);

        _details.Text = DetailsText(report);

        // Le plan dessine le même état que ses contrôles.
        _canvas.Rebuild();
    }

    private string WithVersion(int version)
    {
        // Works on a clone so the draft's own version and author stay untouched.
        var clone = _draft.Clone();
        clone.Version = version;
        clone.Author = Profile.Name;
        return clone.ToJson();
    }

    /// <summary>
    /// The report section appears only for a current analysis. The server rating appears only
    /// online, and the defense log whenever it has entries.
    /// </summary>
    private string DetailsText(ValidationReport report)
    {
        var sb = new System.Text.StringBuilder();
        if (report != null)
        {
            sb.Append($"[b]Analyse IA[/b] : difficulté [b]{report.DifficultyLabel}[/b] " +
                      $"({report.ChallengeScore}/100)\n");
            foreach (var profile in report.Profiles)
            {
                var name = BotProfile.For(profile.Skill).Name;
                sb.Append($"  {name} : {profile.Victories}/{profile.Runs}" +
                          $"{(profile.Victories > 0 ? $", {profile.AverageVictorySeconds:0} s" : "")}\n");
            }
            // Rooms are labelled by position in the list, so the first count is S1.
            sb.Append($"  Morts par salle : {string.Join(" · ", report.DeathsPerRoom.Select((d, i) => $"S{i + 1} {d}"))}\n");
            // Causes are listed from most to least frequent.
            foreach (var (cause, count) in report.DeathCauses.OrderByDescending(kv => kv.Value))
                sb.Append($"  {count} × {cause}\n");
            foreach (var warning in report.Warnings)
                sb.Append($"[color=#{Ui.Hex(Ui.Gold)}]  ! {warning}[/color]\n");
            sb.Append('\n');
        }

        // La cote, tenue par le serveur ; le journal de défense aussi quand on est en ligne.
        var server = _main.Session.Server;
        if (_main.Session.Live)
        {
            var live = server.Account?.Published;
            if (live != null)
                sb.Append($"[b]Château classé[/b] : cote {live.Rating.Rating} ±{live.Rating.Deviation}, " +
                          $"{live.Defenses} défense(s) tenue(s) sur {live.Raids} raid(s)\n\n");
        }
        if (Profile.DefenseLog.Count > 0)
        {
            sb.Append(_main.Session.Live ? "[b]Journal de défense (tenu par le serveur)[/b]\n"
                                         : "[b]Journal de défense[/b]\n");
            // Only the first 12 log entries are shown.
            foreach (var entry in Profile.DefenseLog.Take(12))
            {
                var result = entry.Defended
                    ? $"[color=#{Ui.Hex(Ui.Good)}]repoussé[/color] (salle {entry.RoomsReached})"
                    : $"[color=#{Ui.Hex(Ui.Bad)}]sorti du donjon[/color], −{entry.EclatsLost}";
                // Zero adds nothing. A positive change gets an explicit "+", and a negative one
                // already carries its own minus sign.
                var rating = entry.RatingDelta == 0 ? "" : $", cote {(entry.RatingDelta > 0 ? "+" : "")}{entry.RatingDelta}";
                var loot = entry.DomainEclatsLost > 0 || entry.DomainEssenceLost > 0
                    ? $", domaine pillé −{entry.DomainEclatsLost} Éclats −{entry.DomainEssenceLost} essence" : "";
                sb.Append($"  {entry.Attacker} niv. {entry.AttackerLevel} : {result} · " +
                          $"+{entry.EclatsEarned} Éclats, +{entry.EssenceEarned} essence, " +
                          $"+{entry.RenownEarned} renommée{rating}{loot}\n");
            }
        }
        return sb.ToString();
    }

    // ─────────────────────────── Actions que le canvas applique au brouillon ───────────────────────────

    public void ClickSlot(Hex slot)
    {
        // A slot click moves the selected zone in move mode and adds a room otherwise.
        if (_moving) MoveRoom(slot);
        else AddRoom(slot);
    }

    /// <summary>Pointe du plan : retourne l'élément posé pour « R + glisser » (orienter). <paramref name="painting"/>
    /// : c'est la gomme qui balaie, pas un clic isolé — pas d'annonces.</summary>
    public PlacedElement ClickAt(int area, FixVec2 local, bool erase, bool painting)
    {
        // Le Gardien est un pion : choisir le posé, le prendre, le reposer ailleurs dans la salle de sortie.
        if (!painting && ClickGuardian(area, local, erase)) return null;

        // A single click in another zone selects it and leaves move mode; painting with the eraser
        // never changes the selected zone.
        if (area != _room && !painting)
        {
            // Un clic dans une autre zone la choisit.
            _room = area;
            _moving = false;
            Refresh();
        }

        // Indexes past the last room are the entrance, which takes no elements.
        if (area >= _draft.RoomCount)
        {
            if (!painting)
                SetStatus("L'entrée ne reçoit aucun élément : c'est une clairière devant le " +
                    "château. ↺ ↻ la tournent, « Déplacer » la change de case.");
            return null;
        }

        var room = _draft.Rooms[area];
        var hit = room.At(local);

        // A right click erases in any tab; the eraser tool erases everywhere except the Rooms tab.
        if (erase || (_tool == EditorTool.Erase && _group != PaletteGroup.Rooms))
        {
            if (hit != null)
            {
                room.Elements.Remove(hit);
                if (hit == _selected) _selected = null;
                SetStatus($"{ContentDb.NameOf(hit)} retiré.");
                Changed(structural: true);
            }
            return null;
        }

        // Un clic simple sur un monstre le sélectionne, pour régler comportement et regard.
        if (hit != null && !painting
            && ContentDb.Get(hit.Kind).Category == ElementCategory.Monster
            && !(_tool == EditorTool.Rotate && _group != PaletteGroup.Rooms))
        {
            _selected = hit;
            _selectedRoom = area;
            _guardianSelected = false;
            SetStatus($"{ContentDb.NameOf(hit)} choisi : réglez son comportement et son regard.");
            Refresh();
            return null;
        }

        if (_group == PaletteGroup.Rooms)
        {
            // Capitalises only the first letter of the room name, for the start of the sentence.
            if (!painting)
                SetStatus(
                    $"{char.ToUpperInvariant(CastlePlan.RoomName(new CastleMap(_draft), area)[0])}" +
                    $"{CastlePlan.RoomName(new CastleMap(_draft), area)[1..]} choisie. " +
                    "Cliquez un type pour la changer, ↺ ↻ pour la tourner.");
            return null;
        }

        // Placement needs the Place tool and an empty spot; clicking an existing element with
        // Place does nothing.
        if (_tool != EditorTool.Place || hit != null) return null;
        // Only special kinds carry an id; every other kind is placed with a null id.
        var placeId = ElementIds.IsSpecial(_kind) ? _placeId : null;
        // CanPlace returns null when the spot is allowed and a reason otherwise; placement stops
        // on any reason.
        var issue = CastleRules.CanPlace(_draft, area, _kind, local, placeId);
        if (issue != null)
        {
            if (!painting) SetStatus($"Impossible : {issue}.");
            return null;
        }

        var element = new PlacedElement
        {
            Kind = _kind,
            Pos = local,
            // Angle de la pose suivante, dans le repère de la zone (comme sur la grille).
            AngleTenths = _placeAngle - HexGeometry.RotationAngle(room.Rotation),
            Id = placeId,
        };
        // Checked against the draft before the element is added. A path-blocking placement is
        // still made, but the status warns that the castle will not validate.
        var effect = CastleRules.BlocksPath(_draft, area, element);
        room.Elements.Add(element);
        var inPassage = CastleLayout.TypeOf(_draft, area).IsPassageCell(element.Cell);
        var rotatable = ContentDb.Get(_kind).Rotatable;
        SetStatus(
            $"{ContentDb.NameOf(element)} posé" +
            $"{(inPassage ? " dans le passage" : "")}." +
            $"{(effect != null ? $" Attention : il {effect} (le château ne sera pas valide)." : "")}" +
            $"{(rotatable ? " Glissez pour l'orienter." : "")}" +
            $"{(ContentDb.Get(_kind).Category == ElementCategory.Monster ? " Cliquez-le pour régler son comportement." : "")}");
        Changed(structural: true);
        // Only rotatable elements are handed back to start an aim drag.
        return rotatable ? element : null;
    }

    /// <summary>Glisser sous la souris : qu'est-ce qu'il y a à orienter ?</summary>
    public PlacedElement AimableAt(int area, FixVec2 local)
    {
        // Aiming needs the Rotate tool, a tab other than Rooms, and a real room, not the entrance.
        if (_tool != EditorTool.Rotate || _group == PaletteGroup.Rooms || area >= _draft.RoomCount) return null;
        var element = _draft.Rooms[area].At(local);
        return element != null && ContentDb.Get(element.Kind).Rotatable ? element : null;
    }

    /// <summary>Oriente l'élément vers l'angle du monde donné (dixièmes de degrés) ; <paramref name="done"/>
    /// quand le geste est terminé (on enregistre dans le brouillon).</summary>
    public void Aim(int area, PlacedElement e, int worldTenths, bool done)
    {
        // The element stores its angle relative to the room. The world angle also becomes the next
        // placement angle, so later elements face the same way.
        e.AngleTenths = worldTenths - HexGeometry.RotationAngle(_draft.Rooms[area].Rotation);
        _placeAngle = Angles.Normalize(worldTenths);
        // While the drag is under way only the canvas is redrawn; the edit is counted and saved
        // once, when the gesture ends.
        if (done)
        {
            SetStatus($"{ContentDb.Get(e.Kind).Name} orienté vers {Angles.Text(worldTenths)}.");
            Changed(structural: true);
        }
        else _canvas.Rebuild();
    }

    /// <summary>Le Gardien de la salle de sortie : cliquer ouvre ses réglages, puis un second clic le
    /// prend ; on le repose dans la salle de sortie (ou on annule). Retourne false si le Gardien n'est
    /// pas concerné.</summary>
    private bool ClickGuardian(int area, FixVec2 local, bool erase)
    {
        // The guardian counts as hit when the click is in the exit room within the guardian's
        // radius. Squared distances are compared, so no square root is needed.
        var exit = _draft.ExitRoomIndex;
        var guardian = ContentDb.GuardianFor(_draft);
        var reach = guardian.Stats.Radius;
        var onBoss = area == exit
            && FixVec2.DistanceSquared(local, CastleLayout.GuardianLocal(_draft)) <= reach * reach;
        if (!_guardianHeld)
        {
            // Returning false lets ClickAt handle the click normally: the guardian was missed, the
            // click erases, or the Rooms tab is open.
            if (!onBoss || erase || _group == PaletteGroup.Rooms) return false;
            // The first click on the guardian selects it and opens its panel; a second click on it
            // picks it up.
            if (!_guardianSelected)
            {
                _guardianSelected = true;
                _room = exit;
                _selected = null;
                SetStatus($"{guardian.Name} choisi : réglez son comportement. Cliquez-le à nouveau pour le déplacer.");
                Refresh();
                return true;
            }
            _guardianHeld = true;
            _room = exit;
            _selected = null;
            SetStatus($"{guardian.Name} pris : cliquez dans la salle de sortie pour l'y poser (clic droit ou clic sur lui : annuler).");
            Refresh();
            return true;
        }
        // Any click while the guardian is held ends the hold, whatever happens next.
        _guardianHeld = false;
        // Erasing, clicking the guardian itself, or clicking outside the exit room all cancel the
        // move without changing the draft.
        if (erase || onBoss || area != exit)
        {
            SetStatus(area != exit && !erase && !onBoss
                ? "Le Gardien reste dans la salle de sortie : déplacement annulé."
                : "Déplacement du Gardien annulé.");
            Refresh();
            return true;
        }
        // A null result counts as a successful move and is saved through Changed; a reason leaves
        // the hold cancelled and only reports it.
        var why = CastleRules.MoveGuardian(_draft, local);
        if (why != null)
        {
            SetStatus($"Impossible d'y poser le Gardien : {why}.");
            Refresh();
            return true;
        }
        SetStatus($"{guardian.Name} déplacé.");
        Changed(structural: true);
        return true;
    }

    /// <summary>Ce que fait un monstre, en clair pour le joueur.</summary>
    public static string BehaviorText(MonsterBehavior b) => b switch
    {
        MonsterBehavior.Guard =>
            $"Garde : ne s'éloigne pas de son poste au-delà de son rayon de garde ; " +
            $"abandonne s'il perd le héros de vue {ContentDb.Raid.AggroLossTicks / (float)ContentDb.TicksPerSecond:0.#} s.",
        MonsterBehavior.Relentless =>
            "Traqueur (par défaut) : une fois le héros repéré, ne le lâche plus et le poursuit dans " +
            "tout le château. Tant qu'il le poursuit, la porte du donjon reste fermée.",
        _ =>
            $"Agressif : poursuit le héros partout ; abandonne s'il le perd de vue " +
            $"{ContentDb.Raid.AggroLossTicks / (float)ContentDb.TicksPerSecond:0.#} s.",
    };

    /// <summary>Panneau qui flotte près du monstre ou du Gardien sélectionné : comportement, poste et regard.</summary>
    private void RefreshBehaviorPanel()
    {
        var col = (VBoxContainer)_behaviorPanel.GetChild(0);
        // Children are detached before being queued for freeing, so the new controls are not laid
        // out next to the old ones for the rest of the frame.
        foreach (var child in col.GetChildren())
        {
            col.RemoveChild(child);
            child.QueueFree();
        }
        // The guardian panel takes precedence over a selected monster and needs at least one room.
        if (_guardianSelected && _draft.RoomCount > 0)
        {
            _behaviorPanel.Visible = true;
            BuildGuardianPanel(col);
            // Resetting the size lets the panel shrink to fit its newly built content.
            _behaviorPanel.Size = Vector2.Zero;
            return;
        }
        _behaviorPanel.Visible = _selected != null;
        if (_selected == null) return;
        var def = ContentDb.Get(_selected.Kind);

        col.AddChild(PanelHead($"{ContentDb.NameOf(_selected)} · {CastlePlan.RoomName(new CastleMap(_draft), _selectedRoom)}",
            () => _selected = null));

        AddBehaviorControls(col, _selected.Behavior, _selected.GuardRadius,
            b => _selected.Behavior = b, r => _selected.GuardRadius = r);

        var aim = Ui.HBox(4);
        aim.AddChild(Ui.Label("Regard", 12, Ui.Muted));
        // The spin box shows the world angle (stored angle plus room rotation), and edits are
        // converted back to the room frame.
        var rot = HexGeometry.RotationAngle(_draft.Rooms[_selectedRoom].Rotation);
        var aimDeg = new SpinBox
        {
            MinValue = 0, MaxValue = 359.9, Step = 0.1, CustomArrowStep = 15,
            Value = Angles.Normalize(_selected.AngleTenths + rot) / 10.0,
            Suffix = "°",
        };
        aimDeg.TooltipText = "0° : vers l'est ; 90° : vers le sud (sens des aiguilles d'une montre). " +
                             "Flèches : 15° ; on peut taper n'importe quel angle.";
        // Saves and redraws the canvas without a full Refresh; a full Refresh would rebuild this
        // panel and destroy the spin box while it is being edited.
        aimDeg.ValueChanged += v =>
        {
            // Degrees become whole tenths; for example, 45.26° gives 452.6, which rounds to 453.
            var tenths = Angles.Normalize((int)Math.Round(v * 10));
            _selected.AngleTenths = tenths - rot;
            _edits++;
            SetStatus($"{def.Name} regarde vers {Angles.Text(tenths)}.");
            _main.Session.Save();
            _canvas.Rebuild();
        };
        aim.AddChild(aimDeg);
        col.AddChild(aim);

        // Sa vision : portée dans son cône et tout autour.
        var sight = SightOf(_draft, _selectedRoom, _selected);
        var info = Ui.Label(
            $"{BehaviorText(_selected.Behavior)}\n" +
            $"Vue : {sight:0.#} cases dans son cône de vision, " +
            $"{sight * ContentDb.Raid.NearSightPercent / 100:0.#} tout autour, en ligne de vue.\n" +
            PullText(_selected), 11, Ui.Muted, wrap: true);
        info.CustomMinimumSize = new Vector2(360, 0);
        col.AddChild(info);

        _behaviorPanel.Size = Vector2.Zero;
    }

    /// <summary>En-tête d'un panneau : titre + fermeture.</summary>
    private Control PanelHead(string text, Action close)
    {
        var head = Ui.HBox(6);
        var title = Ui.Title(text, 13, Ui.Gold);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(title);
        // The close action runs before Refresh, so the cleared selection is already in place when
        // the panel is rebuilt.
        head.AddChild(Ui.Button("✕", () => { close(); Refresh(); }, 11));
        return head;
    }

    /// <summary>Le choix de comportement commun aux monstres et au Gardien.</summary>
    /// <param name="col">Colonne du panneau.</param>
    /// <param name="current">Comportement actuel.</param>
    /// <param name="guardRadius">Rayon de garde actuel.</param>
    /// <param name="setBehavior">Fixe le comportement.</param>
    /// <param name="setRadius">Fixe le rayon de garde.</param>
    private void AddBehaviorControls(VBoxContainer col, MonsterBehavior current, int? guardRadius,
        Action<MonsterBehavior> setBehavior, Action<int> setRadius)
    {
        // The two callbacks write either to a placed monster or to the draft's guardian fields, so
        // one set of controls serves both.
        var row = Ui.HBox(4);
        foreach (var behavior in ElementIds.Behaviors)
        {
            var b = behavior;
            var button = Ui.Button(ElementIds.NameOf(behavior), () =>
            {
                setBehavior(b);
                SetStatus(BehaviorText(b));
                // A behaviour change uses the full Changed path, because the radius row must
                // appear or vanish with Guard.
                Changed();
            }, 12);
            button.TooltipText = BehaviorText(behavior);
            if (behavior == current) Ui.Style(button, selected: true);
            row.AddChild(button);
        }
        col.AddChild(row);

        // The guard radius row exists only for the Guard behaviour.
        if (current != MonsterBehavior.Guard) return;
        var guard = Ui.HBox(6);
        guard.AddChild(Ui.Label("Rayon de garde", 12, Ui.Muted));
        var radius = new SpinBox
        {
            MinValue = ContentDb.Raid.GuardRadiusMin,
            MaxValue = ContentDb.Raid.GuardRadiusMax,
            Step = 1,
            Value = ContentDb.Raid.ClampGuardRadius(guardRadius),
            Suffix = "cases",
        };
        // Like the aim box, this skips a full Refresh so the spin box is not destroyed while the
        // player edits it.
        radius.ValueChanged += v =>
        {
            setRadius((int)v);
            _edits++; SetStatus($"Rayon de garde : {(int)v} cases autour de son poste.");
            _main.Session.Save(); _canvas.Rebuild();
        };
        guard.AddChild(radius);
        guard.AddChild(Ui.Label(
            $"({ContentDb.Raid.GuardRadiusMin} à {ContentDb.Raid.GuardRadiusMax})", 11, Ui.Muted));
        col.AddChild(guard);
    }

    /// <summary>Panneau du Gardien : comportement, déplacement et monstres qu'il entraîne.</summary>
    private void BuildGuardianPanel(VBoxContainer col)
    {
        var boss = ContentDb.GuardianFor(_draft);
        col.AddChild(PanelHead($"{boss.Name} · Gardien de la salle de sortie", () => _guardianSelected = false));
        AddBehaviorControls(col, _draft.GuardianBehaviorOrDefault, _draft.GuardianGuardRadius,
            b => _draft.GuardianBehavior = b == MonsterBehavior.Guard ? null : b,
            r => _draft.GuardianGuardRadius = r);
        // Picks the guardian up directly, skipping the second click on the plan.
        var move = Ui.Button("Déplacer le Gardien", () =>
        {
            _guardianHeld = true;
            _room = _draft.ExitRoomIndex;
            SetStatus($"{boss.Name} pris : cliquez une case de la salle de sortie pour l'y poser (clic droit ou clic sur lui : annuler).");
            Refresh();
        }, 12);
        col.AddChild(move);
        var info = Ui.Label(BehaviorText(_draft.GuardianBehaviorOrDefault) + "\n" +
            "Il peut quitter la salle de sortie pour poursuivre le héros, jusque dans la salle des coffres.\n" + PullText(null),
            11, Ui.Muted, wrap: true);
        info.CustomMinimumSize = new Vector2(360, 0);
        col.AddChild(info);
    }

    /// <summary>Texte « qui entraîne-t-il au corps à corps », pour le panneau.</summary>
    private string PullText(PlacedElement spotter)
    {
        var map = new CastleMap(_draft);
        // Builds the posted monsters for the whole castle, then finds the entry for the spotter;
        // with no entry, nothing is shown.
        var posted = CastleLayout.PostedMonsters(_draft, map);
        var sp = posted.FirstOrDefault(p => p.Element == spotter);
        if (sp == default)
            return "";
        // The pull group is worked out on the castle's grid, and the guardian is named as such in
        // the list.
        var pulled = CastleLayout.PullGroup(posted, map.BuildGrid(), sp);
        var reach = $"{ContentDb.Raid.PullRadius.ToFloat():0.#}";
        if (pulled.Count == 0)
            return $"Quand il repère le héros, il n'entraîne aucun monstre (aucun à {reach} cases de lui, en ligne de vue).";
        var names = pulled.Select(p => p.IsGuardian ? "le Gardien" : ContentDb.Get(p.Element.Kind).Name).ToList();
        return $"Quand il repère le héros, il entraîne {pulled.Count} monstre{(pulled.Count > 1 ? "s" : "")} (reliés à lui sur le plan) : {string.Join(", ", names)}.";
    }

    /// <summary>
    /// Occupied hexes are every room position plus the entrance position.
    /// </summary>
    private IEnumerable<Hex> Taken(CastleData castle) =>
        castle.Rooms.Select(r => r.Position).Append(castle.EntranceOrDefault.Position);

    /// <summary>
    /// Add-slots are the free neighbours of any occupied hex. The vault cell is excluded, and
    /// Distinct removes the cells shared by several zones.
    /// </summary>
    private List<Hex> AddSlots()
    {
        var taken = Taken(_draft).ToHashSet();
        var vault = VaultCell(_draft);
        // La case de la salle des coffres reste libre.
        return taken.SelectMany(h => Sides.All.Select(h.Neighbor))
            .Where(h => !taken.Contains(h) && h != vault)
            .Distinct()
            .ToList();
    }

    private static Hex? VaultCell(CastleData castle)
    {
        var map = new CastleMap(castle);
        // Null when the castle has no vault, so the comparisons below exclude nothing.
        return map.HasVault ? map.Position(map.Vault) : null;
    }

    private List<Hex> MoveSlots()
    {
        var map = new CastleMap(_draft);
        var here = map.Position(_room);
        // The zone's own hex is left out of the occupied set, so a destination must touch some
        // other zone, and the current spot itself is excluded.
        var others = Taken(_draft).Where(h => h != here).ToHashSet();
        // Seule la salle de sortie peut prendre la case de la salle des coffres.
        var vault = _room != _draft.ExitRoomIndex ? VaultCell(_draft) : (Hex?)null;
        return others.SelectMany(h => Sides.All.Select(h.Neighbor))
            .Where(h => !others.Contains(h) && h != here && h != vault)
            .Distinct()
            .ToList();
    }

    private void AddRoom(Hex cell)
    {
        if (_draft.RoomCount >= CastleLayout.MaxRooms(_draft))
        {
            SetStatus($"{CastleLayout.MaxRooms(_draft)} salles maximum au niveau {_draft.Level} (une de plus " +
                "tous les 5 niveaux ; salle de sortie comprise, entrée et salle des coffres non comprises).");
            return;
        }

        // The new room is inserted at the exit room's index, so the exit room stays after it. If
        // the exit room is at index 4, the new room takes index 4, the exit room moves to 5, and
        // ExitRoomIndex - 1 selects the new room.
        _draft.Rooms.Insert(_draft.ExitRoomIndex, new RoomData { Position = cell });
        _room = _draft.ExitRoomIndex - 1;
        // Connect rotates rooms to join their passages and returns the indexes it turned, which
        // LinkReport lists.
        var turned = CastleOrientation.Connect(_draft, _room);
        SetStatus($"Salle {_room + 1} ajoutée. {LinkReport(turned)} Changez son type dans l'onglet " +
            "SALLES, tournez-la avec ↺ ↻.");
        // Switches to the Rooms tab so the new room's type can be picked right away.
        _group = PaletteGroup.Rooms;
        Changed(structural: true);
    }

    private void RemoveRoom()
    {
        // The entrance and the exit room can be moved but never removed, and the room count never
        // drops below MinRooms.
        if (_room >= _draft.RoomCount)
        {
            SetStatus("L'entrée ne peut pas être supprimée (elle peut être déplacée).");
            return;
        }
        if (_room == _draft.ExitRoomIndex)
        {
            SetStatus("La salle de sortie ne peut pas être supprimée (elle peut être déplacée).");
            return;
        }
        if (_draft.RoomCount <= CastleLayout.MinRooms)
        {
            SetStatus($"Un château compte au moins {CastleLayout.MinRooms} salles.");
            return;
        }
        _draft.Rooms.RemoveAt(_room);
        _selected = null;
        // After removing the last room in the list, the selection moves back to the new last room.
        _room = Math.Min(_room, _draft.RoomCount - 1);
        _moving = false;
        SetStatus("Salle supprimée.");
        Changed(structural: true);
    }

    private void ToggleMove()
    {
        // Refresh switches the offered slots between add-slots and move destinations.
        _moving = !_moving;
        SetStatus(_moving ? "Choisissez la case où déplacer la zone choisie (voisine d'une autre zone)." : "");
        Refresh();
    }

    private void MoveRoom(Hex cell)
    {
        // The entrance is moved like a room. When no entrance is stored yet, the ??= line creates
        // one at the target cell.
        if (_room >= _draft.RoomCount)
        {
            // L'entrée se déplace comme une salle.
            _draft.EntranceOrDefault.Position = cell;
            _draft.Entrance ??= new EntranceData { Position = cell };
        }
        else
            _draft.Rooms[_room].Position = cell;
        _moving = false;
        // Moving a zone can break its links, so Connect rotates rooms again to join passages.
        var turned = CastleOrientation.Connect(_draft, _room);
        SetStatus($"Zone déplacée. {LinkReport(turned)}");
        Changed(structural: true);
    }

    private void RotateZone(int delta)
    {
        if (_room >= _draft.RoomCount)
            (_draft.Entrance ??= new EntranceData()).Rotation = ((_draft.Entrance.Rotation + delta) % 6 + 6) % 6;
        else
        {
            var room = _draft.Rooms[_room];
            // The double modulo keeps the result in 0..5 for negative steps: 0 - 1 gives -1 % 6 =
            // -1, then (-1 + 6) % 6 = 5.
            room.Rotation = ((room.Rotation + delta) % 6 + 6) % 6;
        }
        // No automatic orientation runs after a manual turn; the report only says whether the zone
        // is still reachable.
        SetStatus($"Zone tournée. {LinkReport([])}");
        Changed(structural: true);
    }

    private void SetRoomType(RoomType type)
    {
        if (_room >= _draft.RoomCount) return; // L'entrée n'a pas de type de salle.
        var room = _draft.Rooms[_room];
        room.Type = type.Id;
        // Le poste du Gardien ne reste que dans une salle de boss qui l'accepte.
        if (room.GuardianPost != null
            && (type.Kind != RoomKind.Exit || CastleRules.GuardianSpotIssue(type, room.GuardianPost.Pos) != null))
            room.GuardianPost = null;
        // Ce qui ne tient plus dans la salle est retiré, et le joueur en est prévenu.
        var before = room.Elements.Count;
        // Collects the misplaced elements first, so the list is not changed while PositionIssue is
        // checked against each element.
        var hidden = room.Elements.Where(e => CastleRules.PositionIssue(_draft, _room, e.Pos, e) != null).ToList();
        room.Elements.RemoveAll(hidden.Contains);
        var removed = before - room.Elements.Count;

        var turned = CastleOrientation.Connect(_draft, _room);
        SetStatus($"Salle {_room + 1} : {type.Name}. {LinkReport(turned)}" +
                  $"{(removed > 0 ? $" {removed} élément(s) retiré(s) (murs)." : "")}");
        Changed(structural: true);
    }

    /// <summary>Ce que l'orientation automatique a fait, ou pourquoi la salle reste coupée.</summary>
    private string LinkReport(IReadOnlyList<int> turned)
    {
        var map = new CastleMap(_draft);
        var parts = new List<string>();
        if (turned.Count > 0)
            parts.Add($"Tournée{(turned.Count > 1 ? "s" : "")} pour relier les passages : " +
                      $"{string.Join(", ", turned.Select(a => CastlePlan.RoomName(map, a)))}.");
        // Reachability is indexed by zone, so the index of the selected room is looked up.
        if (!map.ReachableFromEntrance()[_room])
            parts.Add("Inaccessible depuis l'entrée : changez son type ou tournez une voisine.");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// The raid gets a clone, so the draft itself stays as it is; the hero level matches the castle
    /// level. A null bot means the player plays the raid, and the raid returns to this screen.
    /// </summary>
    private RaidRequest TestRequest(BotProfile bot) => new()
    {
        Castle = _draft.Clone(),
        HeroLevel = _draft.Level,
        Seed = GameSession.NewSeed(),
        Purpose = RaidPurpose.Test,
        ShowVision = true,
        Bot = bot,
        ReturnTo = Screen.Architect,
    };

    private bool CheckRules()
    {
        var issues = CastleRules.Validate(_draft);
        if (issues.Count > 0)
        {
            // Only the first rule issue is shown in the status line.
            SetStatus($"Corrigez d'abord : {issues[0]}");
            return false;
        }
        return true;
    }

    private void TestPlay()
    {
        if (CheckRules()) _main.StartRaid(TestRequest(null));
    }

    private void WatchBot()
    {
        if (CheckRules()) _main.StartRaid(TestRequest(BotProfile.Expert));
    }

    private void Analyse()
    {
        if (!CheckRules()) return;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Runs synchronously and stores the report with the JSON of the draft, so any later change
        // to the draft hides it. The seed is reduced modulo 100 000.
        _report = CastleSimulator.Analyse(_draft.Clone(), runsPerProfile: 4, seed: GameSession.NewSeed() % 100_000);
        _reportFor = DraftJson;
        SetStatus($"Analyse terminée : 12 raids simulés en {timer.ElapsedMilliseconds} ms " +
                  "(profils Débutant, Moyen, Expert).");
        Refresh();
    }

    private void Publish()
    {
        if (!CheckRules()) return;
        if (_main.Session.Live)
        {
            PublishOnline();
            return;
        }
        // Offline, publishing is local: GameRules.Publish records the castle on the profile, and
        // the session is saved.
        var castle = GameRules.Publish(Profile, _draft);
        _main.Session.Save();
        SetStatus($"Monde solo : « {castle.Name} » publié en version {castle.Version} sur cet ordinateur " +
                  "(Exporter pour le partager).");
        Refresh();
    }

    private async void PublishOnline()
    {
        // The button stays disabled during the request; the closing Refresh sets it again from the
        // rules.
        _publish.Disabled = true;
        SetStatus("Publication : le serveur vérifie le château…");
        try
        {
            var result = await _main.Session.Server.PublishAsync(_draft);
            // The screen may have been freed while awaiting, so no control is touched unless the
            // node is still valid.
            if (!IsInstanceValid(this)) return;
            // The account adopted after publishing holds a new draft object: later edits go to it.
            _draft = Profile.Draft;
            SetStatus($"« {result.Castle.Name} » publié par le serveur en version {result.Version} : " +
                      "il est pillable par les autres joueurs, classé par cote (Glicko-2).");
        }
        catch (ServerException e)
        {
            if (!IsInstanceValid(this)) return;
            // Up to three detail lines from the server are appended to its message.
            SetStatus(e.Message + (e.Details.Count > 0 ? " " + string.Join(" ; ", e.Details.Take(3)) : ""));
        }
        Refresh();
    }

    private void Visitors()
    {
        if (_main.Session.Live)
        {
            SetStatus("En ligne, ce sont les autres joueurs qui attaquent votre château : leurs raids, " +
                      "vérifiés par le serveur, remplissent le journal de défense.");
            return;
        }
        if (Profile.Published == null)
        {
            SetStatus("Publiez d'abord votre château.");
            return;
        }
        // Five visits are simulated at once; shards are read before and after to show the change.
        var eclatsBefore = Profile.Eclats;
        var visits = GameRules.SimulateVisits(Profile, 5, GameSession.NewSeed(), DateTime.UtcNow);
        _main.Session.Save();
        var defended = visits.Count(v => v.Defended);
        SetStatus($"{defended} attaque(s) repoussée(s) sur {visits.Count}. Éclats : {eclatsBefore} → {Profile.Eclats}. " +
                  $"Renommée d'Architecte : niveau {Profile.Architect.Level}.");
        Refresh();
    }

    private void Export()
    {
        // On partage la dernière version publiée, à défaut le brouillon.
        var shared = Profile.Published ?? _draft;
        var path = _main.Session.ExportCastle(shared);
        SetStatus($"Exporté : {path}. Un autre joueur peut le déposer dans son dossier d'import pour le piller.");
        OS.ShellOpen(GameSession.Global("user://chateaux_exportes"));
    }

    private void Reset()
    {
        // A fresh castle keeps the draft's name, id, version and level (the castle track's), so it
        // still counts as the same castle for later publishing.
        var fresh = CastleData.CreateEmpty(_draft.Name, Profile.Name);
        fresh.Id = _draft.Id;
        fresh.Version = _draft.Version;
        fresh.Level = _draft.Level;
        Profile.Draft = fresh;
        _main.Session.Save();
        // The rebuild is deferred until this button callback has returned, because ShowArchitect
        // builds a new screen from the new Profile.Draft; _draft here still points to the old
        // object.
        Callable.From(_main.ShowArchitect).CallDeferred();
    }
}
