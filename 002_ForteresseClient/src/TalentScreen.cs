/*
 * Shows one talent tree, either the castle's or a hero class's, in its normal tier or its
 * stone-filled tier, and lets the player learn, forget or reset talents in it. Which tree is shown
 * depends on the static Subject and Power, and the computed properties below use them to pick the
 * tree, the learned list, the budget and the learn check. Every change stores what must survive in
 * static fields and then calls MainNode.ShowTalents deferred, so the next BuildBody starts from
 * that state. Castle changes edit the draft and save the session, while hero changes go through
 * Session.Do as profile commands.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Economy;

namespace Forteresse.Client;

/// <summary>The talent trees: one for the castle, one per hero class, each with a power tier
/// filled with stones.</summary>
public partial class TalentScreen : ShellScreen
{
    /// <summary>
    /// Value of Subject that selects the castle's trees instead of a hero class's.
    /// </summary>
    public const string CastleSubject = "chateau";

    /// <summary>Which tree the screen shows: a hero class's id, or <see cref="CastleSubject"/>.</summary>
    public static string Subject { get; set; } = "";
    /// <summary>
    /// The clicked talent is static so it stays selected when the screen is rebuilt. Every switch
    /// of class or tier clears it, because its id belongs to the old tree.
    /// </summary>
    static string? _selected;
    /// <summary>
    /// Message handed to the next BuildBody, which moves it into _status and clears it, so it shows
    /// only once.
    /// </summary>
    static string _nextStatus = "";

    /// <summary>
    /// Assigned in BuildBody before any handler can use it.
    /// </summary>
    TalentTreeView _treeView = null!;
    VBoxContainer _detail = null!;
    /// <summary>Which tier the screen shows: power grows beside the talents, with its own
    /// conversion level and its own stones.</summary>
    public static bool Power;
    /// <summary>
    /// Message shown at the bottom of the detail panel for this build of the screen.
    /// </summary>
    string _status = "";

    public TalentScreen() { }

    /// <summary>
    /// The menu tab is picked from Subject when the screen is constructed, so Subject must already
    /// be set.
    /// </summary>
    public TalentScreen(Main main) : base(main, Subject == CastleSubject ? MenuTab.CastleTalents : MenuTab.HeroTalents)
    { }

    PlayerProfile Profile => MainNode.Session.Profile;
    CastleData Draft => Profile.Draft;
    bool IsCastle => Subject == CastleSubject;

    HeroClassDef Class => GameContent.Current.Classes.FirstOrDefault(c => c.Id == Subject);

    /// <summary>
    /// Power alone is not enough: a class with no power tree falls back to its normal talents. With
    /// the castle, Power means the encrage tier.
    /// </summary>
    bool IsPower => Power && !IsCastle && HeroKit.PowerTree(Subject) != null;
    bool IsEncrage => Power && IsCastle;

    /// <summary>
    /// The null-forgiving operators depend on BuildBody's fallback, which switches Subject to a
    /// class that has a talent tree.
    /// </summary>
    TalentTree Tree => IsCastle ? (IsEncrage ? GameContent.Current.CastleEncrage : GameContent.Current.CastleTalents)
                                : (IsPower ? HeroKit.PowerTree(Subject)! : HeroTalents.Tree(Subject)!);

    List<string> Learned => IsCastle ? (IsEncrage ? Draft.Encrage : Draft.Talents)
                                     : (IsPower ? HeroKit.LearnedPower(Profile, Subject) : HeroTalents.Learned(Profile, Subject));

    /// <summary>
    /// For the power tier the profile holds only the stones still unspent, so Available adds back
    /// what the learned talents cost. Example: 3 stones held and learned talents costing 5 give
    /// Available 8, so remaining is 8 − 5 = 3. Encrage stones are counted as held, with nothing
    /// added back.
    /// </summary>
    int Available => IsCastle
        ? (IsEncrage ? Profile.EncrageStones : CastleModifiers.TalentPointsAvailable(Draft))
        : (IsPower ? Profile.PowerStones + Tree.Spent(Learned) : HeroTalents.Available(Profile, Subject));

    /// <summary>
    /// Returns null when the talent may be learned, otherwise the reason for refusing, which is
    /// shown to the player.
    /// </summary>
    string? CanLearn(string id) => IsCastle
        ? (IsEncrage ? CastleModifiers.CanLearnEncrage(Draft, Profile.EncrageStones, id)
            : CastleModifiers.CanLearn(Draft, id))
        : (IsPower ? HeroKit.CanLearnPower(Profile, Subject, id) : HeroTalents.CanLearn(Profile, Subject, id));

    protected override void BuildBody()
    {
        // Picks up the message left by Click before the rebuild.
        _status = _nextStatus;
        _nextStatus = "";

        // A class without a tree falls back to the profile's class.
        if (!IsCastle && HeroTalents.Tree(Subject) == null) Subject = Profile.HeroClass;

        var row = Ui.HBox(20);
        Place(row, 24, 12, 24, 14);

        var left = Ui.VBox(8);
        left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(left);
        left.AddChild(BuildSelector());

        var head = Ui.HBox(12);
        left.AddChild(head);
        var header = IsEncrage
            ? Header("Chemin d'encrage du château", CastleModifiers.EncrageOpen(Draft)
                ? $"« {Profile.Draft.Name} » · rempli avec des pierres d'encrage (une pierre = l'essence du niveau {GameContent.Current.Progression.MaxLevel - 1} → {GameContent.Current.Progression.MaxLevel}) · ses bonus s'ajoutent au-delà des plafonds des talents"
                : $"S'ouvre au niveau {GameContent.Current.Progression.MaxLevel} du château : l'essence gagnée ensuite devient des pierres d'encrage.")
            : IsCastle ? Header("Talents du château", $"« {Profile.Draft.Name} » · niveau {Profile.Draft.Level} / {GameContent.Current.Progression.MaxLevel} · un point par niveau du château, trois branches")
            : IsPower ? Header("Arbre de pouvoir · " + Class.Name, Profile.Raider.Level >= GameContent.Current.Progression.PowerTreeLevel
                ? "Rempli avec des pierres de pouvoir (l'XP gagnée au niveau maximal) · ses bonus s'ajoutent au-delà des plafonds de l'équipement"
                : $"S'ouvre au niveau {GameContent.Current.Progression.PowerTreeLevel} : l'XP gagnée ensuite devient des pierres de pouvoir.")
            : Header("Talents · " + Class.Name, !Class.Available ? "Classe pas encore jouable : arbre en aperçu."
                : $"Pilleur niveau {Profile.Raider.Level} · un point {(Tree.LevelsPerPoint > 1 ? $"tous les {Tree.LevelsPerPoint} niveaux" : "par niveau")} · s'ajoute à l'équipement pendant les pillages");
        header.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(header);
        // The tier toggle appears only when there is a second tier. The castle always has one, a
        // hero class only if it has a power tree. The button's label names the tier that is not
        // shown.
        if (IsCastle || HeroKit.PowerTree(Subject) != null) head.AddChild(Ui.Button(
            IsPower || IsEncrage ? "Arbre de talents" : IsCastle ? "Chemin d'encrage" : "Arbre de pouvoir",
            () =>
            {
                // The rebuild is deferred so the screen is not rebuilt while its own button
                // callback is still running.
                Power = !Power;
                _selected = null;
                Callable.From(MainNode.ShowTalents).CallDeferred();
            }, 13));

        // Points (or stones) left to spend, on the same line as the screen's title.
        var unit = IsPower || IsEncrage ? "pierre(s)" : "point(s)";
        // Remaining turns negative, and is shown in the bad colour, when the learned talents cost
        // more than the current budget.
        int spent = Tree.Spent(Learned), remaining = Available - spent;
        var counter = Ui.VBox(0);
        counter.AddChild(Ui.Title($"{remaining} {unit}", 22,
            remaining > 0 ? Ui.Gold : (remaining < 0 ? Ui.Bad : Ui.Muted)));
        counter.AddChild(Ui.Label($"{spent} / {Available} dépensé(e)s", 12, Ui.Muted));
        head.AddChild(counter);

        // The view gets the same CanLearn used by Click, so what it marks as available matches
        // what a click will accept.
        _treeView = new TalentTreeView(Tree, Learned, CanLearn, unit) { Selected = _selected, SizeFlagsVertical = SizeFlags.ExpandFill };
        var boardFrame = Ui.PanelBox(_treeView, 8);
        boardFrame.SizeFlagsVertical = SizeFlags.ExpandFill;
        left.AddChild(boardFrame);
        // When the pointer leaves a talent (null id), the panel goes back to the selected one.
        _treeView.HoverChanged += id => ShowDetail(id ?? _selected);
        _treeView.NodeClicked += Click;
        left.AddChild(Ui.Label(IsEncrage
            ? "Clic sur un talent disponible : le payer en pierres d'encrage. Clic sur un talent appris : l'oublier (et ceux qui en dépendent). Les pierres restent acquises ; le chemin fait partie du château : republiez-le."
            : IsCastle
            ? "Clic sur un talent disponible : l'apprendre. Clic sur un talent appris : l'oublier (et ceux qui en dépendent). Les talents font partie du château : republiez-le pour vos visiteurs."
            : (IsPower
                ? "Clic sur un talent disponible : le payer en pierres de pouvoir. Clic sur un talent appris : l'oublier (et ceux qui en dépendent), ses pierres sont rendues."
                : "Clic sur un talent disponible : l'apprendre. Clic sur un talent appris : l'oublier (et ceux qui en dépendent). Chaque classe garde ses propres talents."),
            12, Ui.Muted, true));

        // The detail panel of the hovered (or selected) talent, and the tree's totals.
        _detail = Ui.VBox(8);
        var detailFrame = Ui.PanelBox(_detail, 14);
        detailFrame.CustomMinimumSize = new Vector2(330, 0);
        row.AddChild(detailFrame);

        ShowDetail(_selected);
    }

    Control BuildSelector()
    {
        var row = Ui.HBox(4);
        row.AddChild(Ui.Title("Héros", 11, Ui.Muted));
        // Only classes with a talent tree get a button. Locked classes can still be opened as a
        // preview.
        foreach (var heroClass in GameContent.Current.Classes.Where(c => HeroTalents.Tree(c.Id) != null))
            Button(heroClass.Id, heroClass.Name, locked: !heroClass.Available);
        row.AddChild(Ui.Spacer(16, 0));
        row.AddChild(Ui.Title("Architecte", 11, Ui.Muted));
        Button(CastleSubject, "", locked: false);
        return row;

        void Button(string id, string label, bool locked)
        {
            var button = Ui.Button(label.ToUpperInvariant(), () =>
            {
                Subject = id;
                _selected = null;
                Callable.From(MainNode.ShowTalents).CallDeferred();
            }, 12);
            button.AddThemeFontOverride("font", Ui.Caps);
            // The current subject is highlighted. The locked styling is applied only to buttons
            // that are not current.
            if (id == Subject) Ui.Style(button, true);
            else if (locked)
            {
                button.AddThemeColorOverride("font_color", Ui.Muted);
                button.TooltipText = "Classe pas encore jouable : arbre en aperçu.";
            }

            row.AddChild(button);
        }
    }

    /// <summary>
    /// Clicking a learned talent forgets it, and clicking any other talent tries to learn it.
    /// </summary>
    void Click(string id)
    {
        _selected = id;
        var talent = Tree.Get(id);
        if (Learned.Contains(id))
        {
            // Castle trees are edited directly on the draft. Hero trees change through a profile
            // command that carries the talent id and the class.
            if (IsEncrage) CastleModifiers.ForgetEncrage(Draft, id);
            else if (IsCastle) CastleModifiers.Forget(Draft, id);
            else MainNode.Session.Do(new[] { ProfileCommand.Of(IsPower ? "pouvoir-oublier" : "talent-oublier", 0, id, Subject, 0) });
            _status = talent.Name + (IsPower || IsEncrage ? " oublié : pierres rendues." : " oublié.");
        }
        else
        {
            var refusal = CanLearn(id);
            // A refused click does not rebuild the screen. It redraws the detail panel at once so
            // the reason shows.
            if (refusal != null) { _status = "Impossible : " + refusal + "."; ShowDetail(id); return; }
            // A castle talent is added straight to the list Learned returns, with no command.
            if (IsCastle) Learned.Add(id);
            else MainNode.Session.Do(new[] { ProfileCommand.Of(IsPower ? "pouvoir-apprendre" : "talent-apprendre", 0, id, Subject, 0) });
            _status = talent.Name + " appris.";
        }
        // Only castle edits need saving here, because hero changes were made through Session.Do.
        if (IsCastle) MainNode.Session.Save();
        // _status belongs to this build of the screen, so it is copied to the static field to
        // reach the rebuilt one.
        _nextStatus = _status;
        Callable.From(MainNode.ShowTalents).CallDeferred();
    }

    /// <summary>Effect lines of a hero tree's modifiers (character stats of a hero).</summary>
    public static string HeroEffectText(Modifiers m)
    {
        var lines = new List<string>();
        foreach (var (value, text, lowerIsBetter, suffix) in new[]
        {
            (m.Hp, "points de vie", false, " %"),
            (m.Damage, "dégâts", false, " %"),
            (m.Speed, "vitesse", false, " %"),
            (m.Cooldown, "recharge de l'esquive et des sorts", true, " %"),
            (m.Potions, "potion(s)", false, ""),
            (m.FuryPerHit, "Fureur par coup", false, ""),
        })
            if (value != 0) lines.Add(Ui.Signed(value, suffix, lowerIsBetter) + " " + text);
        return string.Join("\n", lines);
    }

    void ShowDetail(string? id)
    {
        // Clears the previous content before refilling the panel, which is rebuilt on each hover.
        foreach (var child in _detail.GetChildren()) child.QueueFree();
        var tree = Tree;
        // A null or unknown id shows the placeholder instead of a talent.
        var talent = id == null ? null : tree.Get(id);
        if (talent == null)
        {
            _detail.AddChild(Ui.Title("Talent", 14, Ui.Muted));
            _detail.AddChild(Ui.Label("Survolez un talent pour voir ses effets.", 13, Ui.Muted, true));
        }
        else
        {
            bool done = Learned.Contains(talent.Id);
            // The learn check runs only for talents not yet learned. Null means available.
            var block = done ? null : CanLearn(talent.Id);
            // If no branch matches, branch?.Name leaves that part of the line blank.
            var branch = tree.Branches.FirstOrDefault(b => b.Id == talent.Branch);
            _detail.AddChild(Ui.Title(talent.Name, 18, Ui.Gold));
            _detail.AddChild(Ui.Label($"{branch?.Name} · rang {talent.Rank} · {talent.Cost} {(IsPower ? "pierre(s) de pouvoir" : (IsEncrage ? "pierre(s) d'encrage" : "point(s)"))}", 12, Ui.Muted));
            _detail.AddChild(Ui.Label(talent.Description, 14, Ui.Text, true));
            // Castle talents describe their own effect list. A hero talent is shown by summing the
            // tree over that single id.
            _detail.AddChild(Ui.Rich(IsCastle ? WorkshopScreen.EffectText(talent.Effects, true)
                : HeroEffectText(tree.Sum(new[] { talent.Id })), 14));
            if (talent.Requires.Count > 0)
                _detail.AddChild(Ui.Label("Requiert : " + string.Join(", ", talent.Requires.Select(r => tree.Get(r)?.Name ?? r)), 12, Ui.Muted, true));
            _detail.AddChild(Ui.Label(done ? "Appris" : (block == null ? "Disponible" : "Verrouillé : " + block),
                13, done ? Ui.Good : (block == null ? Ui.Gold : Ui.Bad), true));
        }

        if (_status.Length > 0) _detail.AddChild(Ui.Label(_status, 13, Ui.Gold, true));

        // Totals of what is already learned, at the bottom.
        _detail.AddChild(Ui.Rule());
        _detail.AddChild(Ui.Title("Effets actifs", 13));
        _detail.AddChild(IsCastle ? Ui.Label(CastleTotals(), 12, Ui.Text, true) : HeroTotals());

        _detail.AddChild(Ui.Spacer(0, 4));
        // Reset clears the whole shown tier and clears the selection. The castle list is cleared
        // and saved here, while hero trees use a reset command for the current class.
        _detail.AddChild(Ui.Button("Réinitialiser (gratuit)", () =>
        {
            if (IsCastle) { Learned.Clear(); MainNode.Session.Save(); }
            else MainNode.Session.Do(new[] { ProfileCommand.Of(IsPower ? "pouvoir-reinitialiser" : "talents-reinitialiser", 0, "", Subject, 0) });
            _selected = null;
            Callable.From(MainNode.ShowTalents).CallDeferred();
        }, 13));
        // Links to the screen that uses these bonuses: the workshop for the castle, the heroes
        // screen for a class.
        _detail.AddChild(IsCastle
            ? Ui.Button("Atelier  [A]", () => Open(MainNode, MenuTab.Workshop), 13)
            : Ui.Button("Héros  [H]", () => Open(MainNode, MenuTab.Heroes), 13));
    }

    Control HeroTotals()
    {
        // Sums every learned talent of the shown tree. An empty sum gets a short message instead
        // of the effect lines.
        var total = Tree.Sum(Learned);
        if (total.IsEmpty) return Ui.Label("Aucun talent appris.", 12, Ui.Text, true);
        var box = Ui.VBox(4);
        box.AddChild(Ui.Rich(HeroEffectText(total), 13));
        box.AddChild(Ui.Label(IsPower
            ? "Les bonus de l'arbre de pouvoir s'ajoutent après les plafonds de l'équipement, dans leurs propres plafonds (talents/pouvoir/)."
            : "Les bonus des talents, de l'équipement, des gemmes, des ensembles et du passif s'additionnent, puis sont plafonnés (regles/inventaire.json).",
            11, Ui.Muted, true));
        return box;
    }

    /// <summary>
    /// Lists first the guardian's modifiers from CastleModifiers.ForSpecial. Then, for each
    /// placeable kind, it sums only the learned effects whose target matches that kind. Kinds with
    /// an empty total are left out, and if every line is empty the text says nothing has been
    /// learned.
    /// </summary>
    string CastleTotals()
    {
        var lines = new List<string>();
        foreach (var (kind, title) in new[] { ("gardien", "Gardien") })
        {
            var m = CastleModifiers.ForSpecial(Draft, kind);
            if (!m.IsEmpty) lines.Add(title + " : " + string.Join(", ", m.Describe()));
        }
        foreach (var kind in ContentDb.Placeable.Select(d => d.Kind))
        {
            var total = Tree.Sum(Learned, e => EffectTargets.Matches(e.Target, kind));
            if (!total.IsEmpty) lines.Add(ContentDb.Get(kind).Name + " : " + string.Join(", ", total.Describe()));
        }
        return lines.Count == 0 ? "Aucun talent appris." : string.Join("\n", lines);
    }
}
