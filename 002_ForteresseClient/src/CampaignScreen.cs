/*
 * Builds one side's solo campaign screen. BuildBody loads that side's campaigns, fills the left
 * column with one clickable card per campaign, creates an empty detail pane on the right and then
 * selects a campaign. Select rebuilds the detail pane on every click, highlights the matching card
 * and adds one row for each chapter whose castle is found in the library. Progress on the cards
 * and the chapter rows both read the player's record for the chapter's castle, so the victories
 * they show agree. The chosen campaign is kept in a static dictionary keyed by side, so it
 * survives leaving and reopening the tab.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Forteresse.Simulation;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;

namespace Forteresse.Client;

// Campagne solo d'un côté (Château ou Pilleur) : la liste des aventures à gauche,
// le détail et les chapitres jouables à droite. Le côté est fixé par l'onglet d'où l'on vient.
public partial class CampaignScreen : ShellScreen
{
    /// <summary>Aventure sélectionnée par côté, d'une visite à l'autre de l'onglet.</summary>
    private static readonly Dictionary<GameSide, string> SelectedBySide = new();

    /// <summary>
    /// Fixed at construction. Architect picks the Campaign tab, and any other side picks RaidMode.
    /// The same field also chooses the content side, the texts and the colours.
    /// </summary>
    private readonly GameSide _side;

    private VBoxContainer _detail = null!;
    /// <summary>
    /// Replaced on each BuildBody; its order matches _cards, so Select can find the card for a
    /// campaign by its index in this list.
    /// </summary>
    private List<CampaignDef> _campaigns = new();
    private readonly List<CardButton> _cards = new();

    /// <summary>
    /// This constructor leaves _side at the enum's default value.
    /// </summary>
    public CampaignScreen() { } // requis par Godot
    public CampaignScreen(Main main, GameSide side)
        : base(main, side == GameSide.Architect ? MenuTab.ArchitectCampaign : MenuTab.RaiderCampaign)
    {
        _side = side;
    }

    private PlayerProfile Profile => MainNode.Session.Profile;
    /// <summary>
    /// Every side other than Architect reads the Raider campaigns.
    /// </summary>
    private CampaignSide ContentSide => _side == GameSide.Architect ? CampaignSide.Architect : CampaignSide.Raider;

    protected override void BuildBody()
    {
        _campaigns = GameContent.Current.CampaignsFor(ContentSide).ToList();
        var row = Ui.HBox(24);
        Place(row, 24, 16, 24, 16);

        var left = Ui.VBox(10);
        left.CustomMinimumSize = new Vector2(380, 0);
        row.AddChild(left);
        left.AddChild(_side == GameSide.Architect
            ? Header("Campagne du Château", "Aventures tower defense en solo : défendre son château contre des héros IA, dans un budget donné. Sans classement, synchronisées avec le serveur.")
            : Header("Campagne du Pilleur", "Le tutoriel et les aventures roguelike en solo. Hors ligne, sans classement : le pillage classé se trouve dans l'onglet Pillage."));
        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        left.AddChild(scroll);
        var cards = Ui.VBox(8);
        cards.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(cards);
        foreach (var c in _campaigns)
        {
            var card = CampaignCard(c);
            // The click handler captures only the id, and Select looks the campaign up again by
            // that id.
            var id   = c.Id;
            card.Clicked += () => Select(id);
            _cards.Add(card);
            cards.AddChild(card);
        }

        _detail = Ui.VBox(10);
        var pane = Ui.PanelBox(_detail, 18);
        pane.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(pane);

        // Selection falls through four cases: the remembered id if it is still listed, then the
        // first available campaign, then the first campaign, then null. For example, if the
        // remembered campaign has left the content, the first available one is chosen instead. A
        // null id makes Select show the empty message.
        var keep = SelectedBySide.TryGetValue(_side, out var sel) ? sel : null;
        Select(_campaigns.Any(c => c.Id == keep)
            ? keep
            : _campaigns.FirstOrDefault(c => c.Available)?.Id ?? _campaigns.FirstOrDefault()?.Id);
    }

    private CardButton CampaignCard(CampaignDef c)
    {
        var info = Ui.VBox(2);
        var title = Ui.HBox(8);
        title.AddChild(Ui.Title(c.Name, 16, c.Available ? Ui.Gold : Ui.Muted));
        title.AddChild(Ui.Spacer());
        title.AddChild(Ui.Label(c.Available ? Progress(c) : "Bientôt", 12, c.Available ? Ui.Good : Ui.Muted));
        info.AddChild(title);
        info.AddChild(Ui.Label(c.GenreName, 12, SideColor(_side)));
        return new CardButton(info) { Dimmed = !c.Available };
    }

    /// <summary>Combien de chapitres de l'aventure ont vu leur victoire.</summary>
    private string Progress(CampaignDef c)
    {
        // A chapter counts as won only when its castle is found and its record has at least one
        // victory, but every chapter counts in the total. With three chapters, one whose castle is
        // missing and one won, the card shows "1 / 3".
        var won = c.Chapters.Count(ch => Castle(ch) is { } lib && Profile.RecordFor(lib.Castle).Victories > 0);
        return $"{won} / {c.Chapters.Count}";
    }

    private static LibraryCastle? Castle(CampaignChapter ch) => CastleLibrary.Find(ch.CastleId);

    private void Select(string? id)
    {
        // The old rows are queued for deletion rather than freed at once; the new rows are added
        // after them.
        foreach (var child in _detail.GetChildren(false)) child.QueueFree();
        var index = _campaigns.FindIndex(c => c.Id == id);
        // With index -1 (an unknown or null id), every card ends up deselected.
        for (var i = 0; i < _cards.Count; i++) _cards[i].Selected = i == index;
        if (index < 0)
        {
            _detail.AddChild(Ui.Label("Aucune campagne pour l'instant.", 15, Ui.Muted));
            return;
        }
        var camp = _campaigns[index];
        // The choice is remembered only for a campaign that was found, so an unknown id keeps the
        // previous choice.
        SelectedBySide[_side] = camp.Id;

        _detail.AddChild(Ui.Title(camp.Name, 22, Ui.Gold));
        _detail.AddChild(Ui.Label(camp.GenreName, 13, SideColor(_side)));
        _detail.AddChild(Ui.Label(camp.Description, 14, Ui.Text, wrap: true));
        _detail.AddChild(Ui.Rule());

        // An unavailable campaign shows a placeholder and no chapters or play buttons.
        if (!camp.Available)
        {
            _detail.AddChild(Ui.Title("Bientôt", 16, Ui.Muted));
            _detail.AddChild(Ui.Label(_side == GameSide.Architect
                ? "Les aventures tower defense en solo seront proposées ici, chapitre par chapitre."
                : "Les aventures roguelike en solo seront proposées ici.", 13, Ui.Muted, wrap: true));
            return;
        }

        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _detail.AddChild(scroll);
        var chapters = Ui.VBox(8);
        chapters.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(chapters);

        // The number advances for every chapter, including skipped ones, so chapter numbers match
        // their place in the campaign. If chapter 2's castle is missing, the third row still reads
        // "3.".
        var number = 0;
        foreach (var ch in camp.Chapters)
        {
            number++;
            if (Castle(ch) is { } lib)
                chapters.AddChild(Chapter(number, ch, lib));
        }
    }

    private Control Chapter(int number, CampaignChapter ch, LibraryCastle lib)
    {
        var castle = lib.Castle;
        // En ligne le plan est celui qu'affiche le serveur, masqué.
        var shown  = MainNode.Session.Live ? Concealment.Mask(castle) : castle;
        // The record is looked up by the real castle, not by the masked copy that is drawn.
        var record = Profile.RecordFor(castle);
        var row = Ui.HBox(12);
        row.AddChild(new CastlePlan(shown, new Vector2(110, 84), interactive: false));
        var info = Ui.VBox(2);
        info.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        info.AddChild(Ui.Title($"{number}. {ch.Title}", 15, record.Victories > 0 ? Ui.Good : Ui.Text));
        info.AddChild(Ui.Label($"{castle.Name} · niveau {castle.Level} · {castle.RoomCount} salles · {lib.Defender.Name}", 12, Ui.Muted, wrap: true));
        if (ch.Description.Length > 0)
            info.AddChild(Ui.Label(ch.Description, 13, Ui.Text, wrap: true));
        // Three cases: won (best time and the victory/attempt counts), tried but never won, or
        // never tried.
        info.AddChild(Ui.Label(record.Victories > 0
            ? $"Terminé · record {Ui.FormatTime(record.BestTicks)} · {record.Victories} victoire(s) sur {record.Attempts} essai(s)"
            : (record.Attempts > 0 ? $"{record.Attempts} essai(s), pas encore terminé" : "Pas encore tenté"),
            12, record.Victories > 0 ? Ui.Good : Ui.Muted));
        row.AddChild(info);
        var play = Ui.PrimaryButton("Jouer  ›", () =>
        {
            // The training target is stored on the session before the screen changes, so hero
            // selection can read it.
            MainNode.Session.PendingTarget = RaidTarget.Training(lib);
            // The screen switch runs deferred, after this button callback has returned.
            Callable.From(MainNode.ShowHeroSelect).CallDeferred();
        }, 15);
        play.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        play.CustomMinimumSize = new Vector2(110, 40);
        row.AddChild(play);
        return Ui.PanelBox(row, 10);
    }
}
