/*
 * Shows a full-screen dimmed overlay with a sounds tab and a keys tab, and rebuilds the content
 * area from scratch whenever the tab, a binding or the defaults change. A static reference keeps a
 * single panel alive: Open creates it, and _ExitTree releases the reference. Sliders and
 * checkboxes write straight into Settings.Current and apply audio at once. On the keys tab,
 * clicking a slot enters capture mode, in which _Input takes the next key or mouse button, assigns
 * it and reports which action lost it. Every change is saved, and closing saves once more.
 */
using System;
using System.Linq;
using Godot;

namespace Forteresse.Client;

/// <summary>Panneau des options, ouvert au menu comme en pleine partie. Deux onglets : Sons, Touches.</summary>
public partial class OptionsPanel : ColorRect
{
    private readonly Main _main;
    private VBoxContainer _content = null!;
    private Label _message = null!;
    private bool _keysTab;
    private Button _soundsButton = null!, _keysButton = null!;
    /// <summary>
    /// Action and slot (0 to 2) waiting for a new input, or null when nothing is being captured;
    /// while it is set, _Input swallows keys and mouse buttons, and BindingButton shows that slot
    /// as waiting.
    /// </summary>
    private (GameAction Action, int Slot)? _capture;
    /// <summary>
    /// The one live panel; Open checks it with IsInstanceValid too, so a freed panel whose
    /// reference was not yet cleared does not block reopening.
    /// </summary>
    private static OptionsPanel? _open;

    /// <summary>Ouvre le panneau sur l'onglet demandé ; un seul panneau à la fois.</summary>
    public static void Open(Node parent, Main main, bool keysTab = false)
    {
        if (_open != null && GodotObject.IsInstanceValid(_open))
        {
            return; // déjà ouvert
        }
        // Adding the child triggers _Ready, which builds the interface using the tab chosen here.
        _open = new OptionsPanel(main, keysTab);
        parent.AddChild(_open);
    }

    // Godot appelle « _Ready » sans paramètre ; l'ouverture passe par Open().
    public OptionsPanel()
    {
        _main = null!;
    }

    private OptionsPanel(Main main, bool keysTab)
    {
        _main = main;
        _keysTab = keysTab;
    }

    /// <summary>
    /// Read on every access, so each edit goes to whichever Settings instance is current at that
    /// moment.
    /// </summary>
    private static Settings S => Settings.Current;

    public override void _Ready()
    {
        Color = new Color(0, 0, 0, 0.65f);
        // Stop makes the full-rect overlay absorb mouse clicks, so the menu or game underneath
        // never receives them while the panel is open.
        MouseFilter = MouseFilterEnum.Stop;
        ProcessMode = ProcessModeEnum.Always; // reste vivant en pleine partie (Échap)
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var box = Ui.VBox(10);
        box.CustomMinimumSize = new Vector2(720, 0);
        // The scroll container lets the long list of actions on the keys tab stay reachable on
        // small windows.
        AddChild(Ui.CenteredScroll(Ui.PanelBox(box, 20)));

        var header = Ui.HBox(8);
        header.AddChild(Ui.Title("Options", 22, Ui.Gold));
        header.AddChild(Ui.Spacer(0, 0, true));
        _soundsButton = TabButton("Sons", false);
        header.AddChild(_soundsButton);
        _keysButton = TabButton("Touches", true);
        header.AddChild(_keysButton);
        box.AddChild(header);
        box.AddChild(Ui.Rule());

        _content = Ui.VBox(8);
        box.AddChild(_content);

        _message = Ui.Label("", 13, Ui.Gold);
        _message.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(_message);

        var footer = Ui.HBox(8);
        footer.AddChild(Ui.Label("Réglages de ce PC · Échap : fermer", 11, Ui.Muted));
        footer.AddChild(Ui.Spacer(0, 0, true));
        footer.AddChild(Ui.PrimaryButton("Fermer", Close));
        box.AddChild(footer);

        // Must come last: Build styles the two tab buttons and fills _content, so both have to
        // exist already.
        Build();
    }

    public override void _ExitTree()
    {
        // Only the registered panel clears the static reference, so a different panel leaving the
        // tree cannot unlock Open.
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }
    }

    private Button TabButton(string text, bool keys)
    {
        return Ui.Button(text, () =>
        {
            _keysTab = keys;
            // Switching tabs drops any pending capture, so the keys tab never reopens in waiting
            // mode.
            _capture = null;
            _message.Text = "";
            Build();
        });
    }

    private void Close()
    {
        // Toujours persister à la fermeture.
        S.Save();
        // The node is freed at the end of the frame; _ExitTree then clears _open and Open works
        // again.
        QueueFree();
    }

    private void Build()
    {
        // QueueFree is deferred, so the old rows stay in the tree until the frame ends while the
        // new rows are appended after them.
        foreach (var child in _content.GetChildren())
        {
            child.QueueFree();
        }
        Ui.Style(_soundsButton, !_keysTab);
        Ui.Style(_keysButton, _keysTab);
        if (_keysTab)
        {
            BuildKeys();
        }
        else
        {
            BuildSounds();
        }
    }

    // ------------------------------------------------------------------ Sons

    private void BuildSounds()
    {
        var grid = new GridContainer { Columns = 3 };
        // Adds one grid row of three cells (name, slider, percentage), which matches the three
        // columns so every row lines up.
        void Volume(string name, Func<int> get, Action<int> set)
        {
            grid.AddChild(Ui.Label(name, 14, Ui.Text));
            var slider = new HSlider
            {
                MinValue = 0,
                MaxValue = 100,
                Step = 5,
                Value = get(),
                CustomMinimumSize = new Vector2(380, 24),
                FocusMode = FocusModeEnum.None,
            };
            // Godot's Range snaps values to Step, so a stored 37 shows on the slider as 35 while
            // the label still reads "37 %" until the slider moves.
            slider.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            grid.AddChild(slider);
            var value = Ui.Label($"{get()} %", 13, Ui.Muted);
            value.CustomMinimumSize = new Vector2(48, 0);
            grid.AddChild(value);
            // Runs at every step of a drag, so the change is heard at once while the disk write
            // waits for DragEnded.
            slider.ValueChanged += v =>
            {
                set((int)v);
                value.Text = $"{(int)v} %";
                S.ApplyAudio();
            };
            // Saves once per drag instead of once per step; Close saves again anyway.
            slider.DragEnded += _ => S.Save();
        }
        grid.AddThemeConstantOverride("h_separation", 14);
        grid.AddThemeConstantOverride("v_separation", 10);
        _content.AddChild(grid);
        // Call order sets row order in the grid.
        Volume("Volume général", () => S.MasterVolume, v => S.MasterVolume = v);
        Volume("Musique", () => S.MusicVolume, v => S.MusicVolume = v);
        Volume("Bruitages (héros, combats)", () => S.EffectsVolume, v => S.EffectsVolume = v);
        _content.AddChild(Check("Couper tous les sons", S.Muted, on => S.Muted = on));
        _content.AddChild(Check("Couper les sons quand le jeu n'est pas au premier plan", S.MuteInBackground,
            on => S.MuteInBackground = on));
        _content.AddChild(Ui.Label("Les sons ne changent rien au jeu : un raid se joue de la même façon, son coupé ou non.", 12, Ui.Muted, wrap: true));
    }

    private static CheckBox Check(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Text = text, ButtonPressed = value, FocusMode = FocusModeEnum.None };
        box.AddThemeFontSizeOverride("font_size", 14);
        box.AddThemeColorOverride("font_color", Ui.Text);
        box.AddThemeColorOverride("font_hover_color", Colors.White);
        box.AddThemeColorOverride("font_pressed_color", Ui.Text);
        box.AddThemeIconOverride("unchecked", CheckIcon(false));
        box.AddThemeIconOverride("checked", CheckIcon(true));
        // Unlike the sliders, a toggle both applies and saves immediately.
        box.Toggled += on =>
        {
            set(on);
            S.ApplyAudio();
            S.Save();
        };
        return box;
    }

    /// <summary>Case à cocher aux couleurs de l'interface (icône dessinée à la volée, comme les panneaux).</summary>
    private static Texture2D CheckIcon(bool on)
    {
        // 20×20 icon: a 1-pixel Frame border around an 18×18 Panel fill; when checked, a
        // 10×10 gold square sits at (5,5), leaving a 5-pixel margin on every side.
        const int size = 20;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        image.Fill(Ui.Frame);
        image.FillRect(new Rect2I(1, 1, size - 2, size - 2), Ui.Panel);
        if (on)
        {
            image.FillRect(new Rect2I(5, 5, size - 10, size - 10), Ui.Gold);
        }
        return ImageTexture.CreateFromImage(image);
    }

    // ------------------------------------------------------------------ Touches

    private void BuildKeys()
    {
        // The family detected on this PC can differ from S.Keyboard, the family the current
        // bindings came from; the header shows both.
        var detected = Settings.DetectKeyboard();
        _content.AddChild(Ui.Rich(
            $"Clavier détecté sur ce PC : [b]{Settings.FamilyName(detected)}[/b]{LayoutName()} · touches actuelles : [b]{Settings.FamilyName(S.Keyboard)}[/b]\n" +
            $"[color=#{Ui.Hex(Ui.Muted)}]Clic sur une touche : appuyez sur la nouvelle (clavier ou souris ; Échap : annuler). Clic droit : la retirer.[/color]",
            13));

        var row = Ui.HBox(6);
        row.AddChild(Ui.Label("Touches par défaut :", 13, Ui.Muted));
        // This button always repeats one of the three fixed families below, labelled as detected
        // for convenience.
        row.AddChild(Ui.Button("Clavier détecté (" + Settings.FamilyName(detected) + ")", () => Reset(detected), 12));
        foreach (var family in new[] { KeyboardFamily.Azerty, KeyboardFamily.Qwerty, KeyboardFamily.Qwertz })
        {
            row.AddChild(Ui.Button(Settings.FamilyName(family), () => Reset(family), 12));
        }
        _content.AddChild(row);

        // Four columns: the action name plus exactly three binding slots, matching the fixed slot
        // loop below.
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 4);
        _content.AddChild(grid);
        foreach (var (action, label) in Settings.Actions)
        {
            var name = Ui.Label(label, 14, Ui.Text);
            name.CustomMinimumSize = new Vector2(230, 0);
            grid.AddChild(name);
            var bindings = S.Of(action);
            for (int slot = 0; slot < Settings.MaxBindings; slot++)
            {
                // Empty slots get null and show "—"; bindings beyond the third are never
                // displayed.
                var binding = slot < bindings.Count ? bindings[slot] : null;
                grid.AddChild(BindingButton(action, slot, binding));
            }
        }
        _content.AddChild(Ui.Label("Fixes : Échap (pause) · manette : sticks, RT attaque, A esquive, B, X, RB et LB sorts 1 à 4, Y potion, Start pause. Les menus gardent leurs raccourcis (lettre imprimée sur la touche).",
            12, Ui.Muted, wrap: true));
    }

    /// <summary>Nom de la disposition du clavier selon l'OS, avec la locale ; hors écran réel (headless) : chaîne neutre.</summary>
    private static string LayoutName()
    {
        // Without a real display, no layout can be queried, so the header omits the parenthesis
        // entirely.
        if (DisplayServer.GetName() == "headless")
        {
            return "";
        }
        var layout = DisplayServer.KeyboardGetCurrentLayout();
        // A negative index means no current layout, and the result falls back to the locale alone,
        // such as " (fr_FR)".
        var name = layout >= 0 ? DisplayServer.KeyboardGetLayoutName(layout) : "";
        var locale = OS.GetLocale();
        return name.Length > 0 ? $" ({name}, {locale})" : $" ({locale})";
    }

    private Control BindingButton(GameAction action, int index, InputBinding? binding)
    {
        var capturing = _capture is { } current && current.Action == action && current.Slot == index;
        // The waiting slot reads "Appuyez…"; others show their binding's text or "—".
        var button = Ui.Button(capturing ? "Appuyez…" : binding?.Text() ?? "—", () =>
        {
            _capture = (action, index);
            _message.Text = Settings.Actions.First(a => a.Action == action).Label + " : appuyez sur la nouvelle touche (Échap : annuler).";
            // Deferred so the rebuild happens after the click handler returns, not while this
            // button's signal is still running.
            Callable.From(Build).CallDeferred();
        }, 13);
        button.CustomMinimumSize = new Vector2(130, 30);
        if (capturing)
        {
            Ui.Style(button, true);
        }
        // Clic droit : retire la touche (sans mode capture).
        button.GuiInput += e =>
        {
            // Right-clicking clears only a filled slot and only outside capture; during capture,
            // _Input sees the right button first and may assign it instead.
            if (e is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Right
                && _capture == null && binding != null)
            {
                S.Clear(action, index);
                S.Save();
                _message.Text = "";
                // Accepting the event stops the right click from propagating further through the
                // GUI.
                button.AcceptEvent();
                Callable.From(Build).CallDeferred();
            }
        };
        return button;
    }

    private void Reset(KeyboardFamily family)
    {
        // Replaces every binding with the family's defaults and cancels any capture in progress.
        S.ResetBindings(family);
        S.Save();
        _capture = null;
        _message.Text = "Touches par défaut du clavier " + Settings.FamilyName(family) + ".";
        Build();
    }

    /// <summary>
    /// _Input runs before GUI controls receive events, so capture takes the key or click before any
    /// button can react to it.
    /// </summary>
    public override void _Input(InputEvent e)
    {
        if (_capture is { } capture)
        {
            // Escape is matched by physical key so it cancels on every layout, which also means
            // Escape can never be assigned.
            if (e is InputEventKey key && key.Pressed && !key.Echo && key.PhysicalKeycode == Key.Escape)
            {
                _capture = null;
                _message.Text = "";
                GetViewport().SetInputAsHandled();
                Build();
                return;
            }
            // A null result means the event is not an assignable input, such as a key release or
            // mouse motion.
            var binding = InputBinding.From(e);
            if (binding != null)
            {
                GetViewport().SetInputAsHandled();
                _capture = null;
                // Returns the action the input was taken from when it was already bound elsewhere,
                // or null; the message names that action.
                var other = S.Assign(capture.Action, capture.Slot, binding);
                S.Save();
                var label = Settings.Actions.First(a => a.Action == capture.Action).Label;
                _message.Text = other == null
                    ? binding.Text() + " : " + label + "."
                    : $"{binding.Text()} : {label} (retirée de « {Settings.Actions.First(a => a.Action == other).Label} »).";
                Callable.From(Build).CallDeferred();
            }
            else if (e is InputEventKey || e is InputEventMouseButton)
            {
                GetViewport().SetInputAsHandled(); // touche non assignable : avalée pendant la capture
            }
            return;
        }
        // Hors capture : Échap ou O ferme ; les autres touches restent au panneau.
        if (e is InputEventKey k && k.Pressed)
        {
            // Every pressed key is marked handled, so the game behind the panel never reacts;
            // mouse events still reach the GUI.
            GetViewport().SetInputAsHandled();
            // Escape is matched physically, but O uses the logical keycode, following the letter
            // printed on the layout; auto-repeat never closes the panel.
            if (!k.Echo && (k.PhysicalKeycode == Key.Escape || k.Keycode == Key.O))
            {
                Close();
            }
        }
    }
}
