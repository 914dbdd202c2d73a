/*
 * The client's start (issue: start the client): the start flow's screens (maintenance and its
 * retry, update refused, login, solo world), the command-line jobs (--screen=, --demo, --fonderie,
 * --human, --click=, --wheel=, --hold=, --screenshot=, --fin-apres=) and the solo world's menu,
 * shell bar, profile, Maître du Jeu content, imported castles and options.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Online;
using Godot;
using Xunit;

namespace Forteresse.Client.Tests;

/// <summary>
/// Checks how the client starts and what its solo world shows. Each test builds one or more
/// ClientRun instances from command-line options and files written into the run's user directory,
/// then waits with Until on a predicate over the node tree. Serve gives a loopback HTTP server
/// whose answer depends on the request path, for the server-status tests. ClickTab and Under reach
/// shell-bar tabs that are scrolled out of view. The options test changes the shared
/// Settings.Current and puts its volume and MoveUp bindings back in finally, so later tests start
/// from the same settings.
/// </summary>
public class StartTests
{
    /// <summary>
    /// A readable end-of-service notice with a message. It replaces a truncated one to let Retry
    /// succeed, and its message is the text the solo menu is expected to show.
    /// </summary>
    private const string Notice = "{ \"utc\": \"2026-01-01T00:00:00Z\", \"message\": \"Le serveur ferme.\" }";

    [Fact]
    public void WithNoServerAndNoNoticeTheMaintenanceScreenOpens()
    {
        // solo is false and no notice file is written, so the start stops on the maintenance
        // screen, recognised by its Retry button.
        var run = new ClientRun(solo: false);
        run.Until(() => run.Shows("Réessayer"));
        run.Click(run.Button("Quitter"));
        // Quitting from that screen must request a quit with exit code 0, not an error code.
        run.Until(() => run.Tree.QuitRequested);
        Assert.Equal(0, run.Tree.ExitCode);
    }

    [Fact]
    public void WithANoticeTheSoloMenuOpensAndFinApresQuits()
    {
        // --fin-apres=5 ends the run by itself after the menu opens; by then the profile file must
        // have been written to the user directory.
        var run = new ClientRun(solo: true, "--fin-apres=5");
        run.Until(() => run.Has<MenuScreen>());
        run.Until(() => run.Tree.QuitRequested);
        Assert.Equal(0, run.Tree.ExitCode);
        Assert.True(File.Exists(Path.Combine(run.UserDir, "profile.json")));
    }

    [Fact]
    public void AnUnreadableNoticeLeadsToMaintenanceAndRetryOpensTheSoloWorldOnceItIsValid()
    {
        var run = new ClientRun(solo: false);
        var notice = Path.Combine(run.UserDir, "fin-de-service.json");
        // A truncated JSON object makes the notice unreadable, which must lead to maintenance
        // rather than the solo world.
        File.WriteAllText(notice, "{ \"utc\": ");
        // Another saved address: the reloads after a failed connection must keep --serveur= from the start.
        File.WriteAllText(Path.Combine(run.UserDir, "serveur.json"), "{ \"url\": \"http://127.0.0.1:8\" }");
        run.Until(() => run.Shows("Serveur en maintenance"));
        File.WriteAllText(notice, Notice);
        run.Click(run.Button("Réessayer"));
        run.Until(() => run.Has<MenuScreen>());
        Assert.True(run.Shows("Le serveur ferme."));
        // The expected port 9 is not the saved port 8, so reloading after Retry must keep the
        // address given at start instead of reading serveur.json.
        Assert.Equal("http://127.0.0.1:9", run.One<Main>().Session.Server.Url);
    }

    [Fact]
    public void AServerThatRefusesTheClientOrHasNoAccountForItLeadsToTheUpdateOrLoginScreen()
    {
        var compatible = false;
        // The lambda captures compatible, so setting it to true later changes the status answer
        // without restarting the server. Paths ending in "statut" get a ServerStatus; every other
        // path gets an empty ContentPackage.
        using var server = Serve(path => path.EndsWith("statut") ? new ServerStatus { ClientCompatible = compatible } : new ContentPackage());
        var url = "--serveur=" + server.Prefixes.First();
        var run = new ClientRun(solo: true, url);
        run.Until(() => run.Shows("Mise à jour impossible"));
        compatible = true;
        // A fresh run is started because the first one stays on the update screen; with a
        // compatible server it must reach the login screen.
        run = new ClientRun(solo: true, url);
        run.Until(() => run.Has<LoginScreen>());
    }

    [Fact]
    public void EachScreenValueOpensItsScreenAndFinApresEndsTheRun()
    {
        // Each --screen= value is paired with its check. On tells the raider and architect
        // versions of screens that both sides share apart by their Side.
        var screens = new (string Value, Func<ClientRun, bool> Opened)[]
        {
            ("pilleur", r => r.Has<RaidSelectScreen>()),
            ("campagne", r => On<CampaignScreen>(r, GameSide.Raider)),
            ("campagne-chateau", r => On<CampaignScreen>(r, GameSide.Architect)),
            ("heros", r => r.Has<HeroSelectScreen>()),
            ("inventaire", r => r.Has<InventoryScreen>()),
            ("atelier", r => r.Has<WorkshopScreen>()),
            ("talents", r => r.Has<TalentScreen>()),
            ("talents-chateau", r => On<TalentScreen>(r, GameSide.Architect)),
            ("architecte", r => r.Has<ArchitectScreen>()),
            ("cosmetiques", r => On<CosmeticsScreen>(r, GameSide.Architect)),
            ("apparence", r => On<CosmeticsScreen>(r, GameSide.Raider)),
            ("domaine", r => r.Has<DomainScreen>()),
            ("amis", r => r.Has<FriendsScreen>()),
            ("raid", r => r.Has<RaidScreen>()),
        };
        foreach (var (value, opened) in screens)
        {
            // Each value gets its own run. --fin-apres=3 must still end it with exit code 0 once
            // the screen has opened.
            var run = new ClientRun(solo: true, "--screen=" + value, "--fin-apres=3");
            run.Until(() => opened(run));
            run.Until(() => run.Tree.QuitRequested);
            Assert.Equal(0, run.Tree.ExitCode);
        }
    }

    [Fact]
    public void DemoFonderieAndHumanStartTheRaidTheyName()
    {
        // Each tuple holds the arguments, the expected castle id and whether the request carries a
        // bot. --fonderie changes the castle, and --human drops the bot but keeps avant-poste.
        foreach (var (args, castle, bot) in new[] { (new[] { "--demo" }, "avant-poste", true), (["--demo", "--fonderie"], "fonderie", true), (["--demo", "--human"], "avant-poste", false) })
        {
            var run = new ClientRun(solo: true, args);
            run.Until(() => run.Has<RaidScreen>());
            var request = run.One<RaidScreen>().Request;
            Assert.Equal(castle, request.Castle.Id);
            Assert.Equal(bot, request.Bot is not null);
        }
    }

    [Fact]
    public void AScriptedClickOnAMenuTabOpensThatTab()
    {
        // A probe run finds the centre of the PILLAGE tab after two frames. A second run then
        // clicks that point at frame 120 through --click=x,y@frame.
        var probe = new ClientRun(solo: true);
        probe.Until(() => probe.Has<MenuScreen>());
        probe.Frames(2);
        var at = probe.Button("PILLAGE").GetGlobalRect().GetCenter();
        var run = new ClientRun(solo: true, $"--click={(int)at.X},{(int)at.Y}@120");
        run.Until(() => run.Has<MenuScreen>());
        // The menu has to be open before frame 120, otherwise the scripted click would fall before
        // any tab exists.
        Assert.True(run.Tree.FrameCount < 120);
        run.Until(() => run.Has<RaidSelectScreen>());
    }

    [Fact]
    public void ScriptedWheelAndHoldReachTheControlAndTheGameUnderThem()
    {
        // The wheel turns down over the menu at frame 100 and up at frame 140. The body scroll is
        // above 0 after frame 100 and back at 0 after frame 140.
        var run = new ClientRun(solo: true, "--wheel-down=576,300@100", "--wheel=576,300@140");
        run.Until(() => run.Has<MenuScreen>());
        var body = run.All<ScrollContainer>().First(s => s.GetParent() is MenuScreen);
        run.Until(() => run.Tree.FrameCount > 100);
        Assert.True(body.ScrollVertical > 0);
        run.Until(() => run.Tree.FrameCount > 140);
        Assert.Equal(0, body.ScrollVertical);

        // --hold=Right@100-160 holds Right over frames 100 to 160. The hero has not moved at frame
        // 100 and has moved after frame 160.
        var raid = new ClientRun(solo: true, "--demo", "--human", "--hold=Right@100-160");
        raid.Until(() => raid.Has<RaidScreen>());
        var hero = raid.One<RaidScreen>().Sim.Hero;
        var start = hero.Pos;
        raid.Until(() => raid.Tree.FrameCount == 100);
        Assert.Equal(start, hero.Pos);
        raid.Until(() => raid.Tree.FrameCount > 160);
        Assert.NotEqual(start, hero.Pos);
    }

    [Fact]
    public void AScreenshotIsWrittenAsAPngAfterItsFramesAndTheGameQuits()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory("forteresse-capture-").FullName, "capture.png");
        // --frames=30 must quit after exactly 30 frames, having written the capture. Its first
        // four bytes must match the start of the PNG signature.
        var run = new ClientRun(solo: true, "--screenshot=" + png, "--frames=30");
        run.Until(() => run.Tree.QuitRequested);
        Assert.Equal(30, run.Tree.FrameCount);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(png)[..4]);
    }

    [Fact]
    public void TheSoloMenuShowsItsModeCardsKingdomAndFooterOverlays()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        // The solo menu has exactly two mode cards; clicking the last one opens the architect
        // screen.
        Assert.Equal(2, run.All<CardButton>().Count());
        Assert.True(run.Shows("Le Royaume") && run.Shows("Le serveur ferme."));
        foreach (var (button, title) in new[] { ("Commandes", "Commandes du Rempart"), ("Maître du Jeu", "Contenu du jeu") })
        {
            run.Click(run.Button(button));
            Assert.True(run.Shows(title));
            run.Click(run.Button("Fermer"));
            Assert.False(run.Shows(title));
        }
        run.Click(run.Button("Options"));
        Assert.True(run.Has<OptionsPanel>());
        // Escape closes the options panel without any Close button.
        run.Key(Key.Escape);
        Assert.False(run.Has<OptionsPanel>());
        run.Click(run.All<CardButton>().Last());
        run.Until(() => run.Has<ArchitectScreen>());
    }

    [Fact]
    public void EachShellTabAndItsShortcutOpenItsScreen()
    {
        // CAMPAGNE and TALENTS appear twice, and Nth picks the raider (0) or architect (1) copy.
        // The keys M, T and B are shared, so each expected side depends on the side open before
        // it: raider tabs come before CHÂTEAU in the list, architect tabs after it.
        var tabs = new (string Label, int Nth, Key Key, Func<ClientRun, bool> Opened)[]
        {
            ("PILLAGE", 0, Key.P, r => r.Has<RaidSelectScreen>()),
            ("CAMPAGNE", 0, Key.M, r => On<CampaignScreen>(r, GameSide.Raider)),
            ("HÉROS", 0, Key.H, r => r.Has<HeroSelectScreen>()),
            ("INVENTAIRE", 0, Key.I, r => r.Has<InventoryScreen>()),
            ("TALENTS", 0, Key.T, r => On<TalentScreen>(r, GameSide.Raider)),
            ("APPARENCE", 0, Key.B, r => On<CosmeticsScreen>(r, GameSide.Raider)),
            ("AMIS", 0, Key.F, r => r.Has<FriendsScreen>()),
            ("CHÂTEAU", 0, Key.C, r => r.Has<ArchitectScreen>()),
            ("CAMPAGNE", 1, Key.M, r => On<CampaignScreen>(r, GameSide.Architect)),
            ("ATELIER", 0, Key.A, r => r.Has<WorkshopScreen>()),
            ("TALENTS", 1, Key.T, r => On<TalentScreen>(r, GameSide.Architect)),
            ("DOMAINE", 0, Key.D, r => r.Has<DomainScreen>()),
            ("COSMÉTIQUES", 0, Key.B, r => On<CosmeticsScreen>(r, GameSide.Architect)),
            ("ACCUEIL", 0, Key.Escape, r => r.Has<MenuScreen>()),
        };
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        // First every tab is opened by a click, then the same list is replayed with the shortcuts,
        // in the same order.
        foreach (var (label, nth, _, opened) in tabs)
        {
            ClickTab(run, label, nth);
            run.Until(() => opened(run));
        }
        foreach (var (_, _, key, opened) in tabs)
        {
            run.Key(key);
            run.Until(() => opened(run));
        }
    }

    [Fact]
    public void TheProfileIsSavedAndReadBackAtTheNextStartAndAnUnreadableOneStartsAfresh()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        // Typing "Bis" in the name field and pressing Enter appends it to the name and saves the
        // profile, while the menu stays open.
        var name = run.One<LineEdit>().Text;
        run.Click(run.One<LineEdit>());
        run.Type("Bis");
        run.Key(Key.Enter);
        Assert.True(run.Has<MenuScreen>());
        var profile = Path.Combine(run.UserDir, "profile.json");
        Assert.Contains(name + "Bis", File.ReadAllText(profile));

        // Again starts a new run on the same user directory, so the name must be read back from
        // profile.json.
        var next = run.Again();
        next.Until(() => next.Has<MenuScreen>());
        Assert.Equal(name + "Bis", next.One<LineEdit>().Text);

        // With a truncated profile, the next start falls back to a fresh profile with the default
        // name. After the run quits, the file is readable again and holds that name.
        File.WriteAllText(profile, "{ \"nom\": ");
        next = run.Again("--fin-apres=1");
        next.Until(() => next.Has<MenuScreen>());
        Assert.Equal(name, next.One<LineEdit>().Text);
        next.Until(() => next.Tree.QuitRequested);
        Assert.Contains(name, File.ReadAllText(profile));
    }

    [Fact]
    public void TheGameMasterPanelExportsTheDefaultsAndReloadsChangedContentOrRefusesABrokenFile()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        run.Click(run.Button("Maître du Jeu"));
        // "Fichiers par défaut" exports the content to contenu_par_defaut. The forge biome is
        // copied into contenu_mj under a new name, and Recharger makes the new name show.
        run.Click(run.Button("Fichiers par défaut"));
        var biome = File.ReadAllText(Path.Combine(run.UserDir, "contenu_par_defaut", "biomes", "forge.json"));
        var changed = Path.Combine(run.UserDir, "contenu_mj", "biomes", "forge.json");
        Directory.CreateDirectory(Path.GetDirectoryName(changed)!);
        File.WriteAllText(changed, biome.Replace("\"Forge\"", "\"Fournaise\""));
        run.Click(run.Button("Recharger"));
        run.Until(() => run.Shows("biome Fournaise"));

        // A broken MJ file must not be loaded: the reload falls back to the default biome name,
        // and the panel reports the invalid files.
        File.WriteAllText(changed, "{ \"id\": ");
        run.Click(run.Button("Maître du Jeu"));
        run.Click(run.Button("Recharger"));
        run.Until(() => run.Shows("biome Forge"));
        run.Click(run.Button("Maître du Jeu"));
        Assert.Contains(run.All<RichTextLabel>(), l => l.Text.Contains("Fichiers du MJ invalides"));
    }

    [Fact]
    public void AnImportedCastleIsListedOnThePillageScreenAndAnUnreadableOneSkipped()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        // The JSON round trip makes a copy, so renaming it leaves the library's castle unchanged.
        // The truncated second file must be skipped without hiding the first one.
        var castle = CastleData.FromJson(CastleLibrary.All[0].Castle.ToJson());
        castle.Name = "Bastion importé";
        File.WriteAllText(Path.Combine(run.UserDir, "chateaux_importes", "bastion.json"), castle.ToJson());
        File.WriteAllText(Path.Combine(run.UserDir, "chateaux_importes", "abime.json"), "{ \"nom\": ");
        run.Key(Key.P);
        run.Until(() => run.Has<RaidSelectScreen>() && run.Shows("Bastion importé"));
    }

    [Fact]
    public void TheOptionsPanelChangesVolumesAndKeysAndSavesThem()
    {
        var run = new ClientRun(solo: true);
        run.Until(() => run.Has<MenuScreen>());
        var settings = Settings.Current;
        // ToList copies the MoveUp bindings, because Settings.Current outlives this run and is
        // restored in finally.
        var (volume, moveUp) = (settings.MasterVolume, settings.Of(GameAction.MoveUp).ToList());
        try
        {
            run.Key(Key.O);
            var slider = run.All<HSlider>().First();
            // A click a quarter of the way along the first slider sets the master volume to 25, as
            // asserted below.
            run.Click(slider.GetGlobalRect().Position + new Vector2(slider.Size.X / 4, slider.Size.Y / 2));
            run.Click(run.Button("Touches"));
            // Clicking the "—" button and then pressing K adds K to MoveUp's bindings, as the
            // asserts check.
            run.Click(run.Button("—"));
            run.Key(Key.K);
            // Escape closes the panel. The volume and the key, stored by its numeric code, are
            // then found in reglages.json.
            run.Key(Key.Escape);
            Assert.False(run.Has<OptionsPanel>());
            Assert.Equal(25, settings.MasterVolume);
            Assert.Contains(settings.Of(GameAction.MoveUp), b => b.Matches(new InputEventKey { Keycode = Key.K, Pressed = true }));
            var saved = File.ReadAllText(Path.Combine(run.UserDir, "reglages.json"));
            Assert.Contains("\"masterVolume\": 25", saved);
            Assert.Contains($"\"code\": {(long)Key.K}", saved);
        }
        finally
        {
            settings.MasterVolume = volume;
            settings.Bindings[GameAction.MoveUp] = moveUp;
        }
    }

    /// <summary>
    /// True when any open screen of type T belongs to the given side.
    /// </summary>
    private static bool On<T>(ClientRun run, GameSide side) where T : ShellScreen => run.All<T>().Any(s => s.Side == side);

    /// <summary>Clicks a tab of the shell bar, first turning the wheel over the bar until the tab is in view.</summary>
    private static void ClickTab(ClientRun run, string label, int nth)
    {
        // After two frames, the bar's first scroll container gives the visible area, and the tab
        // is the nth button with that label. The wheel turns toward the tab's side at most 20
        // times, until the tab's centre is inside that area.
        run.Frames(2);
        var bar = run.One<TopBarRow>();
        var view = Under(bar).OfType<ScrollContainer>().First().GetGlobalRect();
        var tab = Under(bar).OfType<Button>().Where(b => b.Text == label).ElementAt(nth);
        for (int i = 0; i < 20 && !view.HasPoint(tab.GetGlobalRect().GetCenter()); i++)
            run.Click(view.GetCenter(), tab.GetGlobalRect().GetCenter().X > view.GetCenter().X ? MouseButton.WheelDown : MouseButton.WheelUp);
        run.Click(tab);
    }

    /// <summary>
    /// Lists every descendant depth-first, each child before its own children, and leaves out the
    /// node itself.
    /// </summary>
    private static IEnumerable<Node> Under(Node node) => node.GetChildren().SelectMany(c => Under(c).Prepend(c));

    /// <summary>A loopback server answering every request with <paramref name="answer"/>'s object for its path.</summary>
    private static HttpListener Serve(Func<string, object> answer)
    {
        // Binding to port 0 lets the system pick a free loopback port. The probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The loop serves requests in the background until the listener stops. When the caller
        // disposes it, the pending GetContextAsync throws one of the caught exceptions, and
        // IsListening ends the loop.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                try
                {
                    var context = await server.GetContextAsync();
                    // The answer is chosen by the URL's path alone and serialised with
                    // OnlineJson.Options, the same options as the client's online types.
                    var body = JsonSerializer.SerializeToUtf8Bytes(answer(context.Request.Url!.AbsolutePath), OnlineJson.Options);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
            }
        });
        return server;
    }
}
