/*
 * Builds the fixed top bar and the scrolling body that every menu screen shares, and routes all
 * tab changes through one static method. `_Ready` builds the body first and adds the bar last, so
 * the bar draws over the scroll area and gets mouse input first. Bar buttons and keyboard
 * shortcuts both defer to `Open`, which saves the session before switching screens. A handler on
 * the server's `Changed` event refreshes the connection line. It then either reopens the same tab
 * after a refusal or hands off to the subclass hook `ServerChanged`.
 */
using System;
using System.Linq;
using Godot;
using Forteresse.Simulation;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;

namespace Forteresse.Client;

/// Cadre commun de tous les écrans : la barre de navigation. Profils persistants, toujours en LOCAL.
/// Y figurent aussi les raccourcis Pillage / Château : un écran peut refuser l'accès (ConquestScreen
/// le fait hors connexion) et, dans ce cas, il réaffiche le MÊME écran — jamais un menu. La question
/// « qui peut aller où » est tranchée dans un seul endroit.
public partial class ShellScreen : Control
{
    /// <summary>
    /// This one value sets both the bar's minimum height and the scroll area's top offset, so the
    /// body always starts exactly where the bar ends.
    /// </summary>
    public const float BarHeight = 74f;
    public const Key OptionsKey = Key.O;
    public const string OptionsKeyText = "O";
    /// <summary>
    /// `MainNode` and `ActiveTab` are set only by the protected constructor; `_Ready` and every
    /// handler read `MainNode.Session` without checking it.
    /// </summary>
    protected Main MainNode;
    protected MenuTab ActiveTab;
    protected Control Body;
    /// <summary>
    /// `_link` and `_raiderLine` are the only bar labels rewritten after build, by `UpdateLink`.
    /// Names, castle level and currencies stay as read when the bar was built.
    /// </summary>
    private Label _link;
    /// le niveau Pilleur + l'élo, affichés SOUS le niveau de château : changer de rôle doit se lire d'un coup d'œil
    private Label _raiderLine;

    public ShellScreen() { }
    /// <summary>
    /// Subclasses pass the main node and the tab they represent. `ActiveTab` decides which tab and
    /// mode group are highlighted and which shortcuts are no-ops.
    /// </summary>
    protected ShellScreen(Main main, MenuTab tab) { MainNode = main; ActiveTab = tab; }

    /// <summary>
    /// The order matters: the `Body` container must exist before `BuildBody` fills it, and the bar
    /// is added after the scroll so it sits above it in drawing and input order.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(Ui.Backdrop());
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            MouseFilter = MouseFilterEnum.Pass
        };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Leaves the top `BarHeight` pixels of the full-rect scroll free for the bar.
        scroll.OffsetTop = BarHeight;
        AddChild(scroll);
        // `Body` ignores the mouse itself so that only its child controls take clicks.
        Body = new ScrollBody
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        scroll.AddChild(Body);
        BuildBody();
        AddChild(BuildTopBar());
        // This subscription is removed in `_ExitTree`, so a screen that has been replaced stops
        // reacting to connection changes.
        MainNode.Session.Server.Changed += OnServerChanged;
    }

    public override void _ExitTree()
    {
        MainNode.Session.Server.Changed -= OnServerChanged;
    }

    /// La barre est une rangée de FOND : un clic à côté d'un bouton, ou pendant un changement de menu,
    /// ne doit plus atteindre l'écran derrière.
    private Control BuildTopBar()
    {
        var bar = new PanelContainer();
        var back = Ui.Box(new Color(0.030f, 0.025f, 0.025f, 0.96f), new Color(0, 0, 0, 0), 0, 0, 12, 4);
        back.BorderWidthBottom = 1;
        back.BorderColor = Ui.Frame;
        /// l'ombre est un HALO qui dépasse du cadre : c'est le contenu de BODY, pas la barre, qu'il
        /// salissait (la barre a désormais son propre fond par rangée)
        back.ShadowColor = new Color(0, 0, 0, 0.60f);
        back.ShadowSize = 8;
        bar.AddThemeStyleboxOverride("panel", back);
        bar.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
        bar.CustomMinimumSize = new Vector2(0, BarHeight);

        // The profile is read once here, so the currency and level texts below show values at
        // build time.
        var profile = MainNode.Session.Profile;

        // Trois RANGÉES à trois hauteurs exactes — ident+navigation, groupes de mode, ressources
        // (cibles §2 : « 3 rangées, hauteurs 36/14/20 / 24/8/18 — gap 2 — pad 5/0/3 = 74 »). Bâti d'un
        // seul tenant dans TopBarRow : la séparation des rangées ne tient plus au hasard des composants
        // internes.
        var identity = Ui.VBox(0);
        // A minimum width of 130 keeps the identity column from collapsing when the name is short;
        // long names are clipped rather than widening the bar.
        identity.CustomMinimumSize = new Vector2(130, 0);
        identity.Alignment = BoxContainer.AlignmentMode.Center;
        var playerName = Ui.Title(profile.Name, 13, Ui.Text);
        playerName.ClipText = true;
        identity.AddChild(playerName);
        _raiderLine = Ui.Label("", 11, Ui.Muted);
        identity.AddChild(_raiderLine);
        identity.AddChild(Ui.Label($"Château niv. {profile.CastleTrack.Level}", 11, Ui.Muted));

        var nav = Ui.HBox(6);
        nav.Alignment = BoxContainer.AlignmentMode.Center;
        // The first entry of `Tabs` is Home, whose side is `None`. It belongs to neither mode
        // group, so it gets its own column before the two groups.
        var home = Tabs[0];
        var homeColumn = Ui.VBox(2);
        homeColumn.Alignment = BoxContainer.AlignmentMode.End;
        homeColumn.AddChild(TabButton(home));
        nav.AddChild(homeColumn);
        // la page distingue les deux expériences, mais les deux onglets restent côte à côte
        nav.AddChild(SideGroup(GameSide.Raider, "PILLAGE", "mode Pilleur"));
        nav.AddChild(SideGroup(GameSide.Architect, "CHÂTEAU", "mode Architecte"));

        // la rangée RESSOURCES, à droite : bulle en or, couronnes en bleu, lien en quasi-blanc et
        // Options en texte-bouton bordé accentué (cible §2)
        var resources = Ui.VBox(2);
        resources.Alignment = BoxContainer.AlignmentMode.Center;
        var coins = Ui.HBox(5);
        coins.Alignment = BoxContainer.AlignmentMode.End;
        var shardMark = new Glyph(GlyphKind.Shard, Ui.Gold) { CustomMinimumSize = new Vector2(16, 16), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        coins.AddChild(shardMark);
        // `N0` inserts the current culture's group separator; commas and non-breaking spaces are
        // turned into plain spaces. Under a culture using commas, 12345 becomes "12,345" then "12
        // 345".
        coins.AddChild(Ui.Label($"{profile.Eclats:N0}".Replace(',', ' ').Replace('\u00A0', ' '), 14, Ui.Gold));
        coins.AddChild(Ui.Spacer(4));
        var crownMark = new Glyph(GlyphKind.Crown, Ui.Accent) { CustomMinimumSize = new Vector2(16, 16), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        coins.AddChild(crownMark);
        coins.AddChild(Ui.Label($"{profile.Couronnes}", 14, Ui.Accent));
        resources.AddChild(coins);
        var rightLine = Ui.HBox(6);
        rightLine.Alignment = BoxContainer.AlignmentMode.End;
        _link = Ui.Label("", 11, Ui.Muted);
        _link.HorizontalAlignment = HorizontalAlignment.Right;
        // Labels ignore the mouse by default. `Stop` makes this one receive hover, so the tooltip
        // that `UpdateLink` fills with the server message can appear.
        _link.MouseFilter = MouseFilterEnum.Stop;
        rightLine.AddChild(_link);
        var openOptions = Ui.Button("Options [O]", () =>
            OptionsPanel.Open(this, MainNode), 10);
        openOptions.TooltipText = "Sons et touches";
        rightLine.AddChild(openOptions);
        resources.AddChild(rightLine);
        // Called only after `_raiderLine` and `_link` both exist, because it writes to both.
        UpdateLink();
        bar.AddChild(new TopBarRow(identity, nav, resources));
        return bar;
    }

    /// Remplit la ligne du lien : l'état EXPLIQUÉ à côté des lumières. Jamais de ligne vide — c'est le
    /// seul endroit d'où l'on sort d'un « hors ligne » qu'on choisit soi-même.
    private void UpdateLink()
    {
        var server = MainNode.Session.Server;
        // The rating suffix appears only when an account is known AND the session is live;
        // otherwise the raider line shows just the level.
        var elo = server.Account is { } a && MainNode.Session.Live ? $"  ·  cote {a.Raider.Rating}" : "";
        _raiderLine.Text = $"Pilleur niv. {MainNode.Session.Profile.Raider.Level}{elo}";
        _link.Text = MainNode.Session.Live ? "● En ligne" : "○ Monde solo";
        _link.AddThemeColorOverride("font_color", MainNode.Session.Live ? Ui.Good : Ui.Muted);
        // The tooltip carries the server's own message, so the short "online/solo" text can stay
        // terse.
        _link.TooltipText = server.Message;
    }

    /// Un groupe de mode (Pilleur / Château) : son encadré, son titre dans la couleur du mode et ses
    /// onglets. C'est ce regroupement que la bordure du menu actif, seule, ne racontait pas.
    private Control SideGroup(GameSide side, string title, string subtitle)
    {
        var colour = SideColor(side);
        // The active mode's group gets a stronger fill (0.10 vs 0.04 alpha) and border (0.75 vs
        // 0.35), and a lightened title colour.
        var current = SideOf(ActiveTab) == side;
        var group = new PanelContainer();
        var box = Ui.Box(new Color(colour.R, colour.G, colour.B, current ? 0.10f : 0.04f),
                         new Color(colour.R, colour.G, colour.B, current ? 0.75f : 0.35f), 1, 3, 6, 2);
        group.AddThemeStyleboxOverride("panel", box);
        var inner = Ui.VBox(1);
        group.AddChild(inner);
        var heading = Ui.HBox(6);
        heading.Alignment = BoxContainer.AlignmentMode.Center;
        heading.AddChild(Ui.Title(title, 11, current ? colour.Lightened(0.25f) : colour));
        heading.AddChild(Ui.Label(subtitle, 10, Ui.Muted));
        inner.AddChild(heading);
        var tabs = Ui.HBox(2);
        // Buttons appear in the order their entries hold in `Tabs`, filtered to this side.
        foreach (var tab in Tabs.Where(t => t.Side == side)) tabs.AddChild(TabButton(tab));
        inner.AddChild(tabs);
        return group;
    }

    private Control TabButton(TabDef tab)
    {
        // Only the button of the screen's own tab gets the filled style, white text and gold key
        // label.
        var current = tab.Tab == ActiveTab;
        var colour = SideColor(tab.Side);
        /// cible §2 : inactif sous-jacent blood (#7a1520) + cadre 18% ; actif #7a1520 + cadre accentué
        /// Cours + libellé du raccourci en DESSOUS du texte, ~10 px en --gold-dim.
        var carrier = tab.Side == GameSide.None ? Ui.Blood : colour.Darkened(0.35f);
        var column = Ui.VBox(0);
        column.Alignment = BoxContainer.AlignmentMode.Center;
        var button = new Button
        {
            Text = tab.Label.ToUpperInvariant(),
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 24)
        };
        /// Cours à 11 px — libellés du langage commun, majuscules via l'API, classe --cap
        button.AddThemeFontOverride("font", Ui.Caps);
        button.AddThemeFontSizeOverride("font_size", 11);
        var normal = current ? Ui.Box(carrier, colour, 1, 1, 7, 2)
                             : Ui.Box(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 1, 1, 7, 2);
        button.AddThemeStyleboxOverride("normal", normal);
        // Hovering the current tab keeps its normal style, so only other tabs light up under the
        // cursor.
        button.AddThemeStyleboxOverride("hover", current ? normal
            : Ui.Box(new Color(colour.R, colour.G, colour.B, 0.18f), Ui.Frame, 1, 1, 7, 2));
        button.AddThemeStyleboxOverride("pressed", Ui.Box(colour, colour, 1, 1, 7, 2));
        button.AddThemeColorOverride("font_color", current ? Colors.White : Ui.Text);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        /// CallDeferred : cliqué EN TRAITANT CE BOUTON, le nouvel écran (tombola, campagne, salle de
        /// combat…) remplace son parent pendant qu'on rend la main — et le SceneTree lâche le thread
        /// d'entrée. Tout ce qui suit (vider la console, empiler une boîte, jouer un coup de métal…)
        /// s'exécutait alors sur un thread qui n'est plus celui des scènes : « attempted to log a message
        /// from a non-main thread » puis, sur le clic suivant, un abort dans le gestionnaire d'or.
        /// Pattern retenu pour toute la barre (cf. Go).
        button.Pressed += () => Go(tab.Tab);
        column.AddChild(button);
        var mark = Ui.Label(tab.KeyText, 10, current ? Ui.Gold : Ui.Muted);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(mark);
        return column;
    }

    /// Le côté auquel appartient un onglet, et la couleur du mode qui s'y attache.
    public static GameSide SideOf(MenuTab tab) =>
        Array.Find(Tabs, t => t.Tab == tab)?.Side ?? GameSide.None;

    /// <summary>
    /// `None` (Home) maps to gold, Raider to bright blood, Architect to steel.
    /// </summary>
    public static Color SideColor(GameSide side) => side switch
    {
        GameSide.Raider => Ui.BloodBright,
        GameSide.Architect => Ui.Steel,
        _ => Ui.Gold
    };

    public GameSide Side => SideOf(ActiveTab);

    /// Le lien a changé d'état : la ligne de la barre se met à jour, et un écran ouvert vers des
    /// données du serveur les recharge.
    private void OnServerChanged()
    {
        // The event can arrive after this node was freed by a screen reload; in that case nothing
        // is touched.
        if (!GodotObject.IsInstanceValid(this)) return;   // changé pendant un rechargement d'écran
        // `_link` is null until the bar has been built, so the label refresh is skipped before
        // that point.
        if (_link != null) UpdateLink();
        var server = MainNode.Session.Server;
        // ouvert depuis un Marchand CHANGÉ : on y reste, seules les actions y sont refusées — on ne
        // recharge surtout pas l'écran, ça fermerait toutes les boîtes de l'ARCHITECTE, qui n'ont rien
        // fait ; hors ligne on revenait au menu mais PAS l'écran d'avant
        if (server.Refusal != null && ActiveTab is MenuTab.Heroes or MenuTab.Inventory or MenuTab.HeroTalents or MenuTab.Cosmetics or MenuTab.RaiderCosmetics or MenuTab.Domain)
        {
            server.Refusal = null;
            // Calls `Open` directly rather than `Go`, because `Go` would ignore a request for the
            // tab already active.
            Callable.From(() => Open(MainNode, ActiveTab)).CallDeferred();
            return;
        }
        ServerChanged();
    }

    /// <summary>
    /// Subclasses override this to reload server-backed data. It is not called when the refusal
    /// branch above reopened the screen.
    /// </summary>
    protected virtual void ServerChanged() { }

    /// <summary>
    /// Runs inside `_Ready` after `Body` is created and before the top bar exists, so overrides
    /// must not rely on bar labels.
    /// </summary>
    protected virtual void BuildBody() { }

    /// Ouvre l'écran d'un onglet, après avoir sauvegardé la session.
    public static void Open(Main main, MenuTab tab)
    {
        // Every tab switch, whether from a button, a shortcut or a refusal reopen, saves the
        // session before the new screen replaces this one.
        main.Session.Save();
        switch (tab)
        {
            case MenuTab.Home: main.ShowMenu(); break;
            case MenuTab.Pillage: main.ShowRaidSelect(); break;
            case MenuTab.RaiderCampaign: main.ShowCampaign(GameSide.Raider); break;
            case MenuTab.Heroes: main.ShowHeroSelect(); break;
            case MenuTab.Inventory: main.ShowInventory(); break;
            // `Subject` is shared by both talent tabs. Only the castle value is replaced, by the
            // hero class, so a hero subject already chosen is kept.
            case MenuTab.HeroTalents:
                // l'onglet est PARTAGÉ entre le menu Héros et le menu Château. Un onglet
                // menu ne mémorisant pas ses paramètres, on retombait sur l'entrée
                // château, quel que soit le menu d'origine.
                if (TalentScreen.Subject == "chateau") TalentScreen.Subject = main.Session.Profile.HeroClass;
                main.ShowTalents();
                break;
            case MenuTab.Builder: main.ShowArchitect(); break;
            case MenuTab.ArchitectCampaign: main.ShowCampaign(GameSide.Architect); break;
            case MenuTab.Workshop: main.ShowWorkshop(); break;
            // The castle tab always forces the castle subject, whatever the previous talent screen
            // showed.
            case MenuTab.CastleTalents: TalentScreen.Subject = "chateau"; main.ShowTalents(); break;
            case MenuTab.Cosmetics: main.ShowCosmetics(GameSide.Architect); break;
            case MenuTab.RaiderCosmetics: main.ShowCosmetics(GameSide.Raider); break;
            case MenuTab.Domain: main.ShowDomain(); break;
            case MenuTab.Friends: main.ShowFriends(); break;
        }
    }

    private void Go(MenuTab tab)
    {
        // Re-selecting the current tab does nothing, so a click or key on the active screen never
        // reloads it.
        if (tab == ActiveTab) return;
        /// différé : on quitte volontiers l'écran qui gère ce raccourci (Escape ferme le Marchand,
        /// par exemple)
        Callable.From(() => Open(MainNode, tab)).CallDeferred();
    }

    /// Les touches de navigation (mêmes lettres que le MMO). Le raccourci du mode ACTIF l'emporte
    /// quand la même lettre existe des deux côtés.
    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Only fresh presses count: key repeats and combinations with Ctrl, Alt or Meta are
        // ignored. Shift does not block a shortcut.
        if (e is not InputEventKey k || !k.Pressed || k.Echo || k.CtrlPressed || k.AltPressed || k.MetaPressed) return;
        /// [O] — Options, partout
        if (k.Keycode == OptionsKey)
        {
            OptionsPanel.Open(this, MainNode);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Home counts as the Raider side here, so shared letters resolve to Raider tabs from Home.
        // For example, T opens hero talents from Home but castle talents from the Builder.
        var side = SideOf(ActiveTab) == GameSide.Architect ? GameSide.Architect : GameSide.Raider;
        // Escape also matches by physical key, so Home is reachable even when the logical keycode
        // differs.
        var matches = Tabs.Where(t => k.Keycode == t.Key || (t.Key == Key.Escape && k.PhysicalKeycode == Key.Escape)).ToList();
        // A letter found on both sides picks the active side's tab. A letter found on one side
        // only, such as P from an Architect screen, falls back to the first match and opens that
        // tab.
        var branch = matches.FirstOrDefault(t => t.Side == side)
                     ?? matches.FirstOrDefault();
        if (branch != null)
        {
            Go(branch.Tab);
            // Input is marked handled only when a tab matched, so other keys stay available to the
            // rest of the tree.
            GetViewport().SetInputAsHandled();
        }
    }

    protected static Control Header(string title, string subtitle)
    {
        var box = Ui.VBox(2);
        box.AddChild(Ui.Title(title, 24, Ui.Gold));
        // An empty subtitle adds no second label, so the header is just the title.
        if (subtitle.Length > 0) box.AddChild(Ui.Label(subtitle, 13, Ui.Muted, true));
        return box;
    }

    /// <summary>
    /// Right and bottom are given as inset distances and negated against full-rect anchors. For
    /// example, `Place(c, 10, 20, 10, 20)` leaves 10 px at each side and 20 px at top and bottom of
    /// `Body`.
    /// </summary>
    protected T Place<T>(T control, float left, float top, float right, float bottom) where T : Control
    {
        control.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        control.OffsetLeft = left;
        control.OffsetTop = top;
        control.OffsetRight = -right;
        control.OffsetBottom = -bottom;
        Body.AddChild(control);
        return control;
    }

    /// <summary>
    /// The order is relevant: entry 0 must be Home for the bar. Within a side, order sets button
    /// order and the first match for a shared letter. M, T and B appear once per side and are told
    /// apart by the active side.
    /// </summary>
    private static readonly TabDef[] Tabs =
    [
        new(MenuTab.Home, "Accueil", Key.Escape, "Échap", GameSide.None),
        new(MenuTab.Pillage, "Pillage", Key.P, "P", GameSide.Raider),
        new(MenuTab.RaiderCampaign, "Campagne", Key.M, "M", GameSide.Raider),
        new(MenuTab.Heroes, "Héros", Key.H, "H", GameSide.Raider),
        new(MenuTab.Inventory, "Inventaire", Key.I, "I", GameSide.Raider),
        new(MenuTab.HeroTalents, "Talents", Key.T, "T", GameSide.Raider),
        // la page Apparence était NEUVE — elle ne se serait jamais affichée (colonnes privées,
        // indexées SANS paramètre de page). Rangée SOUS Talents : aucune des six lettres de la
        // colonne Pilleur ne bouge, celles qui servent depuis toujours restent en place
        new(MenuTab.RaiderCosmetics, "Apparence", Key.B, "B", GameSide.Raider),
        new(MenuTab.Friends, "Amis", Key.F, "F", GameSide.Raider),
        new(MenuTab.Builder, "Château", Key.C, "C", GameSide.Architect),
        new(MenuTab.ArchitectCampaign, "Campagne", Key.M, "M", GameSide.Architect),
        new(MenuTab.Workshop, "Atelier", Key.A, "A", GameSide.Architect),
        new(MenuTab.CastleTalents, "Talents", Key.T, "T", GameSide.Architect),
        new(MenuTab.Domain, "Domaine", Key.D, "D", GameSide.Architect),
        new(MenuTab.Cosmetics, "Cosmétiques", Key.B, "B", GameSide.Architect),
    ];

    /// <summary>
    /// `KeyText` is only the label drawn under the button; matching uses `Key`.
    /// </summary>
    private sealed record TabDef(MenuTab Tab, string Label, Key Key, string KeyText, GameSide Side);
}
