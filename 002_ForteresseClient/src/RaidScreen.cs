/*
 * Runs one castle raid on a fixed 30-ticks-per-second clock. Each tick's input comes from a replay
 * enumerator, a bot or sampled human controls; the tick steps the simulation, records the input
 * and turns engine events into floating texts and HUD banners. For online raids the same inputs
 * are batched to the server, which sends back concealed rooms the engine waits on, and the tick
 * loop stalls until those rooms are provided. Presses caught by Godot input callbacks are latched
 * into a bitfield that the next human sample consumes. When the simulation stops, an end countdown
 * runs and Finish seals, validates and saves the replay, then hands a RaidOutcome to the results
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Forteresse.Simulation;
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Online;
using Forteresse.Simulation.Replay;
using Forteresse.Simulation.Sim;

namespace Forteresse.Client;

/// <summary>
/// The live raid: it owns the simulation (or plays a replay back, or watches the bot), feeds frames
/// to the world renderer and the HUD, and turns the outcome into rewards + a saved replay.
/// The mode is simply which input source feeds the engine — everything else is shared.
/// </summary>
public partial class RaidScreen : Node2D
{
    /// <summary>
    /// Fixed step length of 1/30 s; _Process spends accumulated frame time in units of this, so the
    /// engine advances a whole number of ticks per frame whatever the frame rate.
    /// </summary>
    private static readonly double TickSeconds = 1.0 / ContentDb.TicksPerSecond;

    /// <summary>
    /// Buttons pressed are latched into the next engine tick, so a tap shorter than a tick
    /// (a click!) is never lost between two samplings.
    /// </summary>
    private static readonly (GameAction Action, InputButtons Bit)[] PressActions =
    {
        (GameAction.Attack, InputButtons.Attack),
        (GameAction.Dodge, InputButtons.Dodge),
        (GameAction.Spell1, InputButtons.Spell1),
        (GameAction.Spell2, InputButtons.Spell2),
        (GameAction.Spell3, InputButtons.Spell3),
        (GameAction.Spell4, InputButtons.Spell4),
        (GameAction.Potion, InputButtons.Potion),
    };

    /// <summary>
    /// Set by the two-argument constructor; _Ready and every mode check read these.
    /// </summary>
    private readonly Main _main;
    private readonly RaidRequest _request;

    /// <summary>
    /// Created in _Ready; _ExitTree reaches _audio through ?. so it does not depend on _Ready
    /// having run.
    /// </summary>
    private RaidSimulation _sim = null!;
    /// <summary>
    /// Receives one input per completed tick in StepOnce; Finish overwrites some fields online and
    /// seals it.
    /// </summary>
    private RaidReplay _record = null!;
    /// <summary>
    /// At most one of _bot and _playback is set in _Ready; when both are null the raid is
    /// human-controlled.
    /// </summary>
    private HeroBot? _bot;
    /// <summary>
    /// Walks the replay's expanded per-tick inputs; once exhausted, StepOnce feeds an Abandon input
    /// instead.
    /// </summary>
    private IEnumerator<SimInput>? _playback;
    private WorldRenderer _world = null!;
    private RaidAudio _audio = null!;
    private Camera2D _camera = null!;
    private HudView _hud = null!;
    private Control _pause = null!;

    /// <summary>
    /// Time multiplier of 1, 2 or 4, changed only by the 1/2/3 keys when the raid is not
    /// human-controlled.
    /// </summary>
    private int _speed = 1;
    /// <summary>
    /// Real seconds not yet spent as ticks; its fraction of one tick drives render interpolation.
    /// </summary>
    private double _accumulator;
    private bool _paused;
    /// <summary>
    /// -1 while the raid runs; a non-negative countdown once it ended or the server refused it,
    /// which also makes Escape and Start stop toggling pause.
    /// </summary>
    private double _endTimer = -1;
    /// <summary>
    /// Presses gathered since the last human sample, OR'd in by _Input and cleared by
    /// SampleHumanInput.
    /// </summary>
    private InputButtons _latched;
    /// <summary>
    /// Never cleared once set, so every later human input carries the Abandon bit.
    /// </summary>
    private bool _abandonRequested;
    /// <summary>
    /// Starts at 0, so a hero who begins in room 0 gets no room banner on the first tick.
    /// </summary>
    private int _lastRoom;

    // Online only: what the server still has to hear, what it revealed, and why it stopped us.
    private readonly InputBatch _batch = new();
    /// <summary>
    /// Revealed room contents keyed by room index; a later reply for the same room overwrites the
    /// entry.
    /// </summary>
    private readonly Dictionary<int, RoomContent> _rooms = new();
    /// <summary>
    /// A ticket alone makes the raid online; a ticket with a replay is just watched locally.
    /// </summary>
    private bool Online => _request.Ticket != null && _request.Replay is null;
    /// <summary>
    /// True while SendBatch awaits the server, which keeps at most one request in flight and holds
    /// back Finish.
    /// </summary>
    private bool _sending;
    private double _sinceSend;
    /// <summary>
    /// The server's refusal message; once set, no batch is sent and Finish builds no finish
    /// request.
    /// </summary>
    private string? _rejected;

    public RaidScreen()
    {
    }

    /// <summary>
    /// Only stores its arguments; all nodes and the simulation are built in _Ready once the node
    /// enters the tree.
    /// </summary>
    public RaidScreen(Main main, RaidRequest request)
    {
        _main = main;
        _request = request;
    }

    /// <summary>Only a human-controlled raid may be abandoned.</summary>
    private bool HumanControlled => _bot is null && _playback is null;

    public override void _Ready()
    {
        // Three ways to get a checked setup, so everyone rebuilds the same castle and slots.
        var setup = _request.Replay?.ToSetup()                                   // watching again
                    ?? _request.Ticket?.ToSetup()                                // online raid
                    ?? _request.Hero?.Setup(_request.Castle, _request.Seed)      // shareable result
                    ?? new RaidSetup { Castle = _request.Castle, HeroLevel = _request.HeroLevel, Seed = _request.Seed };

        // The record takes castle, hero, seed and concealed rooms from the setup rather than the
        // request, so validating the replay rebuilds exactly the raid that was simulated.
        _sim = new RaidSimulation(setup);
        _record = new RaidReplay
        {
            Castle = setup.Castle,
            Hero = HeroLoadout.From(setup),
            Seed = setup.Seed,
            Concealed = new Dictionary<int, int>(setup.Concealed),
            Player = _request.Bot is not null ? "IA " + _request.Bot.Name : _main.Session.Profile.Name,
        };

        // A replay takes priority over a bot, so a request carrying both is watched, not played by
        // the bot.
        if (_request.Replay is { } replay)
        {
            // Same frames in, same world out. A single mistake here would be a desync bug.
            _playback = replay.ExpandInputs().GetEnumerator();
        }
        else if (_request.Bot is { } profile)
        {
            // The bot gets the raid's seed, so its decisions follow the same seed as the
            // simulation.
            _bot = new HeroBot(profile, setup.Seed);
        }

        _world = new WorldRenderer();
        // Binding is repeated in StepOnce whenever a RoomRevealed event arrives, so newly
        // revealed rooms get drawn.
        _world.Bind(_sim);
        _world.ShowVisionCones = _request.ShowVision;
        _world.StartTile = Cosmetics.WornByRaider(_main.Session.Profile, "depart");
        AddChild(_world);
        _audio = new RaidAudio(_sim);

        _camera = new Camera2D { PositionSmoothingEnabled = true, PositionSmoothingSpeed = 8f };
        AddChild(_camera);
        // MakeCurrent is called after AddChild because a camera only becomes current once it is
        // inside the scene tree.
        _camera.MakeCurrent();

        var ui = new CanvasLayer();
        AddChild(ui);
        _hud = new HudView(this);
        ui.AddChild(_hud);
        // BuildPauseMenu reads HumanControlled, so _bot and _playback must already be set above or
        // a bot raid would get the abandon button.
        _pause = BuildPauseMenu();
        ui.AddChild(_pause);

        // For example a bot raid shows "IA <name> (observateur)", a human test shows "Test de
        // votre château".
        string what = _playback != null ? "Replay" : (_bot != null ? "IA " + _request.Bot!.Name + " (observateur)"
            : _request.Purpose == RaidPurpose.Test ? "Test de votre château" : "Pillage");
        _hud.Banner($"{_sim.Castle.Name}\n{what}", 2.5);
        // Snapping places the camera on the hero at once instead of smoothing in from the origin.
        UpdateCamera(snap: true);
    }

    public RaidSimulation Sim => _sim;
    public RaidRequest Request => _request;
    public int Speed => _speed;

    /// <summary>For the HUD.</summary>
    public string ModeLabel => _playback != null ? $"REPLAY  ×{_speed}"
        : (_bot != null ? $"IA {_request.Bot!.Name}  ×{_speed}" : (_request.Purpose == RaidPurpose.Test ? "TEST" : "PILLAGE"));

    // -----------------------------------------------------------------------------------------
    // Pause menu
    // -----------------------------------------------------------------------------------------
    private Control BuildPauseMenu()
    {
        // A full-screen 60% black overlay, hidden until SetPaused(true) shows it.
        var root = new ColorRect { Color = new Color(0f, 0f, 0f, 0.6f) };
        root.Visible = false;
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var box = Ui.VBox(12);
        box.CustomMinimumSize = new Vector2(320, 0);
        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(center);
        center.AddChild(Ui.PanelBox(box, 22));

        box.AddChild(Ui.Label("Pause", 28, Ui.Accent));
        box.AddChild(Ui.Button("Reprendre", () => SetPaused(false)));
        box.AddChild(Ui.Button("Options (sons, touches)", () => OptionsPanel.Open(_pause.GetParent(), _main)));
        if (HumanControlled)
        {
            // Abandoning does not end the raid here: it sets the flag and unpauses, the next human
            // sample adds the Abandon bit and the engine decides the outcome.
            box.AddChild(Ui.Button("Abandonner le raid", () => { _abandonRequested = true; SetPaused(false); }));
        }
        else
        {
            // Leaves through BackFromRaid directly, without going through Finish.
            box.AddChild(Ui.Button("Quitter", () => _main.BackFromRaid(_request)));
        }
        return root;
    }

    /// <summary>
    /// Keeps the flag, the overlay and the audio pause in step; while paused, _Process adds no time
    /// to the accumulator.
    /// </summary>
    private void SetPaused(bool paused)
    {
        _paused = paused;
        _pause.Visible = paused;
        _audio.SetPaused(paused);
    }

    public override void _ExitTree() => _audio?.End();

    public override void _Input(InputEvent e)
    {
        // Hotkeys are physical keys on purpose: an AZERTY keyboard must find them where a QWERTY
        // one does, or the speed keys are unreachable. (`Keycode` is layout-dependent.)
        if (e is InputEventKey k && k.Pressed && !k.Echo)
        {
            // Returns in both cases, so Escape never reaches the action map and never latches a
            // button.
            if (k.PhysicalKeycode == Key.Escape) { if (_endTimer < 0) { SetPaused(!_paused); } return; }
            if (_paused) return;
            if (!HumanControlled)
            {
                // Physical keys 1, 2 and 3 give 1×, 2× and 4×; any other key leaves the speed as
                // it is.
                _speed = k.PhysicalKeycode switch { Key.Key1 => 1, Key.Key2 => 2, Key.Key3 => 4, _ => _speed };
                return;
            }
        }

        // Buttons go through the player's (in-game remappable) action map; only presses latch.
        if (HumanControlled && !_paused && e is InputEventKey { Pressed: true, Echo: false } or InputEventMouseButton { Pressed: true })
        {
            var settings = Settings.Current;
            foreach (var (action, bit) in PressActions)
            {
                // One event may match several actions; every matching action's bit is OR'd in.
                if (settings.Pressed(action, e))
                {
                    _latched |= bit;
                }
            }
        }
        if (e is InputEventJoypadButton jb && jb.Pressed)
        {
            // Unmapped pad buttons OR in 0 and leave the latch unchanged; the pad's attack comes
            // from the right trigger in SampleHumanInput instead.
            _latched |= jb.ButtonIndex switch
            {
                JoyButton.A => InputButtons.Dodge,
                JoyButton.B => InputButtons.Spell1,
                JoyButton.X => InputButtons.Spell2,
                JoyButton.Y => InputButtons.Potion,
                JoyButton.RightShoulder => InputButtons.Spell3,
                JoyButton.LeftShoulder => InputButtons.Spell4,
                _ => 0,
            };
            // Like Escape on the keyboard: the pad's Start. Ignored once the raid is over.
            if (jb.ButtonIndex == JoyButton.Start && _endTimer < 0)
            {
                SetPaused(!_paused);
            }
        }
    }

    // -----------------------------------------------------------------------------------------
    // Main loop
    // -----------------------------------------------------------------------------------------
    public override void _Process(double delta)
    {
        // Runs before the end-timer branch, so batches keep going out during the final countdown.
        if (Online)
        {
            // Also while the end timer runs: the server still expects the last frames.
            KeepServerInformed(delta);
        }
        if (_endTimer >= 0)
        {
            // While a send is in flight, an expired timer is reset to 0.05 s, so Finish is retried
            // every 50 ms until the reply arrives.
            _endTimer -= delta;
            // The server must replay the last frames too: wait until they are sent before finishing.
            if (_endTimer < 0 && Online && _sending) { _endTimer = 0.05; }
            else if (_endTimer < 0) { Finish(); }
            // No tick runs during the countdown, so the renderer shows the final state fully
            // rather than interpolating.
            _world.SetAlpha(1f);
            UpdateCamera(snap: false);
            return;
        }

        if (!_paused)
        {
            // At speed 4 a 0.1 s frame adds 0.4 s, which is 12 ticks; a 1 s hitch counts as 0.25
            // s, which gives 7 ticks at 1× with about 0.017 s left over.
            _accumulator += Math.Min(delta, 0.25) * _speed; // cap: never spiral on a slow frame
            // The loop stops as soon as the status leaves Running, so no tick is stepped after the
            // raid ends.
            while (_accumulator >= TickSeconds && _sim.Status == RaidStatus.Running)
            {
                _accumulator -= TickSeconds;
                StepOnce();
                // Zeroing drops the time spent waiting, so ticks do not rush through in a burst
                // once the room arrives.
                if (_sim.AwaitingContent) { _accumulator = 0; break; } // wait for the server to reveal the room
            }
        }
        // With 0.017 s left in the accumulator the alpha is 0.5, halfway between the last two
        // ticks.
        _world.SetAlpha((float)(_accumulator / TickSeconds));
        UpdateCamera(snap: false);

        // This fires only once, because the timer becomes 2.0 and later frames take the early
        // return above.
        if (_sim.Status != RaidStatus.Running && _endTimer < 0)
        {
            _endTimer = 2.0;
            _hud.Banner(_sim.Status == RaidStatus.Victory
                ? "VICTOIRE !\nVous êtes sorti du donjon."
                : DefeatText(), 2.0);
        }
    }

    /// <summary>
    /// A defeat with no recorded death cause names "Le château".
    /// </summary>
    private string DefeatText() => _sim.Reason switch
    {
        DefeatReason.Timeout => "TEMPS ÉCOULÉ",
        DefeatReason.Abandon => "RAID ABANDONNÉ",
        _ => "VAINCU\n" + (_sim.Stats.DeathCause ?? "Le château"),
    };

    /// <summary>
    /// One raid tick: feed it, log it, and play back what happened — events, rooms, audio.
    /// </summary>
    private void StepOnce()
    {
        // An exhausted replay yields a zero move and aim with only Abandon pressed, so the engine
        // ends the raid.
        SimInput input = _playback != null
            ? (_playback.MoveNext() ? _playback.Current : new SimInput(0, 0, 0, 0, InputButtons.Abandon))
            : (_bot != null ? _bot.Decide(_sim) : SampleHumanInput());

        _sim.Step(input);
        if (_sim.AwaitingContent)
        {
            // The tick needs a room: serve the ones the server has already revealed.
            ProvideKnownRooms();
            // A stalled tick is neither recorded nor batched, so the replay holds only inputs of
            // ticks that completed.
            if (_sim.AwaitingContent)
            {
                // Kept for the next tick: the server has not described a room that is needed YET — the press must not be lost.
                if (HumanControlled) { _latched |= input.Buttons & ~InputButtons.Abandon; }
                return;
            }
            // The same input is stepped again once the missing rooms have been provided.
            _sim.Step(input);
        }

        // Recorded only after a completed step, so the local replay and the server batch receive
        // the same inputs in the same order.
        _record.Record(input);
        if (Online) { _batch.Record(input); }

        foreach (var ev in _sim.Events)
        {
            if (ev.Type == SimEventType.RoomRevealed) { _world.Bind(_sim); }
            ShowEvent(ev);
        }
        _audio.AfterStep(input);

        // Room changes raise a banner; entrance and exit are checked first, then vaults, and other
        // rooms are shown one-based, so room 3 reads "Salle 4".
        int room = _sim.HeroRoom;
        if (room != _lastRoom)
        {
            _lastRoom = room;
            _hud.Banner(room == _sim.Map.Entrance ? "Entrée du château"
                : (room == _sim.Map.ExitRoom ? "Salle du boss\nLa porte du donjon s'ouvre à la mort du boss et de vos poursuivants"
                : (_sim.Map.IsVault(room) ? "Salle des coffres" : $"Salle {room + 1}")), 1.6);
        }
    }

    /// <summary>Serve whatever revealed rooms the server has already sent.</summary>
    private void ProvideKnownRooms()
    {
        // The wanted rooms are copied to a list first, so the loop does not enumerate MissingRooms
        // while Provide runs.
        foreach (var room in _sim.MissingRooms.Where(_rooms.ContainsKey).ToList())
        {
            _sim.Provide(_rooms[room]);
        }
    }

    /// <remarks>
    /// One request at a time: every batch interval, or at once when the engine waits on a room.
    /// Once the server has refused the raid, nothing more is sent.
    /// </remarks>
    private void KeepServerInformed(double delta)
    {
        _sinceSend += delta;
        // A send is due when the batch interval has elapsed, or at once when the engine waits on a
        // room.
        bool sendDue = _sinceSend >= OnlineRules.BatchInterval.TotalSeconds || _sim.AwaitingContent;
        // Fire and forget: SendBatch sets _sending before its first await, so the next frame
        // already sees a request in flight.
        if (!_sending && sendDue && _rejected is null && _sim.Status == RaidStatus.Running) { _ = SendBatch(); }
        // Refreshed every frame with a 0.3 s life, so the banner disappears shortly after the room
        // arrives.
        if (_sim.AwaitingContent) { _hud.Banner("Le serveur révèle la salle…", 0.3); }
    }

    private async Task SendBatch()
    {
        _sending = true;
        _sinceSend = 0;
        try
        {
            // Take hands over the inputs batched so far; the RaidId ties them to the ticket's
            // raid.
            var reply = await _main.Session.Server.SendInputsAsync(_request.Ticket!.RaidId, _batch.Take());
            if (!IsInstanceValid(this)) { return; } // the player left while we were waiting
            // Revealed rooms are stored and offered at once, so the engine can resume on the next
            // frame without another round trip.
            foreach (var room in reply.Revealed) { _rooms[room.Room] = room; }
            ProvideKnownRooms();
        }
        catch (ServerException e)
        {
            // The server refused the raid: stop here and keep the reason for the results.
            if (!IsInstanceValid(this)) { return; }
            _rejected = e.Message;
            _hud.Banner($"Raid interrompu par le serveur\n{e.Message}", 4.0);
            // Starts the end countdown even mid-raid; with _rejected set no more batches go out,
            // and Finish runs when the timer runs out.
            _endTimer = 4.0;
        }
        finally { _sending = false; }
    }

    /// <summary>
    /// Maps each engine event to either a floating text at the event's position or a HUD banner;
    /// unlisted event types show nothing.
    /// </summary>
    private void ShowEvent(SimEvent ev)
    {
        switch (ev.Type)
        {
            case SimEventType.MonsterHit:
                _world.AddFloat(ev.Pos, ev.Amount.ToString(), Colors.White);
                break;
            case SimEventType.HeroHurt:
                _world.AddFloat(ev.Pos, $"-{ev.Amount}", Ui.Bad);
                break;
            case SimEventType.HeroDodged:
                _world.AddFloat(ev.Pos, "Esquive !", new Color(0.6f, 0.85f, 1f));
                break;
            case SimEventType.HeroHealed:
                _world.AddFloat(ev.Pos, $"+{ev.Amount}", Ui.Good);
                break;
            case SimEventType.LootPicked:
                _world.AddFloat(ev.Pos, "Butin !", Ui.Gold);
                break;
            case SimEventType.BuildingHit:
                _world.AddFloat(ev.Pos, ev.Amount.ToString(), new Color(0.95f, 0.8f, 0.5f));
                break;
            case SimEventType.DungeonDoorOpened:
                _hud.Banner("La porte du donjon s'ouvre !\nLe boss et ses poursuivants sont vaincus : entrez dans la salle des coffres", 2.2);
                break;
            case SimEventType.ChestsLooted:
                _hud.Banner("Salle des coffres !\nVous pillez les coffres du défenseur et la porte de sortie s'ouvre : sortez vivant pour les garder", 2.2);
                break;
            case SimEventType.ObstacleHit:
                _world.AddFloat(ev.Pos, ev.Amount.ToString(), new Color(0.85f, 0.8f, 0.7f));
                break;
            case SimEventType.BuildingBroken:
                {
                    // For this event Amount is an index into the simulation's buildings; a missing
                    // definition falls back to "Bâtiment".
                    string bname = Domain.Def(_sim.Buildings[ev.Amount].Id)?.Name ?? "Bâtiment";
                    _hud.Banner(bname + " cassé !\nUne part de sa réserve est à vous (sauf si vous abandonnez)", 2.0);
                }
                break;
            case SimEventType.GuardianEnraged:
                {
                    // The shout and the furies of the guardian nearest to the event.
                    var boss = _sim.Monsters.Where(m => m.Boss != null).OrderBy(m => FixVec2.DistanceSquared(m.Pos, ev.Pos)).FirstOrDefault()?.Boss
                               ?? ContentDb.GuardianDef;
                    _hud.Banner(boss.EnrageAnnouncement + "\n" + string.Join(" · ", boss.FuryNames()), 1.8);
                    break;
                }
            case SimEventType.CastleEvent:
                {
                    // The amount packs the room and the trap's slot in that room.
                    int eventRoom = ev.Amount / 16;
                    // Amount is room × 16 + slot, so 37 means room 2, slot 5; an out-of-range room
                    // or slot shows no banner.
                    int eventSlot = ev.Amount % 16;
                    var events = eventRoom >= 0 && eventRoom < _sim.Castle.RoomCount ? _sim.Castle.Rooms[eventRoom].Events : null;
                    if (events == null || eventSlot >= events.Count) { break; }
                    var castleEvent = events[eventSlot];
                    // Any action other than the two named ones gets the alarm text.
                    _hud.Banner(castleEvent.Action switch
                    {
                        "invocation" => "Un piège se referme !\nDes renforts apparaissent derrière vous",
                        "verrouillage" => $"Les passages se ferment !\nPrisonnier de la salle pendant {castleEvent.Duration} s",
                        _ => "L'alarme sonne !\nTous les monstres de la salle vous attaquent",
                    }, 2.0);
                    break;
                }
            case SimEventType.RoomUnlocked:
                _hud.Banner("Les passages se rouvrent", 1.2);
                break;
            case SimEventType.MonsterSummoned:
                _world.AddFloat(ev.Pos, "Invoqué !", new Color(0.8f, 0.55f, 1f));
                break;
            case SimEventType.MonsterHealed:
                // A zero heal shows no floating text.
                if (ev.Amount > 0)
                {
                    _world.AddFloat(ev.Pos, $"+{ev.Amount}", new Color(0.5f, 1f, 0.55f));
                }
                break;
            case SimEventType.MonsterEnraged:
                _world.AddFloat(ev.Pos, "Rage !", Ui.Bad);
                break;
            case SimEventType.Alarm:
                _world.AddFloat(ev.Pos, "Alarme !", Ui.Gold);
                break;
        }
    }

    /// <summary>Polled keyboard/mouse/pad state plus the latched presses, quantized for the engine.</summary>
    private SimInput SampleHumanInput()
    {
        // Taking and clearing the latch makes each press reach exactly one tick.
        var buttons = _latched;
        _latched = 0;
        if (_abandonRequested) { buttons |= InputButtons.Abandon; }

        // Movement is polled through the (remappable) actions, as the attack is over there.
        var settings = Settings.Current;
        // Keys give -1, 0 or 1 per axis, and a left stick beyond 0.25 replaces both axes with its
        // analog values.
        float ix = 0, iy = 0;
        if (settings.Held(GameAction.MoveLeft)) ix -= 1;
        if (settings.Held(GameAction.MoveRight)) ix += 1;
        if (settings.Held(GameAction.MoveUp)) iy -= 1;
        if (settings.Held(GameAction.MoveDown)) iy += 1;
        var stick = new Vector2(Input.GetJoyAxis(0, JoyAxis.LeftX), Input.GetJoyAxis(0, JoyAxis.LeftY));
        if (stick.Length() > 0.25f) { ix = stick.X; iy = stick.Y; }
        Vector2 screenDir = new(ix, iy);
        // Diagonal keys give (1, 1) of length 1.414, which is normalized to about (0.707, 0.707);
        // shorter stick vectors keep their length as a slower move.
        if (screenDir.Length() > 1f) { screenDir = screenDir.Normalized(); }
        Vector2 moveDir = IsoView.ScreenDirToWorld(screenDir);

        // Aiming: the pointer relative to the hero, or the right stick. With a pad moving and
        // the pointer on the hero, aim where the hero moves.
        Vector2 aim = _world.MouseWorldPos - _world.HeroWorldPos;
        // A right stick beyond 0.35 overrides the mouse aim with its direction converted to world
        // space.
        var aimStick = new Vector2(Input.GetJoyAxis(0, JoyAxis.RightX), Input.GetJoyAxis(0, JoyAxis.RightY));
        if (aimStick.Length() > 0.35f)
        {
            aim = IsoView.ScreenDirToWorld(aimStick.Normalized());
        }
        else if (stick.Length() > 0.25f && Input.GetConnectedJoypads().Count > 0 && aim.Length() < 0.05f)
        {
            // With the pad moving and the pointer on the hero, the aim follows the movement
            // direction.
            aim = moveDir;
        }

        // A near-zero aim defaults to straight right, so the engine always receives a unit aim
        // direction.
        aim = aim.Length() < 1e-3f ? Vector2.Right : aim.Normalized();

        // Attack is also sent while held, besides any latched press, or while the right trigger is
        // past halfway.
        if (settings.Held(GameAction.Attack) || Input.GetJoyAxis(0, JoyAxis.TriggerRight) > 0.5f)
        {
            buttons |= InputButtons.Attack;
        }
        if (settings.Held(GameAction.Dodge)) { buttons |= InputButtons.Dodge; }
        // Spells: through the remappable spell actions.
        for (int i = 0; i < Spells.Slots; i++)
        {
            // SpellButtons.Of maps spell index 0–3 to its button bit.
            if (settings.MouseHeld(Settings.SpellAction(i))) { buttons |= SpellButtons.Of(i); }
        }

        // Movement is quantized to ±127 and aim to ±1024, so a move of (0.707, 0) becomes (90, 0)
        // and an aim of (0.6, 0.8) becomes (614, 819).
        return new SimInput(
            Mathf.RoundToInt(moveDir.X * 127f), Mathf.RoundToInt(moveDir.Y * 127f),
            Mathf.RoundToInt(aim.X * SimInput.AimScale), Mathf.RoundToInt(aim.Y * SimInput.AimScale),
            buttons);
    }

    /// <summary>Follows the hero, a little above.</summary>
    private void UpdateCamera(bool snap)
    {
        // The camera target sits 20 pixels above the hero's screen position.
        _camera.Position = _world.HeroScreenPos + new Vector2(0, -20);
        if (snap) { _camera.ResetSmoothing(); }
    }

    private void Finish()
    {
        if (Online)
        {
            // Online, the record keeps the castle as played and only the rooms that stayed concealed.
            _record.Castle = _sim.Castle.Clone();
            // Only rooms that never got revealed during the raid stay in the record's concealed
            // set.
            _record.Concealed = _request.Ticket!.Concealed.Where(kv => !_sim.IsRevealed(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        // The record is sealed before it is verified; the verdict then gates the rewards and the
        // architect's proof.
        _record.Seal(_sim);
        var verdict = ReplayValidator.Verify(_record);

        RaidRewardSummary? rewards = null;
        var session = _main.Session;
        // No rewards without a valid replay, and none granted here for an online raid.
        if (_request.Purpose == RaidPurpose.Attack && _request.Defender != null && verdict.Valid && _request.Ticket is null)
        {
            rewards = GameRules.ApplyRaid(session.Profile, _request.Castle, _request.Defender, _sim, DateTime.UtcNow);
        }

        // A test run won by hand from the architect proves the castle can be cleared.
        if (_request.Purpose == RaidPurpose.Test && HumanControlled && _request.ReturnTo == Screen.Architect
            && _sim.Status == RaidStatus.Victory && verdict.Valid)
        {
            // Stored statically as JSON of the castle that was tested, for the architect screen to
            // read.
            ArchitectScreen.CreatorClearedJson = _request.Castle.ToJson();
        }

        string? savedAt = null;
        try
        {
            // A failed save is only logged; the results still show, with no replay path. The
            // profile goes first, so a replay that cannot be written never holds back the rewards.
            // A replay watched again keeps its own file.
            session.Save();
            savedAt = _request.ReplayPath ?? session.SaveReplay(_record);
        }
        catch (Exception ex)
        {
            GD.PushError("Sauvegarde impossible : " + ex.Message);
        }

        // The finish request carries the inputs still unsent, the final tick and the checksum, and
        // is built only for an online raid the server did not refuse.
        _main.ShowResults(new RaidOutcome
        {
            Request = _request,
            Status = _sim.Status,
            Reason = _sim.Reason,
            Ticks = _sim.Tick,
            Stats = _sim.Stats,
            HeroHp = _sim.Hero.Hp,
            HeroMaxHp = _sim.Hero.MaxHp,
            Replay = _record,
            Verdict = verdict,
            Rewards = rewards,
            ReplayPath = savedAt,
            Sim = _sim,
            // Online, the last inputs and the outcome go to the server for checking.
            Finish = Online && _rejected is null ? new RaidFinishRequest
            {
                Inputs = _batch.Take(),
                Status = _sim.Status,
                FinalTick = _sim.Tick,
                Checksum = _sim.Checksum(),
            } : null,
            Rejected = _rejected,
        });
    }
}
