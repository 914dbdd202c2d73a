/*
 * Supplies the shared palette and the small builders every screen uses to make themed Godot
 * controls, plus the text helpers that colour values as BBCode and turn keys and tick counts into
 * display strings. Most builders create a control, set theme overrides on it and return it for the
 * caller to add to a tree; Box is the common style maker behind panels, cards and bars. After the
 * UI helpers come three plain data holders: SpriteAnimation describes one strip, CharacterSprite
 * picks a strip and a facing row to draw a frame anchored on the feet, and FloorTiles holds a
 * theme's ground textures.
 */
using System;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Palette and small UI builders, shared by every screen.
///
/// The look is deliberately sober: near-black backgrounds, a thin warm frame and
/// a single blood red used only for danger and for the active choice.
/// </summary>
public static partial class Ui
{
    /// <summary>The game's one letter-spaced face, for titles and buttons (the roman small caps of the mock).</summary>
    private static FontVariation? _caps;

    /// <summary>
    /// Built on first read and then reused, so every title and primary button shares one
    /// FontVariation over the engine's fallback font, with 2 pixels of extra glyph spacing and a
    /// 0.35 embolden.
    /// </summary>
    public static Font Caps => _caps ??= new FontVariation
    {
        BaseFont = ThemeDB.FallbackFont,
        SpacingGlyph = 2,
        VariationEmbolden = 0.35f,
    };

    /// <summary>
    /// Panel and PanelLight carry 0.97 alpha, so the backdrop shows faintly through framed panels;
    /// the other colours are opaque.
    /// </summary>
    public static readonly Color Background = new(0.045f, 0.038f, 0.038f);
    public static readonly Color Panel = new(0.085f, 0.070f, 0.068f, 0.97f);
    public static readonly Color PanelLight = new(0.12f, 0.100f, 0.095f, 0.97f);
    public static readonly Color Frame = new(0.27f, 0.180f, 0.150f);
    public static readonly Color FrameLight = new(0.45f, 0.32f, 0.24f);
    /// <summary>
    /// BloodBright is the border of a highlighted card in CardStyle, and Blood is its darker
    /// partner.
    /// </summary>
    public static readonly Color Blood = new(0.56f, 0.1f, 0.08f);
    public static readonly Color BloodBright = new(0.78f, 0.16f, 0.12f);
    public static readonly Color Accent = new(0.95f, 0.55f, 0.22f);
    public static readonly Color Text = new(0.92f, 0.88f, 0.81f);
    public static readonly Color Muted = new(0.60f, 0.56f, 0.52f);
    public static readonly Color Good = new(0.45f, 0.85f, 0.45f);
    public static readonly Color Bad = new(0.95f, 0.35f, 0.30f);
    public static readonly Color Gold = new(0.86f, 0.71f, 0.42f);
    public static readonly Color Threat = new(0.98f, 0.80f, 0.25f);
    public static readonly Color Rooms = new(0.45f, 0.82f, 0.35f);
    public static readonly Color Steel = new(0.42f, 0.62f, 0.86f);

    /// <summary>Text label with an explicit size and optional wrapping.</summary>
    public static Label Label(string text, int size = 16, Color? color = null, bool wrap = false)
    {
        // Wrapping is WordSmart only on request; otherwise the label keeps its text on one line
        // and its width follows the text.
        var label = new Label { Text = text, AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off };
        label.AddThemeFontSizeOverride("font_size", size);
        // A null colour falls back to the palette's Text.
        label.AddThemeColorOverride("font_color", color ?? Text);
        return label;
    }

    /// <summary>Screen and section headings: letter-spaced and gilded, as in the mocks.</summary>
    public static Label Title(string text, int size = 16, Color? color = null)
    {
        // Titles are upper-cased with the invariant culture so the result does not depend on the
        // player's locale, default to Gold, and then swap their font for Caps.
        var label = Label(text.ToUpperInvariant(), size, color ?? Gold);
        label.AddThemeFontOverride("font", Caps);
        return label;
    }

    /// <summary>Plain button; <see cref="PrimaryButton"/> is the blood-red one, the way the mock's “Confirmer” is filled in.</summary>
    public static Button Button(string text, Action onPressed, int size = 18)
    {
        // With focus mode None a button never takes keyboard focus, so clicking it leaves focus
        // where it was.
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        button.AddThemeFontSizeOverride("font_size", size);
        Style(button, false);
        button.Pressed += onPressed;
        return button;
    }

    public static Button PrimaryButton(string text, Action onPressed, int size = 18)
    {
        // The primary button is built as a plain one first and then styled a second time with the
        // primary flag, so the primary look is applied last; its text is upper-cased and set in
        // Caps like a title.
        var button = Button(text.ToUpperInvariant(), onPressed, size);
        button.AddThemeFontOverride("font", Caps);
        Style(button, true);
        return button;
    }

    /// <summary>Habille un bouton : sobre et bordé, ou rempli de rouge sang quand il est choisi
    /// (onglet actif, bouton principal).</summary>
    public static void Style(Button button, bool selected)
    {
        var fill = selected ? Blood : PanelLight;
        var edge = selected ? BloodBright : Frame;
        button.AddThemeStyleboxOverride("normal", Box(fill, edge, marginH: 12, marginV: 6));
        button.AddThemeStyleboxOverride("hover", Box(fill.Lightened(0.12f), selected ? Accent : FrameLight, marginH: 12, marginV: 6));
        button.AddThemeStyleboxOverride("pressed", Box(fill.Darkened(0.2f), edge, marginH: 12, marginV: 6));
        button.AddThemeStyleboxOverride("disabled", Box(Panel, Frame, marginH: 12, marginV: 6));
        button.AddThemeColorOverride("font_color", selected ? Colors.White : Text);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_disabled_color", Muted);
    }

    /// <summary>Solid panel on <c>bg</c> with a framed border and rounded corners.</summary>
    public static StyleBoxFlat Box(Color bg, Color border, int borderWidth = 1, int radius = 2, int marginH = 14, int marginV = -1)
    {
        var box = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            CornerRadiusBottomLeft = radius,
            CornerRadiusBottomRight = radius,
            CornerRadiusTopLeft = radius,
            CornerRadiusTopRight = radius,
        };
        box.SetBorderWidthAll(borderWidth);
        box.ContentMarginLeft = box.ContentMarginRight = marginH;
        // A negative vertical margin reuses the horizontal one: Box(bg, border) gives 14 on all
        // four sides, while Bar passes 0 and 0 so the fill touches the trough.
        box.ContentMarginTop = box.ContentMarginBottom = marginV < 0 ? marginH : marginV;
        return box;
    }

    /// <summary>Wraps any control in the standard frame.</summary>
    public static PanelContainer PanelBox(Control content, int margin = 14)
    {
        var panel = new PanelContainer();
        // Every framed panel gets a 1-pixel Frame border on the Panel colour, radius 2, and the
        // same margin on all sides.
        var box = Box(Panel, Frame, borderWidth: 1, radius: 2, marginH: margin, marginV: -1);
        box.ShadowColor = new Color(0, 0, 0, 0.45f);
        box.ShadowSize = 6;
        panel.AddThemeStyleboxOverride("panel", box);
        panel.AddChild(content);
        return panel;
    }

    /// <summary>Card frame for the act picker and the set-bonus rows; a lit card is sword-red with a blood glow.</summary>
    public static StyleBoxFlat CardStyle(bool highlighted, Color? fill = null)
    {
        // An explicit fill replaces only the background colour; the border and the shadow still
        // follow the highlighted flag.
        var box = Box(
            fill ?? (highlighted ? new Color(0.200f, 0.050f, 0.045f, 0.97f) : Panel),
            highlighted ? BloodBright : Frame,
            borderWidth: 2, radius: 2, marginH: 12);
        // A highlighted card casts a wider reddish glow of 10 pixels instead of the plain 6-pixel
        // black shadow.
        box.ShadowColor = highlighted ? new Color(0.6f, 0.08f, 0.05f, 0.35f) : new Color(0, 0, 0, 0.5f);
        box.ShadowSize = highlighted ? 10 : 6;
        return box;
    }

    /// <summary>Vertical/horizontal stack with a uniform separation.</summary>
    public static VBoxContainer VBox(int separation = 8)
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", separation);
        return box;
    }

    public static HBoxContainer HBox(int separation = 8)
    {
        var box = new HBoxContainer();
        box.AddThemeConstantOverride("separation", separation);
        return box;
    }

    /// <summary>Blank spacer that can expand to take leftover room.</summary>
    public static Control Spacer(float w = 0, float h = 0, bool expand = false)
    {
        // Spacers ignore the mouse so they never swallow clicks meant for neighbours; expand only
        // stretches horizontally, which suits spacers placed in an HBox.
        var spacer = new Control { CustomMinimumSize = new Vector2(w, h), MouseFilter = Control.MouseFilterEnum.Ignore };
        if (expand)
        {
            spacer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        }

        return spacer;
    }

    /// <summary>Full-screen scroll area whose content is centered and keeps its own minimum size.</summary>
    public static ScrollContainer CenteredScroll(Control content)
    {
        // Pass lets mouse events reach the scroll area and carry on to its parents, so wheel
        // scrolling still works over the content.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        scroll.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The centre container expands to fill the scroll area, so content smaller than the screen
        // sits in the middle, and larger content keeps its minimum size and scrolls.
        var center = new CenterContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        scroll.AddChild(center);
        center.AddChild(content);
        return scroll;
    }

    /// <summary>Full-screen dark background behind a screen.</summary>
    public static ColorRect FullBackground()
    {
        // The background ignores the mouse so it never blocks the controls in front of it.
        var rect = new ColorRect { Color = Background, MouseFilter = Control.MouseFilterEnum.Ignore };
        rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return rect;
    }

    /// <summary>Full-screen backdrop: void black with a warm radial dungeon light.</summary>
    public static Control Backdrop()
    {
        var root = FullBackground();
        var gradient = new Gradient();
        // Gradient stop 0 is a warm brown at 55% alpha and stop 1 is fully transparent, so the
        // glow fades to the black background at its edge.
        gradient.SetColor(0, new Color(0.200f, 0.090f, 0.060f, 0.55f));
        gradient.SetColor(1, new Color(0, 0, 0, 0));
        // The radial fill starts slightly below centre at (0.5, 0.55) and reaches its edge at
        // (1.05, 0.05); the small 256×256 texture is scaled to fill the screen, ignoring its own
        // size.
        var glow = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = gradient,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.55f),
                FillTo = new Vector2(1.05f, 0.05f),
                Width = 256,
                Height = 256,
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        glow.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(glow);
        return root;
    }

    /// <summary>Progress bar with no number overlay, on a dark trough, used for HP, XP and forge stability.</summary>
    public static ProgressBar Bar(double value, double max, Color color, float height = 8)
    {
        // The maximum is raised to at least 1 so the bar always has a range, and the value is
        // capped at that maximum: with max 0 and value 5 the bar shows 1 of 1, full.
        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = System.Math.Max(1, max),
            Value = System.Math.Min(value, System.Math.Max(1, max)),
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, height),
        };
        // The trough and the fill are both drawn by Box with zero margins and radius 1; the fill's
        // border is the bar colour lightened by 25%.
        bar.AddThemeStyleboxOverride("background", Box(new Color(0.03f, 0.025f, 0.025f), new Color(0.22f, 0.16f, 0.13f), 1, 1, 0, 0));
        bar.AddThemeStyleboxOverride("fill", Box(color, color.Lightened(0.25f), 1, 1, 0, 0));
        return bar;
    }

    /// <summary>Rich text label (d6 outcome, recipe decomposition, build health).</summary>
    public static RichTextLabel Rich(string bbcode, int size = 15)
    {
        // FitContent makes the label grow to the height of its text, and with scrolling, selection
        // and mouse all off it acts as static text inside the layouts.
        var label = new RichTextLabel
        {
            BbcodeEnabled = true,
            Text = bbcode,
            FitContent = true,
            ScrollActive = false,
            SelectionEnabled = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        label.AddThemeFontSizeOverride("normal_font_size", size);
        // Bold text uses the same size as normal text, so [b] changes weight but not line height.
        label.AddThemeFontSizeOverride("bold_font_size", size);
        label.AddThemeColorOverride("default_color", Text);
        return label;
    }

    /// <summary>Rich text kept on one line, without wrapping.</summary>
    public static RichTextLabel RichInline(string bbcode, int size = 13)
    {
        var label = Rich(bbcode, size);
        // Wrapping is turned off after Rich builds the label, so the line stays whole and the
        // label's width follows it.
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        return label;
    }

    /// <summary>Thin horizontal rule.</summary>
    public static Control Rule()
    {
        // A one-pixel-high Frame-coloured strip whose width is set by the container it sits in.
        return new ColorRect { Color = Frame, CustomMinimumSize = new Vector2(0, 1), MouseFilter = Control.MouseFilterEnum.Ignore };
    }

    /// <summary>
    /// The hex has no alpha, so Colored always writes an opaque six-digit colour into the BBCode
    /// tag.
    /// </summary>
    public static string Hex(Color c) => c.ToHtml(false);

    public static string Colored(string text, Color c) => $"[color=#{Hex(c)}]{text}[/color]";

    /// <summary>
    /// The physical key is first mapped to the key on the player's own layout, then turned into
    /// text.
    /// </summary>
    public static string KeyName(Key physical) => InputBinding.KeyText(LocalKey(physical));

    /// <summary>
    /// The key of the layout the player actually has: the key that would produce
    /// this one from the desk they are sitting at. Headless, there is no layout
    /// to ask, so the physical key stands.
    /// </summary>
    public static Key LocalKey(Key physical)
    {
        // A headless display server has no keyboard layout to ask, so the physical key is returned
        // as it is.
        if (DisplayServer.GetName() == "headless")
        {
            return physical;
        }

        var local = DisplayServer.KeyboardGetKeycodeFromPhysical(physical);
        // When the layout has no key for this position, the physical key stands.
        return local != Key.None ? local : physical;
    }

    /// <summary>Minutes and seconds from a count of simulation ticks.</summary>
    public static string FormatTime(int ticks)
    {
        // The simulation runs at 30 ticks a second and integer division drops part seconds: 5430
        // ticks is 181 s, shown as "3:01".
        int seconds = ticks / Forteresse.Simulation.Content.ContentDb.TicksPerSecond;
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>Signed percentage coloured as a stat line: positive = good, unless <paramref name="lowerIsBetter"/>.</summary>
    public static string Signed(int value, string unit = " %", bool lowerIsBetter = false)
    {
        // Zero is shown muted and without a sign, whichever way is better.
        if (value == 0)
        {
            return Colored("0" + unit, Muted);
        }

        bool good = lowerIsBetter ? value < 0 : value > 0;
        // Negatives are written with the Unicode minus sign rather than a hyphen: Signed(-5,
        // lowerIsBetter: true) gives "−5 %" in Good, and Signed(-5) gives it in Bad.
        return Colored(value > 0 ? $"+{value}{unit}" : $"−{-value}{unit}", good ? Good : Bad);
    }
}

/// <summary>One animation strip: a <see cref="Godot.Texture2D"/>, its length, its cell, and where the feet are.</summary>
public sealed class SpriteAnimation
{
    /// <summary>
    /// The sheet holds frames left to right in columns and one row per facing, every frame the size
    /// of Cell.
    /// </summary>
    public Texture2D? Sheet;
    public int Frames;
    public Vector2 Cell;

    /// <summary>Foot position inside the cell, in cell pixels.</summary>
    public Vector2 Anchor;
    /// <summary>
    /// Frames per second, used only by Loop to turn elapsed time into progress.
    /// </summary>
    public float Fps;
}

/// <summary>
/// One character: a few animation strips, each a row per facing. Whether they
/// come from a single sheet or from several (a mob with one file per pose) is
/// the builder's business; from here on there is only animations.
/// </summary>
public sealed class CharacterSprite
{
    /// <summary>
    /// These names are the keys strips are stored under, and must match the animation names in the
    /// manifest.
    /// </summary>
    public const string Idle = "repos";
    public const string Walk = "marche";

    /// <summary>The melee swing.</summary>
    public const string Attack = "attaque";

    /// <summary>A character's second way of hitting, when it has one worth watching.</summary>
    public const string Attack2 = "attaque2";
    public const string Death = "mort";

    /// <summary>Displayed height on the board, in pixels.</summary>
    public float Height { get; init; } = 84f;

    /// <summary>
    /// Strips are keyed by name; adding a strip under a name already present replaces it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, SpriteAnimation> _animations = new();

    public void Add(string name, SpriteAnimation animation) => _animations[name] = animation;

    /// <summary>The animation, falling back to standing still when a character lacks it.</summary>
    public SpriteAnimation Animation(string name) => _animations.TryGetValue(name, out var a) ? a : _animations[Idle];

    /// <summary>Some characters have no swing of their own (an elemental hits with its aura).</summary>
    public bool Has(string name) => _animations.ContainsKey(name);

    /// <summary>Which of the eight rows faces along a screen direction.</summary>
    public static int Direction(Vector2 screenDir)
    {
        // A vector of almost zero length has no direction, so row 0 is used.
        if (screenDir.LengthSquared() < 0.0001f)
        {
            return 0;
        }

        // Screen y points down, so row 0 faces down the screen.
        float a = Mathf.RadToDeg(Mathf.Atan2(screenDir.Y, screenDir.X));
        // Rows step in 45° sectors: down (0,1) gives 0, right gives 2, up gives 4, left (a=180)
        // gives -2 and then 6. The double modulo folds C#'s negative remainders back into 0 to 7.
        return (Mathf.RoundToInt((90 - a) / 45) % 8 + 8) % 8;
    }

    /// <summary>Draws one frame, anchored on the feet at <paramref name="foot"/>.</summary>
    public void Draw(CanvasItem ci, string animation, int direction, float progress, Vector2 foot, float height, Color modulate)
    {
        // A missing animation falls back to Idle; Visuals.Hero drops any sprite without Idle, so
        // that fallback entry exists for built sprites.
        var anim = Animation(animation);
        // Progress runs from 0 to 1 and is clamped, so progress 1 still draws the last frame
        // rather than one past it.
        int frame = Mathf.Clamp((int)(progress * anim.Frames), 0, anim.Frames - 1);
        // The scale is the requested height over the sprite's nominal Height: drawing at 42 with
        // Height 84 halves every cell.
        float scale = height / Height;
        // The column is the frame and the row is the facing; the direction is wrapped into 0 to 7
        // so any integer is accepted.
        var source = new Rect2(frame * anim.Cell.X, (direction % 8 + 8) % 8 * anim.Cell.Y, anim.Cell.X, anim.Cell.Y);
        // The destination is moved back by the scaled anchor, so the feet, not the cell's corner,
        // land on the foot point.
        ci.DrawTextureRectRegion(anim.Sheet!, new Rect2(foot - anim.Anchor * scale, anim.Cell * scale), source, modulate);
    }

    /// <summary>Frame time from an elapsed time, for anything not on the simulation clock.</summary>
    public float Loop(string animation, double time)
    {
        var anim = Animation(animation);
        // time × fps counts frames elapsed, dividing by Frames counts loops, and the fraction is
        // the progress: 10 fps, 8 frames, 1 s gives 1.25, then 0.25, which Draw turns into frame
        // 2.
        return (float)((time * anim.Fps / anim.Frames) % 1);
    }
}

/// <summary>The textures of one dungeon's ground, and the shade each one is drawn in.</summary>
public sealed class FloorTiles
{
    /// <summary>
    /// Both arrays start empty rather than null, so callers can test their length.
    /// </summary>
    public Texture2D[] Tiles = System.Array.Empty<Texture2D>();
    public Texture2D[] Alt = System.Array.Empty<Texture2D>();

    /// <summary>Drawn under the texture, so dark tiles can be lifted without repainting them.</summary>
    public float Brightness = 1f;
}
