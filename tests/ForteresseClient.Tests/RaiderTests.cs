/*
 * The raider's path (issue: raider path) driven through the real screens of the solo world: the
 * hero's class, spells and passive; raids launched on a training target, a library castle, an
 * imported castle and a campaign chapter; a human playing with the bound keys and the pause menu;
 * the bot watched at speeds 1 to 3; the ends (victory, death, timeout, abandon); the results with
 * the rewards, the replay saved, verified and watched again; and the way back.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Replay;
using Forteresse.Simulation.Sim;
using Godot;
using Xunit;

namespace Forteresse.Client.Tests;

public class RaiderTests
{
    [Fact]
    public void AClassItsSpellsAndPassiveAreSavedAndALockedClassCannotBeLaunched()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        // Le Maître du Jeu ajoute une classe pas encore jouable, avec ses sorts et ses arbres.
        var files = ContentLoader.EmbeddedFiles();
        GameMaster(run, [("regles/classes.json", files["regles/classes.json"].Replace("\"classes\": [",
                "\"classes\": [ { \"id\": \"arcaniste\", \"nom\": \"Arcaniste\", \"role\": \"Mage\", \"ressource\": \"Mana\", \"disponible\": false, \"description\": \"Bientôt.\", \"styles\": [] },")),
            .. new[] { "sorts/", "talents/heros/", "talents/pouvoir/" }.Select(dir =>
                (dir + "arcaniste.json", files[dir + "rempart.json"].Replace("\"classe\": \"rempart\"", "\"classe\": \"arcaniste\"")))]);
        ChapterOne(run);
        run.Until(() => run.Has<HeroSelectScreen>());

        run.Click(run.All<Label>().First(l => l.Text.Equals("Arcaniste", StringComparison.OrdinalIgnoreCase)));
        Assert.True(run.Button("Classe verrouillée").Disabled);
        Assert.False(run.Shows("Lancer le pillage"));
        Assert.Equal("rempart", Profile(run).HeroClass);

        run.Click(run.All<Label>().First(l => l.Text.Equals("Rempart", StringComparison.OrdinalIgnoreCase)));
        Pick(run, run.All<OptionButton>().First(), "Moulinet");
        // Plus bas dans la page, le passif du niveau 5 est grisé : seule l'Endurance se choisit au niveau 1.
        foreach (var pressed in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = pressed, Position = new Vector2(500, 400), GlobalPosition = new Vector2(500, 400) });
        run.Click(run.All<OptionButton>().Last());
        Assert.True(run.All<Button>().Last(b => b.Text.StartsWith("Acharnement")).Disabled);
        Pick(run, null, "Endurance");
        var saved = Profile(run);
        Assert.Equal(["moulinet", "ruee", "cri-de-guerre", "second-souffle"], saved.Spells["rempart"]);
        Assert.Equal("endurance", saved.Passives["rempart"]);

        // Le chapitre de campagne part avec ce kit, et revient à la campagne.
        run.Click(run.Button("Lancer le pillage"));
        run.Until(() => run.Has<RaidScreen>());
        Assert.Equal("moulinet", run.One<RaidScreen>().Sim.Setup.Spells[0]);
        Assert.Equal("endurance", run.One<RaidScreen>().Sim.Setup.Passive);
        Abandon(run);
        run.Click(run.Button("Continuer"));
        run.Until(() => run.Has<CampaignScreen>());
    }

    [Fact]
    public void AHumanPlaysWithTheBoundKeysPausesAbandonsAndIsRewarded()
    {
        var run = new ClientRun(solo: true, "--screen=heros");
        run.Until(() => run.Has<HeroSelectScreen>());
        run.Click(run.Button("Lancer le pillage"));
        run.Until(() => run.Has<RaidScreen>());
        var sim = run.One<RaidScreen>().Sim;
        var hero = sim.Hero;

        foreach (var move in new[] { GameAction.MoveRight, GameAction.MoveUp, GameAction.MoveLeft, GameAction.MoveDown })
        {
            var from = hero.Pos;
            Press(run, move, 20);
            Assert.NotEqual(from, hero.Pos);
        }
        Press(run, GameAction.Attack);
        Assert.True(hero.AttackCooldown > 0);
        Press(run, GameAction.Dodge);
        Assert.True(hero.DodgeCooldown > 0);
        run.Frames(30);
        Press(run, GameAction.Spell1);
        Assert.True(hero.SpellCooldowns[0] > 0);
        // Au contact du premier monstre, le héros est blessé : la potion le soigne.
        var keys = new[] { GameAction.MoveRight, GameAction.MoveLeft, GameAction.MoveDown, GameAction.MoveUp };
        var ways = new[] { new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(-1, -1) };
        for (int i = 0; i < 200 && hero.Hp == hero.MaxHp; i++)
        {
            var to = sim.Monsters.Where(m => m.Alive).Select(m => m.Pos - hero.Pos).MinBy(d => d.LengthSquared);
            Press(run, keys[Enumerable.Range(0, 4).MaxBy(k => ways[k].Dot(new Vector2(to.X.ToFloat(), to.Y.ToFloat())))], 6);
        }
        Assert.True(hero.Hp < hero.MaxHp);
        Press(run, GameAction.Potion);
        Assert.Equal(1, sim.Stats.PotionsUsed);

        // La pause arrête le temps ; les options s'ouvrent et se ferment ; l'abandon clôt le raid.
        run.Key(Key.Escape);
        int tick = sim.Tick;
        run.Frames(10);
        Assert.Equal(tick, sim.Tick);
        run.Click(run.Button("Reprendre"));
        run.Frames(10);
        Assert.True(sim.Tick > tick);
        run.Key(Key.Escape);
        run.Click(run.Button("Options"));
        Assert.True(run.Has<OptionsPanel>());
        run.Click(run.Button("Fermer"));
        Assert.False(run.Has<OptionsPanel>());
        var before = Profile(run);
        run.Click(run.Button("Abandonner le raid"));
        run.Until(() => run.Has<ResultsScreen>());

        Assert.True(run.Shows("RAID ABANDONNÉ"));
        var after = Profile(run);
        Assert.Equal(before.TotalRaids + 1, after.TotalRaids);
        Assert.Contains($"Éclats : [color=#{Ui.Hex(Ui.Gold)}]+{after.Eclats - before.Eclats}[/color]", Rich(run));
        Assert.Contains($"Expérience : +{after.Raider.Xp - before.Raider.Xp}", Rich(run));
        Assert.Contains("Tentative n° 1", Rich(run));
        var replay = SavedReplay(run);
        Assert.Equal(DefeatReason.Abandon, replay.Reason);
        Assert.True(ReplayValidator.Verify(replay).Valid);
        // L'objectif d'entraînement est un chapitre du tutoriel : retour à la campagne.
        run.Click(run.Button("Continuer"));
        run.Until(() => run.Has<CampaignScreen>());
    }

    [Fact]
    public void TheBotWinsAtSpeedsOneToThreeAndItsReplayWatchedAgainEndsTheSame()
    {
        var run = new ClientRun(solo: true, "--demo");
        run.Until(() => run.Has<RaidScreen>());
        var raid = run.One<RaidScreen>();
        foreach (var (key, speed) in new[] { (Key.Key1, 1), (Key.Key2, 2), (Key.Key3, 4) })
        {
            run.Key(key);
            int tick = raid.Sim.Tick;
            run.Frames(60);
            Assert.Equal(30 * speed, raid.Sim.Tick - tick);
        }
        run.Until(() => run.Has<ResultsScreen>());
        Assert.True(run.Shows("VICTOIRE"));
        Assert.True(run.Shows("Vérifié"));
        Assert.Contains("Raid d'essai : aucune récompense", Rich(run));
        Assert.Equal(0, Profile(run).TotalRaids);
        // A victory conquers every room, as the rewards count them.
        Assert.True(run.Shows($"salles conquises {raid.Sim.RoomCount} "));
        var first = SavedReplay(run);
        Assert.Equal(RaidStatus.Victory, first.Status);

        run.Click(run.Button("Revoir le raid"));
        run.Until(() => run.Has<RaidScreen>());
        run.Key(Key.Key3);
        run.Until(() => run.Has<ResultsScreen>());
        Assert.True(run.Shows("VICTOIRE") && run.Shows("Replay · "));
        Assert.True(run.Shows($"tick {first.FinalTick}"));
        Assert.Contains("Replay : aucune récompense", Rich(run));
        // Watching it is no new raid: its file stays the only one.
        Assert.Single(Directory.GetFiles(Path.Combine(run.UserDir, "replays")));
        run.Click(run.Button("Retour"));
        run.Until(() => run.Has<MenuScreen>());

        // « Regarder l'IA » depuis l'accueil ; le bouton Quitter de la pause y ramène.
        run.Click(run.Button("Regarder l'IA"));
        run.Until(() => run.Has<RaidScreen>());
        run.Key(Key.Escape);
        run.Click(run.Button("Quitter"));
        run.Until(() => run.Has<MenuScreen>());
    }

    [Fact]
    public void AnImportedCastleIsRaidedFromThePillageListAndLeadsBackToIt()
    {
        var run = new ClientRun(solo: true, "--screen=pilleur");
        run.Until(() => run.Has<RaidSelectScreen>());
        var castle = CastleLibrary.All[1].Castle.Clone();
        castle.Id = "importe";
        castle.Name = "Le fort importé";
        var import = Path.Combine(run.UserDir, "chateaux_importes");
        File.WriteAllText(Path.Combine(import, "fort.json"), castle.ToJson());
        // Un fichier illisible et un château hors des règles ne sont pas proposés.
        File.WriteAllText(Path.Combine(import, "casse.json"), "{ pas du json");
        var broken = castle.Clone();
        broken.Rooms.Clear();
        File.WriteAllText(Path.Combine(import, "vide.json"), broken.ToJson());
        run.Click(run.Button("Actualiser"));
        run.Until(() => run.Shows("Le fort importé"));
        Assert.Single(run.All<Label>(), l => l.Text.StartsWith("Château importé · ") && l.IsVisibleInTree());

        run.Click(run.Button("Choisir le héros"));
        run.Until(() => run.Has<HeroSelectScreen>());
        Assert.True(run.Shows("Le fort importé"));
        run.Click(run.Button("Lancer le pillage"));
        run.Until(() => run.Has<RaidScreen>());
        Assert.Equal("importe", run.One<RaidScreen>().Sim.Castle.Id);
        Abandon(run);
        run.Click(run.Button("Continuer"));
        run.Until(() => run.Has<RaidSelectScreen>() && run.Shows("Regarder l'IA Expert"));

        run.Click(run.Button("Regarder l'IA Expert"));
        run.Until(() => run.Has<RaidScreen>());
        run.Key(Key.Escape);
        run.Click(run.Button("Quitter"));
        run.Until(() => run.Has<RaidSelectScreen>());
    }

    [Fact]
    public void ARaidEndsByDeathOrByTimeout()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        var files = ContentLoader.EmbeddedFiles();
        GameMaster(run, [("regles/raid.json", files["regles/raid.json"].Replace("\"dureeMax\": 300", "\"dureeMax\": 30")),
            ("heros/rempart.json", files["heros/rempart.json"].Replace("\"pointsDeVie\": 300", "\"pointsDeVie\": 1"))]);

        run.Click(run.Button("Regarder l'IA"));
        run.Until(() => run.Has<RaidScreen>());
        run.Key(Key.Key3);
        run.Until(() => run.Has<ResultsScreen>());
        Assert.True(run.Shows("VAINCU"));
        run.Click(run.Button("Retour"));

        run.Until(() => run.Has<MenuScreen>());
        ChapterOne(run);
        run.Until(() => run.Has<HeroSelectScreen>());
        run.Click(run.Button("Lancer le pillage"));
        // Le héros attend à l'entrée ; sur une machine lente (4 images par seconde), les 30 s passent vite.
        for (int i = 0; i < 400 && !run.Has<ResultsScreen>(); i++) run.Tree.Step(0.25);
        run.Until(() => run.Has<ResultsScreen>());
        Assert.True(run.Shows("TEMPS ÉCOULÉ"));
    }

    [Fact]
    public void WhenTheReplayCannotBeWrittenTheRewardsAreStillSavedAndNoReplayIsOffered()
    {
        var run = new ClientRun(solo: true, "--screen=heros");
        run.Until(() => run.Has<HeroSelectScreen>());
        var replays = Path.Combine(run.UserDir, "replays");
        Directory.Delete(replays);
        File.WriteAllText(replays, "un fichier à la place du dossier");
        run.Click(run.Button("Lancer le pillage"));
        run.Until(() => run.Has<RaidScreen>());
        Abandon(run);
        Assert.True(run.Shows("Non enregistré"));
        Assert.False(run.Shows("Revoir le raid"));
        Assert.Contains("Tentative n° 1", Rich(run));
        Assert.Equal(1, Profile(run).TotalRaids);
    }

    /// <summary>Le Maître du Jeu dépose ses fichiers dans son dossier, puis recharge le contenu depuis l'accueil.</summary>
    private static void GameMaster(ClientRun run, (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(run.UserDir, "contenu_mj", path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        run.Click(run.Button("Maître du Jeu"));
        run.Click(run.Button("Recharger"));
        run.Frames(3);
        run.Click(run.Button("Maître du Jeu"));
        Assert.True(Rich(run).Contains("Modifié par le MJ"), Rich(run));
        run.Click(run.Button("Fermer"));
    }

    /// <summary>De l'accueil au héros du premier chapitre : la carte du Pillage, la campagne, « Jouer ».</summary>
    private static void ChapterOne(ClientRun run)
    {
        run.Click(run.All<CardButton>().First());
        run.Until(() => run.Has<RaidSelectScreen>());
        run.Click(run.Button("Campagne (tutoriel)"));
        run.Until(() => run.Has<CampaignScreen>());
        run.Click(run.Button("Jouer"));
    }

    /// <summary>Ouvre la liste d'un sélecteur et y choisit l'entrée qui commence par <paramref name="entry"/>.</summary>
    private static void Pick(ClientRun run, OptionButton? picker, string entry)
    {
        if (picker is not null) run.Click(picker);
        run.Click(run.All<Button>().Last(b => b.Text.StartsWith(entry) && b.IsVisibleInTree()));
        run.Frames(2);
    }

    /// <summary>Appuie sur la première touche (ou le bouton de souris) liée à l'action, le temps de <paramref name="frames"/> images.</summary>
    private static void Press(ClientRun run, GameAction action, int frames = 1)
    {
        var bound = Settings.Current.Of(action)[0];
        foreach (var pressed in new[] { true, false })
        {
            Input.ParseInputEvent(bound.IsMouse
                ? new InputEventMouseButton { ButtonIndex = (MouseButton)bound.Code, Pressed = pressed, Position = new Vector2(600, 300), GlobalPosition = new Vector2(600, 300) }
                : new InputEventKey { Keycode = (Key)bound.Code, PhysicalKeycode = (Key)bound.Code, Pressed = pressed });
            run.Frames(pressed ? frames : 1);
        }
    }

    /// <summary>Échap, puis « Abandonner le raid » : le raid se termine sur l'écran des résultats.</summary>
    private static void Abandon(ClientRun run)
    {
        run.Key(Key.Escape);
        run.Click(run.Button("Abandonner le raid"));
        run.Until(() => run.Has<ResultsScreen>());
    }

    private static PlayerProfile Profile(ClientRun run) => PlayerProfile.FromJson(File.ReadAllText(Path.Combine(run.UserDir, "profile.json")));

    private static string Rich(ClientRun run) => string.Join("\n", run.All<RichTextLabel>().Select(l => l.Text));

    /// <summary>Le replay que l'écran des résultats dit avoir enregistré, relu depuis user://replays.</summary>
    private static RaidReplay SavedReplay(ClientRun run)
    {
        var path = run.All<Label>().Select(l => l.Text).Single(t => t.StartsWith("Enregistré dans "))["Enregistré dans ".Length..];
        Assert.Equal(Path.Combine(run.UserDir, "replays"), Path.GetDirectoryName(path));
        return RaidReplay.FromJson(File.ReadAllText(path));
    }
}
