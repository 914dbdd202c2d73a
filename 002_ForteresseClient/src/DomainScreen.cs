/*
 * Builds the estate screen: the rule summary, one card per building definition and the status line
 * on the left, with castle level, pillageable reserve and raid estimates on the right. Every
 * button sends a ProfileCommand through the session via Do. Do stores the outcome in the static
 * _nextStatus and reopens the screen deferred. The rebuilt BuildBody then shows that message once
 * and clears it.
 */
using System;
using System.Linq;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Godot;

namespace Forteresse.Client;

public partial class DomainScreen : ShellScreen
{
    private Label _status;
    // A status set before an immediate re-render: the row is built within the
    // re-render itself, so nothing else is there to receive it.
    private static string _nextStatus = "";

    public DomainScreen()
    {
    }

    public DomainScreen(Main main) : base(main, MenuTab.Domain)
    {
    }

    private PlayerProfile Profile => MainNode.Session.Profile;

    protected override void BuildBody()
    {
        // One timestamp is shared by every card and the reserve totals, so all figures are
        // computed for the same instant.
        DateTime now = DateTime.UtcNow;
        var row = Ui.HBox(20);
        Place(row, 24, 16, 24, 16);

        var left = Ui.VBox(10);
        left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(left);

        // The rules (they live in the rule file): buildings produce for the
        // player's castle, in the castle's build, kept under their own levels;
        // a breaker keeps part, and part can be pillaged.
        DomainRules rules = GameContent.Current.Domain;
        left.AddChild(Header("Domaine du château", "Des bâtiments qui produisent pour votre château, à condition d'être posés dans le château publié (onglet Château, famille Bâtiments) : "
            + $"un par case, ni dans la première salle ni dans la salle de sortie. {rules.ProtectedPercent} % de leur réserve est protégée. Sur le reste, un pilleur "
            + $"emporte {rules.BreakPercent} % de chaque bâtiment qu'il casse, et {rules.PillagePercent} % des coffres s'il finit le donjon. Récoltez souvent."));

        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 12);
        left.AddChild(grid);
        foreach (DomainBuildingDef def in GameContent.Current.DomainBuildings)
        {
            grid.AddChild(BuildingCard(def, now));
        }
        _status = Ui.Label(_nextStatus, 13, Ui.Gold, true);
        // Cleared right after use so the message appears on one render only.
        _nextStatus = "";
        left.AddChild(_status);

        // The common resources, on the right: the castle progress tied to them.
        var side = Ui.VBox(8);
        PanelContainer sidePanel = Ui.PanelBox(side, 14);
        sidePanel.CustomMinimumSize = new Vector2(300, 0);
        row.AddChild(sidePanel);
        side.AddChild(Ui.Title("Votre château", 14));
        LevelTrack track = Profile.CastleTrack;
        int maxLevel = GameContent.Current.Progression.MaxLevel;
        side.AddChild(Ui.Label($"Niveau {track.Level} / {maxLevel}", 16, Ui.Gold));
        // The bar maximum is kept at least 1 when XpToNext is 0.
        side.AddChild(Ui.Bar(track.Xp, Math.Max(1, track.XpToNext), Ui.Rooms, 7));
        // Below the maximum level the essence counts toward the next level; at the maximum the
        // same track counts toward encrage stones instead.
        side.AddChild(Ui.Label(track.Level < maxLevel
            ? $"{track.Xp} / {track.XpToNext} essence vers le niveau {track.Level + 1}"
            : $"{track.Xp} / {track.XpToNext} essence vers la prochaine pierre d'encrage · {Profile.EncrageStones} pierre(s) gagnée(s)", 12, Ui.Muted, true));
        side.AddChild(Ui.Label($"{Profile.Eclats} Éclats", 15, Ui.Text));
        side.AddChild(Ui.Rule());
        // Stock works on a profile rebuilt from its own JSON, so the live profile is not passed to
        // it; the break and chest plans below receive the live profile.
        DomainLoot stock = Domain.Stock(PlayerProfile.FromJson(Profile.ToJson()), now);
        side.AddChild(Ui.Title("En réserve (pillable)", 13));
        // Shown in the warning colour whenever something is stored, since that amount is at risk.
        side.AddChild(Ui.Label($"{stock.Eclats} Éclats · {stock.Essence} essence", 14, stock.IsEmpty ? Ui.Muted : Ui.Bad));
        DomainLoot breakTotal = Domain.Sum(Domain.BreakPlan(Profile, now).Values);
        DomainLoot chestTotal = Domain.Sum(Domain.ChestPlan(Profile, now).Values);
        side.AddChild(Ui.Label($"Un pilleur qui casserait tous vos bâtiments posés emporterait environ {breakTotal.Eclats} Éclats et {breakTotal.Essence} essence ; "
            + $"s'il finit le donjon, il pille en plus vos coffres : {chestTotal.Eclats} Éclats et {chestTotal.Essence} essence (fixé au lancement de son raid).", 12, Ui.Muted, true));
        var all = Ui.PrimaryButton("Tout récolter", () => Do(ProfileCommand.Of("batiment-recolter", 0, "", "", 0), "Réserves récoltées."), 13);
        // Disabled when no building is owned or nothing is stored.
        all.Disabled = Profile.Domain.Count == 0 || stock.IsEmpty;
        side.AddChild(all);
        side.AddChild(Ui.Rule());
        side.AddChild(Ui.Label($"L'essence fait monter le château de niveau : elle vient aussi de chaque tentative d'un attaquant "
            + $"(+{GameContent.Current.Build.EssencePerAttempt}) et de sa mort dans le château (+{GameContent.Current.Build.EssencePerDeath}).", 12, Ui.Muted, true));
        side.AddChild(Ui.Button("Ouvrir le château  [C]", () => Open(MainNode, MenuTab.Builder), 13));
    }

    private Control BuildingCard(DomainBuildingDef def, DateTime now)
    {
        var box = Ui.VBox(4);
        box.CustomMinimumSize = new Vector2(240, 0);
        // A null result means the building is not owned yet, and the card offers level 1 for
        // purchase.
        OwnedBuilding owned = Domain.Owned(Profile, def.Id);
        string resource = Domain.ResourceName(def.Resource);

        box.AddChild(Ui.Title(def.Name, 15, owned != null ? Ui.Gold : Ui.Text));
        box.AddChild(Ui.Label(def.Description, 12, Ui.Muted, true));
        bool tooLow = CastleProgress.Level(Profile) < def.RequiredCastleLevel;

        if (owned == null)
        {
            DomainLevel first = def.At(1);
            box.AddChild(Ui.Label($"{first.PerHour} {resource} par heure · réserve {first.Capacity}", 13, Ui.Text));
            if (tooLow)
            {
                box.AddChild(Ui.Label($"Château de niveau {def.RequiredCastleLevel} requis", 12, Ui.Bad));
            }
            Button buy = Ui.PrimaryButton($"Construire · {first.Price} Éclats",
                () => Do(ProfileCommand.Of("batiment-acheter", 0, def.Id, "", 0), $"{def.Name} construit."), 12);
            // Buying needs both the castle level and enough Éclats; a card whose castle level is
            // too low is also dimmed.
            buy.Disabled = tooLow || Profile.Eclats < first.Price;
            box.AddChild(buy);
            return new CardButton(box) { Dimmed = tooLow };
        }

        // Produce first, so what is shown is what is there.
        var shown = new OwnedBuilding { Id = owned.Id, Level = owned.Level, Stored = owned.Stored, SinceUtc = owned.SinceUtc };
        Domain.Produce(Profile, shown, now);
        bool placed = Domain.IsPlaced(Profile, def.Id);
        // A build waiting in the editor is shown, so the player sees the payoff
        // before publishing; producing still waits for the publish itself.
        bool onDraft = Profile.Draft is { } d && d.Rooms.Any(r => r.Elements.Any(e => e.Kind == ElementKind.ProductionBuilding && e.Id == def.Id));
        box.AddChild(Ui.Label(placed
            ? "Posé dans le château publié : il produit."
            : onDraft ? "Posé dans le château en cours : publiez-le pour qu'il produise."
            : "Pas encore posé : posez-le dans le château (famille Bâtiments) et publiez pour qu'il produise.", 12, placed ? Ui.Good : Ui.Bad, true));
        DomainLevel levelNow = def.At(owned.Level);
        box.AddChild(Ui.Label($"Niveau {owned.Level} / {def.MaxLevel} · {levelNow.PerHour} {resource} par heure", 13, Ui.Text));
        // The reserve counts as full once Stored reaches the capacity of the current level, e.g.
        // 100 / 100.
        box.AddChild(Ui.Label($"Réserve : {shown.Stored} / {levelNow.Capacity}"
            + (shown.Stored >= levelNow.Capacity ? " (pleine : la production s'arrête)" : ""), 12, shown.Stored >= levelNow.Capacity ? Ui.Bad : Ui.Muted));
        box.AddChild(Ui.Bar(shown.Stored, levelNow.Capacity, def.Resource == "essence" ? Ui.Rooms : Ui.Gold, 6));

        var row = Ui.HBox(6);
        Button harvest = Ui.Button("Récolter", () => Do(ProfileCommand.Of("batiment-recolter", 0, def.Id, "", 0), $"{def.Name} : réserve récoltée."), 12);
        // Uses the produced copy, so a reserve that filled since the last save can be harvested.
        harvest.Disabled = shown.Stored == 0;
        row.AddChild(harvest);
        // The upgrade button appears only below MaxLevel and shows the next level's price and
        // output, e.g. a level 2 of 3 building shows the level 3 figures.
        if (owned.Level < def.MaxLevel)
        {
            DomainLevel next = def.At(owned.Level + 1);
            Button upgrade = Ui.Button($"Améliorer · {next.Price}", () => Do(ProfileCommand.Of("batiment-ameliorer", 0, def.Id, "", 0), $"{def.Name} : niveau {owned.Level + 1}."), 12);
            upgrade.Disabled = Profile.Eclats < next.Price;
            upgrade.TooltipText = $"Niveau {owned.Level + 1} : {next.PerHour} {resource} par heure, réserve {next.Capacity}.";
            row.AddChild(upgrade);
        }
        box.AddChild(row);
        // Owned buildings always show as selected, unowned ones never.
        return new CardButton(box) { Selected = true };
    }

    /// <summary>
    /// Runs a command on the session; a null error means success, and either message is kept for
    /// the next render.
    /// </summary>
    private void Do(ProfileCommand command, string done)
    {
        string error = MainNode.Session.Do(command);
        _nextStatus = error == null ? done : "Impossible : " + error + ".";
        // Reopening is deferred so the screen is not rebuilt from inside the button callback that
        // triggered it; the new BuildBody reads _nextStatus.
        Callable.From(() => Open(MainNode, MenuTab.Domain)).CallDeferred();
    }
}
