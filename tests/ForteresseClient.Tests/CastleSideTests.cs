/*
 * The castle side and the other menu screens (issue: the castle side works from the menu): each
 * job driven from the solo world's menu through the real screen, by clicks, drags, the wheel and
 * keys, and checked in the profile the game saved. The architect's plan is clicked through the
 * editor's own iso projection; a talent through its node on the tree view.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Godot;
using Xunit;

namespace Forteresse.Client.Tests;

public class CastleSideTests
{
    static PlayerProfile Seasoned() => new()
    {
        CastleTrack = new LevelTrack { Level = 10 },
        Raider = new LevelTrack { Level = 5 },
        PowerStones = 2,
        EncrageStones = 2,
        Domain = [new OwnedBuilding { Id = "mine-d-eclats", SinceUtc = DateTime.UtcNow }],
    };

    static IEnumerable<Node> Below(Node n) => n.GetChildren().SelectMany(c => Below(c).Prepend(c));

    /// The visible card that carries this name, scrolled into its list's view first.
    static CardButton Card(ClientRun run, string name, string? also = null)
    {
        bool Shows(CardButton c, string text) => Below(c).OfType<Label>().Any(l => string.Equals(l.Text, text, StringComparison.OrdinalIgnoreCase));
        var card = run.All<CardButton>().First(c => c.IsVisibleInTree() && Shows(c, name) && (also == null || Shows(c, also)));
        Node? scroll = card;
        while (scroll != null && scroll is not ScrollContainer) scroll = scroll.GetParent();
        for (int i = 0; scroll is ScrollContainer list && i < 60; i++)
        {
            var (view, at) = (list.GetGlobalRect(), card.GetGlobalRect());
            if (at.Position.X < view.Position.X || at.Position.Y < view.Position.Y) run.Click(view.GetCenter(), MouseButton.WheelUp);
            else if (at.End.X > view.End.X || at.End.Y > view.End.Y) run.Click(view.GetCenter(), MouseButton.WheelDown);
            else break;
        }
        return card;
    }

    /// Wheels the screen's body until <paramref name="area"/> is inside the window, under the top
    /// bar; returns its centre.
    static Vector2 Reveal(ClientRun run, Func<Rect2> area)
    {
        for (int i = 0; i < 40; i++)
        {
            run.Frames();
            var (at, size) = (area(), (Vector2)run.Tree.Root.Size);
            var probe = at.GetCenter().Clamp(new Vector2(4, ShellScreen.BarHeight + 4), size - new Vector2(4, 4));
            if (at.Position.X < 0 || at.Position.Y < ShellScreen.BarHeight) run.Click(probe, MouseButton.WheelUp);
            else if (at.End.X > size.X || at.End.Y > size.Y) run.Click(probe, MouseButton.WheelDown);
            else return at.GetCenter();
        }
        throw new InvalidOperationException("hors de la fenêtre");
    }

    static T Reveal<T>(ClientRun run, T control) where T : Control
    {
        Reveal(run, control.GetGlobalRect);
        return control;
    }

    static Vector2 Screen(EditorCanvas canvas, Vector2 world) => canvas.GetGlobalRect().Position + canvas.Iso.P(world);
    static Vector2 Screen(EditorCanvas canvas, CastleData draft, int area, FixVec2 local) =>
        Screen(canvas, CastleDrawing.F(new CastleMap(draft).ToWorld(area, local)));

    /// A spot of the room that passes <paramref name="rule"/>, clear of the other pieces on screen.
    static FixVec2 Spot(EditorCanvas canvas, CastleData draft, int room, Func<FixVec2, string?> rule)
    {
        var map = new CastleMap(draft);
        var others = Enumerable.Range(0, draft.RoomCount).SelectMany(r => draft.Rooms[r].Elements.Select(e => CastleDrawing.F(map.PositionOf(r, e))))
            .Append(CastleDrawing.F(map.GuardianPos)).ToList();
        // The panels drawn over the plan (zone bar, selection) take the clicks under them; the
        // hints fill its bottom 84 pixels.
        var covers = canvas.GetParent().GetChildren().OfType<PanelContainer>().Where(p => p.IsVisibleInTree()).Select(p => p.GetGlobalRect()).ToList();
        return RoomShape.InteriorCells.Select(HexGeometry.Center).First(local =>
        {
            var world = CastleDrawing.F(map.ToWorld(room, local));
            var at = Screen(canvas, world);
            return rule(local) == null && others.All(o => (o - world).Length() >= 2.2f) && !covers.Any(r => r.HasPoint(at))
                && canvas.GetGlobalRect().Grow(-24).HasPoint(at) && canvas.GetViewport().GetVisibleRect().HasPoint(at) && at.Y < canvas.GetGlobalRect().End.Y - 84;
        });
    }

    static PlayerProfile Saved(ClientRun run) => PlayerProfile.FromJson(File.ReadAllText(Path.Combine(run.UserDir, "profile.json")));

    [Fact]
    public void TheArchitectEditsRoomsElementsAndTheGuardian()
    {
        var run = new ClientRun(Seasoned());
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.C);
        run.Until(() => run.Has<ArchitectScreen>());
        var screen = run.One<ArchitectScreen>();
        var canvas = run.One<EditorCanvas>();
        var draft = screen.Draft;
        run.Frames(2);

        // A room on a free slot beside the exit room, away from the entrance; its type; moved.
        var slot = new Hex(1, 1);
        Assert.Contains(slot, screen.Slots);
        run.Click(Screen(canvas, CastleDrawing.W(RoomShape.CenterOf(slot))));
        Assert.Equal(3, draft.RoomCount);
        Assert.Equal(slot, draft.Rooms[1].Position);
        Assert.True(run.Shows("Salle 2 ajoutée"));
        run.Click(Card(run, "Salle"));
        Assert.True(run.Shows("Salle 2 : Salle."));
        run.Click(run.Button("Déplacer"));
        var to = new Hex(1, 2);
        Assert.Contains(to, screen.Slots);
        run.Click(Screen(canvas, CastleDrawing.W(RoomShape.CenterOf(to))));
        Assert.Equal(to, draft.Rooms[1].Position);

        // The entrance turned away from its rooms: the rule list shows what the rules find.
        var map = new CastleMap(draft);
        run.Click(Screen(canvas, CastleDrawing.W(map.Center(draft.RoomCount))));
        run.Click(run.Button("↻"));
        Assert.Equal(1, draft.EntranceOrDefault.Rotation);
        var issues = CastleRules.Validate(draft);
        var ruleList = run.All<RichTextLabel>().First(r => r.Text.Contains("Aucun château publié"));
        Assert.NotEmpty(issues);
        Assert.All(issues, i => Assert.Contains(i.ToString(), ruleList.Text));
        Assert.True(run.Button("Publier").Disabled);
        run.Click(Reveal(run, run.Button("Tester")));
        Assert.True(run.Shows($"Corrigez d'abord : {issues[0]}"));
        Assert.False(run.Has<RaidScreen>());
        run.Click(Reveal(run, run.Button("↺")));
        Assert.Empty(CastleRules.Validate(draft));
        Assert.Contains("Règles respectées", ruleList.Text);

        // One element of each group in the new room: a monster, a trap aimed by dragging, a
        // building, a production building and the mini-boss it allows.
        PlacedElement Place(string group, ElementKind kind, string name, int room = 1, string? id = null)
        {
            run.Click(run.Button(group));
            run.Click(Card(run, name));
            var local = Spot(canvas, draft, room, l => CastleRules.CanPlace(draft, room, kind, l, id));
            run.Click(Screen(canvas, draft, room, local));
            return Assert.Single(draft.Rooms[room].Elements, e => e.Kind == kind && e.Cell == HexGeometry.CellAt(local));
        }
        var goblin = Place("Monstres", ElementKind.Goblin, ContentDb.Get(ElementKind.Goblin).Name);
        var barricade = Place("Bâtiments", ElementKind.Barricade, ContentDb.Get(ElementKind.Barricade).Name);
        Place("Bâtiments", ElementKind.ProductionBuilding, Domain.Def("mine-d-eclats")!.Name, id: "mine-d-eclats");
        var boss = ContentDb.MiniBosses.First();
        Place("Monstres", ElementKind.MiniBoss, boss.Name, id: boss.Id);

        // A flame-thrower aimed by dragging from where it is laid, toward the south (90°).
        run.Click(run.Button("Pièges"));
        run.Click(Card(run, ContentDb.Get(ElementKind.Flamethrower).Name));
        var flameAt = Spot(canvas, draft, 1, l => CastleRules.CanPlace(draft, 1, ElementKind.Flamethrower, l));
        var from = Screen(canvas, draft, 1, flameAt);
        var toward = Screen(canvas, CastleDrawing.F(new CastleMap(draft).ToWorld(1, flameAt)) + new Vector2(0, 3));
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = from, GlobalPosition = from });
        run.Frames();
        Input.ParseInputEvent(new InputEventMouseMotion { Position = toward, GlobalPosition = toward, Relative = toward - from });
        run.Frames();
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = toward, GlobalPosition = toward });
        run.Frames();
        var flame = Assert.Single(draft.Rooms[1].Elements, e => e.Kind == ElementKind.Flamethrower);
        Assert.Equal(900, new CastleMap(draft).ToWorldAngle(1, flame.AngleTenths));

        // The mini-boss is refused in the first room, with the rules' message.
        run.Click(run.Button("Monstres"));
        run.Click(Card(run, boss.Name));
        var refused = Spot(canvas, draft, 0, l => CastleRules.PositionIssue(draft, 0, l));
        run.Click(Screen(canvas, draft, 0, refused));
        Assert.True(run.Shows($"Impossible : {CastleRules.CanPlace(draft, 0, ElementKind.MiniBoss, refused, boss.Id)}."));
        Assert.DoesNotContain(draft.Rooms[0].Elements, e => e.Kind == ElementKind.MiniBoss);

        // The right button erases the barricade.
        run.Click(Screen(canvas, draft, 1, barricade.Pos), MouseButton.Right);
        Assert.DoesNotContain(barricade, draft.Rooms[1].Elements);

        // A click on the goblin selects it: behaviour, guard radius and gaze from its panel.
        run.Click(Screen(canvas, draft, 1, goblin.Pos));
        Assert.Same(goblin, screen.SelectedElement);
        run.Click(run.Button("Garde"));
        Assert.Equal(MonsterBehavior.Guard, goblin.Behavior);
        void Up(SpinBox box) { run.Frames(2); var r = box.GetGlobalRect(); run.Click(r.Position + new Vector2(r.Size.X - 4, 4)); }
        var radius = run.All<SpinBox>().First(b => b.Suffix == "cases");
        Up(radius);
        Assert.Equal(ContentDb.Raid.ClampGuardRadius(null) + 1, goblin.GuardRadius);
        var gaze = run.All<SpinBox>().First(b => b.Suffix == "°");
        var before = goblin.AngleTenths;
        Up(gaze);
        Assert.Equal(Angles.Normalize(before + 150), Angles.Normalize(goblin.AngleTenths));

        // The guardian: a click selects it, a second picks it up, a third drops it in the exit room.
        var exit = draft.ExitRoomIndex;
        var guardianAt = Screen(canvas, CastleDrawing.F(new CastleMap(draft).GuardianPos));
        run.Click(guardianAt);
        Assert.True(screen.GuardianSelected);
        run.Click(guardianAt);
        Assert.True(screen.GuardianHeld);
        var post = Spot(canvas, draft, exit, l => CastleRules.GuardianMoveIssue(draft, l));
        run.Click(Screen(canvas, draft, exit, post));
        Assert.False(screen.GuardianHeld);
        Assert.Equal(HexGeometry.CellAt(post), HexGeometry.CellAt(draft.Rooms[exit].GuardianPost!.Pos));

        // Renamed from its field; then the added room removed.
        var name = Reveal(run, run.All<LineEdit>().First(e => e.Text == draft.Name));
        run.Click(name);
        foreach (var _ in draft.Name) run.Key(Key.Backspace);
        run.Type("Bastion");
        Assert.Equal("Bastion", draft.Name);
        run.Click(Reveal(run, run.Button("Salles")));
        run.Click(Screen(canvas, draft, 1, Spot(canvas, draft, 1, _ => null)));
        Assert.Equal(1, screen.RoomIndex);
        run.Click(run.Button("− Salle"));
        Assert.Equal(2, draft.RoomCount);
        Assert.Equal(draft.ToJson(), Saved(run).Draft.ToJson());
    }

    [Fact]
    public void TheArchitectTestsAnalysesPublishesExportsAndClears()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.C);
        run.Until(() => run.Has<ArchitectScreen>());
        ArchitectScreen Screen() => run.One<ArchitectScreen>();
        void Press(string text) => run.Click(Reveal(run, run.Button(text)));

        // Tester: a raid on the draft, given up from the pause menu, comes back to the architect.
        Press("Tester");
        run.Until(() => run.Has<RaidScreen>());
        run.Key(Key.Escape);
        run.Click(run.Button("Abandonner"));
        run.Until(() => run.Has<ResultsScreen>());
        run.Click(run.Button("Retour"));
        run.Until(() => run.Has<ArchitectScreen>());
        // Regarder l'IA: the expert bot raids the draft; leaving it comes back too.
        Press("Regarder l'IA");
        run.Until(() => run.Has<RaidScreen>());
        run.Key(Key.Escape);
        run.Click(run.Button("Quitter"));
        run.Until(() => run.Has<ArchitectScreen>());

        // Analyse: the bots' report shows while the draft is unchanged.
        Press("Analyse IA");
        var details = run.All<RichTextLabel>().First(r => r.Text.Contains("Analyse IA"));
        Assert.Contains($"difficulté [b]{Screen().CurrentReport!.DifficultyLabel}[/b]", details.Text);
        var name = Reveal(run, run.All<LineEdit>().First(e => e.Text == Screen().Draft.Name));
        run.Click(name);
        run.Type("x");
        Assert.Null(Screen().CurrentReport);
        Assert.DoesNotContain("Analyse IA", details.Text);
        run.Key(Key.Backspace);
        Assert.Contains("Analyse IA", details.Text);

        // Publier (solo): the draft becomes the published castle of the profile; visitors wait for it.
        Press("Visiteurs");
        Assert.True(run.Shows("Publiez d'abord votre château."));
        Press("Publier");
        var published = Saved(run).Published;
        Assert.Equal((Screen().Draft.Id, 1), (published?.Id, published?.Version));
        Assert.True(run.Shows("publié en version 1"));
        // Visiteurs: bots raid the published castle and fill the defence log.
        Press("Visiteurs");
        Assert.Equal(5, Saved(run).DefenseLog.Count);
        Assert.True(run.Shows("sur 5"));
        // Exporter: the published castle lands in the export folder.
        Press("Exporter");
        var exported = Path.Combine(run.UserDir, "chateaux_exportes", published!.Name.Replace(' ', '_') + "_v1.json");
        Assert.Equal(published.ToJson(), CastleData.FromJson(File.ReadAllText(exported)).ToJson());
        // Tout effacer: the same castle, emptied.
        var id = Screen().Draft.Id;
        Press("Tout effacer");
        run.Until(() => run.Has<ArchitectScreen>() && Screen().Draft.Id == id && Screen().Draft.Rooms.All(r => r.Elements.Count == 0));
        Assert.All(Saved(run).Draft.Rooms, r => Assert.Empty(r.Elements));
    }

    [Fact]
    public void TheWorkshopTogglesOptionsAndChoosesTheExitBossThenResets()
    {
        var profile = Seasoned();
        profile.Draft = CastleLibrary.StarterDraft(profile.Name);
        profile.Published = profile.Draft.Clone();
        var run = new ClientRun(profile);
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.C);
        run.Until(() => run.Has<ArchitectScreen>());
        run.Key(Key.A);
        run.Until(() => run.Has<WorkshopScreen>());
        Assert.True(run.Shows("La version publiée utilise ces choix."));

        // A target, then two options of its one branch: the second replaces the first.
        var skeleton = ElementIds.Of(ElementKind.Skeleton);
        run.Click(Card(run, ContentDb.Get(ElementKind.Skeleton).Name));
        var branch = GameContent.Current.Customizations[skeleton].Branches[0];
        foreach (var option in branch.Options.Take(2))
        {
            run.Click(Card(run, option.Name));
            run.Frames(2);
            Assert.Equal([option.Id], Saved(run).Draft.Customization[skeleton]);
        }
        Assert.True(run.Shows("republiez le château"));

        // The guardian's sheet: another exit boss.
        var boss = ContentDb.Guardians.First(b => b != ContentDb.GuardianDef);
        run.Click(Card(run, ContentDb.GuardianDef.Name));
        run.Click(Card(run, boss.Name, "Cliquer pour le choisir"));
        run.Frames(2);
        Assert.Equal(boss.Id, Saved(run).Draft.Guardian);

        // Reset: no option, the default guardian, the published choices again.
        run.Click(run.Button("Tout réinitialiser"));
        run.Frames(2);
        Assert.Equal((0, null), (Saved(run).Draft.Customization.Count, Saved(run).Draft.Guardian));
        Assert.True(run.Shows("La version publiée utilise ces choix."));
    }

    /// On the tree shown: a talent refused for its missing prerequisite, then learned after it;
    /// the prerequisite forgotten takes it along; one learned again, then the tree reset.
    static void LearnForgetReset(ClientRun run, TalentTree tree, Func<PlayerProfile, List<string>> learned)
    {
        void Node(string id)
        {
            run.Frames(2);
            var view = run.One<TalentTreeView>();
            run.Click(Reveal(run, () => new Rect2(view.GetGlobalRect().Position + view.NodeCentre(id) - new Vector2(26, 26), new Vector2(52, 52))));
            run.Frames(2);
        }
        var dependant = tree.Talents.First(t => t.Requires.Count > 0);
        var prerequisite = tree.Get(dependant.Requires[0])!;
        Node(dependant.Id);
        Assert.True(run.Shows($"Impossible : requiert {prerequisite.Name}."));
        Assert.DoesNotContain(dependant.Id, learned(Saved(run)));
        Node(prerequisite.Id);
        Node(dependant.Id);
        Assert.Equal([prerequisite.Id, dependant.Id], learned(Saved(run)));
        Node(prerequisite.Id);
        Assert.True(run.Shows($"{prerequisite.Name} oublié"));
        Assert.Empty(learned(Saved(run)));
        Node(prerequisite.Id);
        Assert.Single(learned(Saved(run)));
        run.Click(Reveal(run, run.Button("Réinitialiser")));
        run.Frames(2);
        Assert.Empty(learned(Saved(run)));
    }

    [Fact]
    public void TheHeroTalentAndPowerTreesLearnForgetAndReset()
    {
        (TalentScreen.Subject, TalentScreen.Power) = ("", false);
        var run = new ClientRun(Seasoned());
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.T);
        run.Until(() => run.Has<TalentScreen>());
        var hero = run.One<Main>().Session.Profile.HeroClass;
        LearnForgetReset(run, HeroTalents.Tree(hero)!, p => HeroTalents.Learned(p, hero));
        run.Click(run.Button("Arbre de pouvoir"));
        run.Frames(2);
        LearnForgetReset(run, HeroKit.PowerTree(hero)!, p => HeroKit.LearnedPower(p, hero));
        run.Click(run.Button("Arbre de talents"));
        run.Until(() => run.Shows("Arbre de pouvoir"));
    }

    [Fact]
    public void TheCastleTalentAndEngravingTreesLearnForgetAndReset()
    {
        (TalentScreen.Subject, TalentScreen.Power) = ("", false);
        var run = new ClientRun(Seasoned());
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.C);
        run.Until(() => run.Has<ArchitectScreen>());
        run.Key(Key.T);
        run.Until(() => run.Has<TalentScreen>());
        LearnForgetReset(run, GameContent.Current.CastleTalents, p => p.Draft.Talents);
        run.Click(run.Button("Chemin d'encrage"));
        run.Frames(2);
        LearnForgetReset(run, GameContent.Current.CastleEncrage, p => p.Draft.Encrage);
        run.Click(run.Button("Arbre de talents"));
        run.Until(() => run.Shows("Chemin d'encrage"));
    }

    [Fact]
    public void TheInventoryFiltersEquipsForgesSocketsAndRecycles()
    {
        var profile = new PlayerProfile { PowerStones = 5, Extractors = 1, RuneStash = { ["rubis-1"] = 4, ["saphir-1"] = 1 } };
        Armory.EnsureStarterItems(profile, DateTime.UtcNow);
        var armour = GameContent.Current.Items.Values.First(d => d.Slot != "arme" && Armory.CanEquip(profile, d) == null);
        Armory.Add(profile, armour, DateTime.UtcNow, 1, armour.RequiredLevel);
        var run = new ClientRun(profile);
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.I);
        run.Until(() => run.Has<InventoryScreen>());
        void Press(string text) { run.Click(Reveal(run, run.Button(text))); run.Frames(2); }
        OwnedItem Sword() => Saved(run).Inventory.Single(i => Armory.Def(i)!.Slot == "arme");

        // The weapons filter leaves the armour out of the grid.
        Press("Armes");
        var shown = run.All<ItemCell>().Where(c => c.Owned != null && c.GetParent() is GridContainer).ToList();
        Assert.Equal([Sword().Uid], shown.Select(c => c.Owned!.Uid));
        // Selected, taken off and worn again.
        run.Click(Reveal(run, shown[0]));
        run.Frames(2);
        Press("Retirer");
        Assert.False(Saved(run).Equipped.ContainsKey("arme"));
        Press("Porter");
        Assert.Equal(Sword().Uid, Saved(run).Equipped["arme"]);

        // Reinforced, pierced, with three gems fused into one of the next rank.
        Press("Renforcer");
        Press("Percer");
        Press("Fusionner");
        var sword = Sword();
        Assert.Equal((1, 2), (sword.Upgrade, sword.Sockets));
        Assert.Equal(1, Saved(run).RuneStash["rubis-2"]);
        // A gem of the stash set in the free socket, then taken out with the pliers.
        var gem = Saved(run).RuneStash.Keys.Select(id => GameContent.Current.Runes[id]).First(r => Forge.CanSocket(sword, 0, r) == null);
        var picker = run.All<OptionButton>().First();
        run.Click(Reveal(run, picker));
        run.Click(run.All<Button>().First(b => b.Text.StartsWith(gem.Name + " ×")));
        run.Frames(2);
        Assert.Equal(gem.Id, Sword().RuneAt(0));
        Press(gem.Name + "  ✕");
        Assert.Equal(("", 0), (Sword().RuneAt(0), Saved(run).Extractors));

        // Recycled in two clicks: the first only arms the button.
        var eclats = Saved(run).Eclats;
        Press("Recycler");
        Assert.Contains(Saved(run).Inventory, i => i.Uid == sword.Uid);
        Press("Confirmer : détruire");
        Assert.DoesNotContain(Saved(run).Inventory, i => i.Uid == sword.Uid);
        Assert.True(Saved(run).Eclats > eclats);
        // The whole bag again: the armour is left.
        Press("Tout");
        Assert.Equal([armour.Id], run.All<ItemCell>().Where(c => c.Owned != null && c.GetParent() is GridContainer).Select(c => c.Owned!.ItemId));
    }

    [Fact]
    public void TheDomainBuildsAndUpgradesABuilding()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.D);
        run.Until(() => run.Has<DomainScreen>());
        var mine = GameContent.Current.DomainBuildings[0];
        run.Click(run.Button("Construire"));
        run.Frames(2);
        Assert.Equal(1, Domain.Owned(Saved(run), mine.Id)?.Level);
        Assert.True(run.Shows($"{mine.Name} construit."));
        var eclats = Saved(run).Eclats;
        run.Click(run.Button("Améliorer"));
        run.Frames(2);
        Assert.Equal((2, eclats - mine.At(2).Price), (Domain.Owned(Saved(run), mine.Id)?.Level, Saved(run).Eclats));
        Assert.True(run.Shows($"{mine.Name} : niveau 2."));
    }

    [Fact]
    public void TheDomainCollectsOneBuildingThenAll()
    {
        var profile = new PlayerProfile { Published = CastleLibrary.StarterDraft("Joueur") };
        foreach (var def in GameContent.Current.DomainBuildings)
        {
            profile.Domain.Add(new OwnedBuilding { Id = def.Id, SinceUtc = DateTime.UtcNow.AddHours(-2) });
            profile.Published.Rooms[0].Elements.Add(new PlacedElement { Kind = ElementKind.ProductionBuilding, Id = def.Id });
        }
        var run = new ClientRun(profile);
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.D);
        run.Until(() => run.Has<DomainScreen>());
        var (first, second) = (GameContent.Current.DomainBuildings[0], GameContent.Current.DomainBuildings[1]);
        run.Click(run.Button("Récolter"));
        run.Frames(2);
        Assert.True(run.Shows($"{first.Name} : réserve récoltée."));
        Assert.Equal(0, Domain.Owned(Saved(run), first.Id)!.Stored);
        Assert.False(Domain.Stock(Saved(run), DateTime.UtcNow).IsEmpty);
        run.Click(run.Button("Tout récolter"));
        run.Frames(2);
        Assert.True(run.Shows("Réserves récoltées."));
        Assert.True(Domain.Stock(Saved(run), DateTime.UtcNow).IsEmpty);
    }

    [Fact]
    public void CosmeticsArePreviewedBoughtAndWornOnBothSides()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.B);
        run.Until(() => run.Has<CosmeticsScreen>());
        var crowns = Saved(run).Couronnes;
        Button In(CardButton card, string text) => Below(card).OfType<Button>().First(b => b.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
        // Chooses a category, previews a paid item, buys it (worn at once), wears the free one back.
        void BuyAndWearBack(string category, Func<PlayerProfile, CosmeticDef> worn)
        {
            var paid = GameContent.Current.CosmeticList.First(c => c.Category == category && c.Price > 0 && c.Price <= crowns);
            var free = GameContent.Current.CosmeticList.First(c => c.Category == category && c.Price == 0);
            run.Click(Card(run, Cosmetics.CategoryName(category)));
            run.Frames(2);
            run.Click(Card(run, paid.Name));
            Assert.Same(paid, run.One<CastleSkinPreview>().TryOn);
            Assert.True(run.Shows($"Aperçu : {paid.Price} Couronnes pour l'acheter."));
            run.Click(In(Card(run, paid.Name), "Acheter"));
            run.Frames(2);
            Assert.Equal((crowns -= paid.Price, true), (Saved(run).Couronnes, Saved(run).OwnedCosmetics.Contains(paid.Id)));
            Assert.Equal(paid.Id, worn(Saved(run)).Id);
            run.Click(In(Card(run, free.Name), "Porter"));
            run.Frames(2);
            Assert.Equal(free.Id, worn(Saved(run)).Id);
        }
        // The raider's appearance (B from the menu), then the castle's cosmetics (B from the castle).
        BuyAndWearBack("depart", p => Cosmetics.WornByRaider(p, "depart"));
        run.Key(Key.Escape);
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.C);
        run.Until(() => run.Has<ArchitectScreen>());
        run.Key(Key.B);
        run.Until(() => run.Has<CosmeticsScreen>());
        // Too dear for the crowns left: the purchase is refused.
        var dear = GameContent.Current.CosmeticList.First(c => Cosmetics.CastleCategories.Contains(c.Category) && c.Price > crowns);
        run.Click(Card(run, Cosmetics.CategoryName(dear.Category)));
        run.Frames(2);
        var buy = In(Card(run, dear.Name), "Acheter");
        Assert.Equal((true, $"Il manque {dear.Price - crowns} Couronnes."), (buy.Disabled, buy.TooltipText));
        run.Click(buy);
        Assert.Equal(crowns, Saved(run).Couronnes);
        Assert.DoesNotContain(dear.Id, Saved(run).OwnedCosmetics);
        BuyAndWearBack("murs", p => Cosmetics.Worn(p.Draft, "murs"));
    }

    [Fact]
    public void CampaignsShowTheRecordAndPlayAChapterOnBothSides()
    {
        // A learned talent adds a potion.
        var profile = new PlayerProfile { Raider = new LevelTrack { Level = 2 }, HeroTalents = { ["rempart"] = ["peau-de-fer", "reserves"] } };
        var won = CastleLibrary.Find("avant-poste")!.Castle;
        (profile.RecordFor(won).Attempts, profile.RecordFor(won).Victories, profile.RecordFor(won).BestTicks) = (3, 1, 900);
        var run = new ClientRun(profile);
        run.Until(() => run.Has<MenuScreen>());
        run.Key(Key.M);
        run.Until(() => run.Has<CampaignScreen>());

        // The raider's campaign: its progress and each chapter's record, read from the profile.
        var campaign = GameContent.Current.CampaignsFor(CampaignSide.Raider).First();
        run.Click(Card(run, campaign.Name));
        Assert.True(run.Shows($"1 / {campaign.Chapters.Count}"));
        Assert.True(run.Shows($"Terminé · record {Ui.FormatTime(900)} · 1 victoire(s) sur 3 essai(s)"));
        // A chapter played: the hero screen aims at its castle; the raid given up comes back
        // to the campaign with one more attempt on record.
        var chapter = campaign.Chapters.First(ch => ch.CastleId != "avant-poste");
        var plays = run.All<Button>().Where(b => b.Text.StartsWith("Jouer", StringComparison.OrdinalIgnoreCase)).ToList();
        run.Click(Reveal(run, plays[campaign.Chapters.ToList().IndexOf(chapter)]));
        run.Until(() => run.Has<HeroSelectScreen>());
        Assert.Equal(chapter.CastleId, run.One<Main>().Session.PendingTarget?.Castle.Id);
        var stats = run.All<Label>().First(l => l.Text == "Potions").GetParent().GetChildren().ToList();
        Assert.Equal("+1", ((RichTextLabel)stats[stats.FindIndex(n => n is Label { Text: "Potions" }) + 2]).GetParsedText());
        run.Click(Reveal(run, run.Button("Lancer le pillage")));
        run.Until(() => run.Has<RaidScreen>());
        run.Key(Key.Escape);
        run.Click(run.Button("Abandonner"));
        run.Until(() => run.Has<ResultsScreen>());
        run.Click(run.Button("Continuer"));
        run.Until(() => run.Has<CampaignScreen>());
        Assert.True(run.Shows("1 essai(s), pas encore terminé"));

        // The architect's campaign, from the castle side.
        run.Key(Key.C);
        run.Until(() => run.Has<ArchitectScreen>());
        run.Key(Key.M);
        run.Until(() => run.Has<CampaignScreen>() && run.Shows("Campagne du Château"));
        var castleSide = GameContent.Current.CampaignsFor(CampaignSide.Architect).First();
        run.Click(Card(run, castleSide.Name));
        Assert.True(run.Shows($"1 / {castleSide.Chapters.Count}"));
        run.Click(Reveal(run, run.Button("Jouer")));
        run.Until(() => run.Has<HeroSelectScreen>());
        Assert.Equal(castleSide.Chapters[0].CastleId, run.One<Main>().Session.PendingTarget?.Castle.Id);
    }
}
