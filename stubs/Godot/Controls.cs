/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): Control with its anchors,
 * offsets, layout presets, minimum sizes, theme overrides, focus and GUI input, the layout pass the
 * SceneTree runs each frame, and the widgets the client builds (Label, buttons, OptionButton,
 * LineEdit, ranges, RichTextLabel, ColorRect, TextureRect). Text is measured with a fixed-width
 * metric: a character is 0.6 × the font size wide and a line 1.4 × the font size high. Widgets
 * raise their signals as Godot does: a button emits Pressed on the release of a left click that
 * began on it, never when disabled; a toggle button flips ButtonPressed and raises Toggled first.
 */
using System.Text.RegularExpressions;

namespace Godot;

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2 }

/// <summary>Serveur de texte : ici seulement ses énumérations.</summary>
public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off = 0, WordSmart = 3 }

    [Flags]
    public enum JustificationFlag : long { Kashida = 1, WordBound = 2 }

    [Flags]
    public enum LineBreakFlag : long { Mandatory = 1, WordBound = 2 }

    public enum Direction : long { Auto = 0 }

    public enum Orientation : long { Horizontal = 0 }
}

/// <summary>La mesure du texte : une chasse fixe tirée de la taille de police.</summary>
internal static class TextMetrics
{
    public static float CharWidth(int fontSize) => fontSize * 0.6f;
    public static float LineHeight(int fontSize) => MathF.Ceiling(fontSize * 1.4f);

    /// <summary>Taille du texte sans retour automatique (les « \n » font des lignes).</summary>
    public static Vector2 Measure(string text, int fontSize, float spacing = 0)
    {
        var lines = text.Split('\n');
        return new Vector2(lines.Max(l => l.Length) * (CharWidth(fontSize) + spacing), lines.Length * LineHeight(fontSize));
    }

    /// <summary>Taille minimale d'un texte coupé aux mots pour tenir dans la largeur (sans largeur : non coupé).</summary>
    public static Vector2 Wrapped(string text, int fontSize, float width) =>
        new(0, width > 0 ? WrappedLines(text, fontSize, width) * LineHeight(fontSize) : Measure(text, fontSize).Y);

    /// <summary>Nombre de lignes une fois le texte coupé aux mots pour tenir dans la largeur.</summary>
    private static int WrappedLines(string text, int fontSize, float width)
    {
        int perLine = Math.Max(1, (int)(width / CharWidth(fontSize)));
        int count = 0;
        foreach (var paragraph in text.Split('\n'))
        {
            int used = 0;
            count++;
            foreach (var word in paragraph.Split(' '))
            {
                int need = used == 0 ? word.Length : used + 1 + word.Length;
                if (need <= perLine || used == 0) used = need;
                else { count++; used = word.Length; }
                while (used > perLine) { count++; used -= perLine; }
            }
        }
        return count;
    }
}

/// <summary>Contrôle d'interface : ancres, décalages, taille minimale, entrées, thème.</summary>
public partial class Control : CanvasItem
{
    public enum LayoutPreset : long { TopWide = 10, BottomWide = 12, FullRect = 15 }
    public enum LayoutPresetMode : long { Minsize = 0 }

    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    public enum FocusModeEnum : long { None = 0, All = 2 }
    public enum CursorShape : long { Arrow = 0, PointingHand = 2 }

    public const long NotificationMouseExit = 42;

    /// <summary>Noms des méthodes du moteur.</summary>
    public class MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    private readonly float[] _anchor = new float[4];
    private readonly float[] _offset = new float[4];
    private Vector2 _position, _size, _customMinimumSize;
    private readonly Dictionary<string, object> _overrides = new();

    public event Action? Resized;
    public event Action? MinimumSizeChanged;
    public event Action? FocusExited;
    public event Action? MouseExited;
    public event GuiInputEventHandler? GuiInput;

    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public bool ClipContents { get; set; }
    public string TooltipText { get; set; } = "";

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set { _customMinimumSize = value; Relayout(); }
    }

    public float OffsetLeft { get => _offset[0]; set { _offset[0] = value; Relayout(); } }
    public float OffsetTop { get => _offset[1]; set { _offset[1] = value; Relayout(); } }
    public float OffsetRight { get => _offset[2]; set { _offset[2] = value; Relayout(); } }
    public float OffsetBottom { get => _offset[3]; set { _offset[3] = value; Relayout(); } }
    public float AnchorLeft => _anchor[0];
    public float AnchorTop => _anchor[1];
    public float AnchorRight => _anchor[2];
    public float AnchorBottom => _anchor[3];

    /// <summary>Position dans le parent ; la changer déplace les décalages, les ancres restent.</summary>
    public Vector2 Position
    {
        get => _position;
        set => SetRectByOffsets(value, _size);
    }

    /// <summary>Taille ; jamais sous la taille minimale combinée.</summary>
    public Vector2 Size
    {
        get => _size;
        set => SetRectByOffsets(_position, value);
    }

    public Rect2 GetGlobalRect() => new(GlobalOrigin, _size);

    internal override Vector2 GlobalOrigin => base.GlobalOrigin + _position;

    // ---- Taille minimale -------------------------------------------------------------------

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;

    /// <summary>La taille minimale propre au type (texte, marges, enfants).</summary>
    internal virtual Vector2 BuiltinMinimumSize() => Vector2.Zero;

    private int _minPass = -1;
    private Vector2 _minCache;

    public Vector2 GetCombinedMinimumSize()
    {
        if (_inPass && _minPass == _pass) return _minCache;
        var min = Max(_customMinimumSize, Max(BuiltinMinimumSize(), _GetMinimumSize()));
        if (_inPass) { _minPass = _pass; _minCache = min; }
        return min;
    }

    private Vector2 _lastMin;

    /// <summary>Sans cache d'une image à l'autre, rien à invalider : la passe de mise en page
    /// suivante relit la taille minimale et émet MinimumSizeChanged si elle a changé.</summary>
    public void UpdateMinimumSize() { }

    internal static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    // ---- Ancres et décalages ---------------------------------------------------------------

    /// <summary>Pose les ancres du préréglage et des décalages qui y placent le contrôle à sa taille minimale.</summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        // Toute la largeur ; en hauteur : le haut (TopWide), le bas (BottomWide) ou toute la hauteur.
        (_anchor[0], _anchor[1], _anchor[2], _anchor[3]) = preset switch { LayoutPreset.TopWide => (0f, 0f, 1f, 0f), LayoutPreset.BottomWide => (0f, 1f, 1f, 1f), _ => (0f, 0f, 1f, 1f) };
        Relayout(); // la largeur d'abord : un texte coupé aux mots en tire sa hauteur minimale
        float height = GetCombinedMinimumSize().Y;
        (_offset[0], _offset[2]) = (margin, -margin);
        (_offset[1], _offset[3]) = preset switch
        {
            LayoutPreset.TopWide => (margin, height + margin),
            LayoutPreset.BottomWide => (-height - margin, -margin),
            _ => ((float)margin, (float)-margin),
        };
        Relayout();
    }

    /// <summary>La zone d'ancrage : le parent contrôle, sinon la fenêtre.</summary>
    private Vector2 ParentArea() => Parent is Control pc ? pc._size : IsInsideTree() ? GetViewport().VisibleSize : Vector2.Zero;

    /// <summary>Recalcule tout de suite le rectangle d'un contrôle ancré (hors conteneur).</summary>
    private void Relayout()
    {
        if (Parent is not Container) ApplyAnchors(ParentArea());
    }

    private void SetRectByOffsets(Vector2 position, Vector2 size)
    {
        size = Max(size, GetCombinedMinimumSize());
        var area = ParentArea();
        _offset[0] = position.X - _anchor[0] * area.X;
        _offset[1] = position.Y - _anchor[1] * area.Y;
        _offset[2] = position.X + size.X - _anchor[2] * area.X;
        _offset[3] = position.Y + size.Y - _anchor[3] * area.Y;
        SetRect(position, size);
    }

    internal void ApplyAnchors(Vector2 area)
    {
        var pos = new Vector2(_offset[0] + _anchor[0] * area.X, _offset[1] + _anchor[1] * area.Y);
        var size = new Vector2(_offset[2] + _anchor[2] * area.X, _offset[3] + _anchor[3] * area.Y) - pos;
        SetRect(pos, Max(size, GetCombinedMinimumSize()));
    }

    /// <summary>Pose le rectangle ; un changement de taille émet Resized et demande un redessin.</summary>
    internal void SetRect(Vector2 position, Vector2 size)
    {
        _position = position;
        if (size == _size) return;
        _size = size;
        QueueRedraw();
        if (IsInsideTree()) Resized?.Invoke();
    }

    // ---- Passe de mise en page --------------------------------------------------------------

    private static bool _inPass;
    private static int _pass;

    /// <summary>Met en page tous les contrôles d'une fenêtre, des racines vers les feuilles.</summary>
    internal static void LayoutViewport(Viewport viewport)
    {
        bool outer = !_inPass;
        _inPass = true;
        _pass++;
        try
        {
            foreach (var child in viewport.Children.ToArray()) LayoutNode(child, viewport.VisibleSize);
        }
        finally { if (outer) _inPass = false; }
    }

    private static void LayoutNode(Node node, Vector2 area)
    {
        if (node is Viewport) return;
        if (node is Control c)
        {
            c.ApplyAnchors(area);
            c.LayoutChildren(area);
            return;
        }
        foreach (var child in node.Children.ToArray()) LayoutNode(child, area);
    }

    private void LayoutChildren(Vector2 viewportArea)
    {
        var min = GetCombinedMinimumSize();
        if (min != _lastMin)
        {
            _lastMin = min;
            if (IsInsideTree()) MinimumSizeChanged?.Invoke();
        }
        if (this is Container container) container.SortChildren();
        foreach (var child in Children.ToArray())
        {
            if (child is not Control c) { LayoutNode(child, viewportArea); continue; }
            if (this is not Container) c.ApplyAnchors(_size);
            c.LayoutChildren(viewportArea);
        }
    }

    internal override void OnEnterTree()
    {
        base.OnEnterTree();
        Relayout();
    }

    internal override void OnExitTree()
    {
        GetViewport().GuiForget(this);
        base.OnExitTree();
    }

    // ---- Thème -----------------------------------------------------------------------------

    public void AddThemeColorOverride(StringName name, Color color) => SetOverride("color/" + name, color);
    public void AddThemeConstantOverride(StringName name, int constant) => SetOverride("constant/" + name, constant);
    public void AddThemeFontOverride(StringName name, Font font) => SetOverride("font/" + name, font);
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => SetOverride("font_size/" + name, fontSize);
    public void AddThemeIconOverride(StringName name, Texture2D texture) => SetOverride("icon/" + name, texture);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => SetOverride("stylebox/" + name, stylebox);

    private void SetOverride(string key, object value)
    {
        _overrides[key] = value;
        QueueRedraw();
    }

    internal T Theme<T>(string kind, string name, T fallback) => _overrides.TryGetValue(kind + "/" + name, out var v) && v is T t ? t : fallback;
    internal int ThemeConstant(string name, int fallback) => Theme("constant", name, fallback);
    internal int ThemeFontSize(string name = "font_size") => Theme("font_size", name, 16);
    internal Font ThemeFont() => Theme<Font>("font", "font", ThemeDB.FallbackFont);
    internal StyleBox? ThemeStylebox(string name) => Theme<StyleBox?>("stylebox", name, null);

    /// <summary>Taille d'un texte dans la police et la taille de ce contrôle.</summary>
    internal Vector2 TextSize(string text, string sizeName = "font_size") => ThemeFont().Measure(text, ThemeFontSize(sizeName));

    // ---- Focus et entrées ---------------------------------------------------------------------

    public void GrabFocus()
    {
        if (IsInsideTree() && FocusMode != FocusModeEnum.None) GetViewport().GuiGrabFocus(this);
    }

    public bool HasFocus() => IsInsideTree() && GetViewport().GuiGetFocusOwner() == this;

    /// <summary>Arrête l'événement : ni les parents ni l'entrée non traitée ne le verront.</summary>
    public void AcceptEvent()
    {
        if (IsInsideTree()) GetViewport().SetInputAsHandled();
    }

    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>Le signal GuiInput, puis _GuiInput, puis le comportement propre du contrôle, tant que l'événement n'est pas accepté.</summary>
    internal void CallGuiInput(InputEvent e)
    {
        GuiInput?.Invoke(e);
        if (!IsInsideTree() || GetViewport().IsInputHandled()) return;
        _GuiInput(e);
        if (!IsInsideTree() || GetViewport().IsInputHandled()) return;
        BuiltinGuiInput(e);
    }

    internal virtual void BuiltinGuiInput(InputEvent e) { }

    internal virtual void OnFocusIn() { }

    internal virtual void OnFocusOut() => FocusExited?.Invoke();

    internal void OnMouseOut()
    {
        _Notification((int)NotificationMouseExit);
        MouseExited?.Invoke();
    }

    internal bool HasLocalPoint(Vector2 p) => new Rect2(Vector2.Zero, _size).HasPoint(p);
}

/// <summary>Texte sur une ou plusieurs lignes.</summary>
public partial class Label : Control
{
    private string _text = "";

    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }

    internal override Vector2 BuiltinMinimumSize()
    {
        if (AutowrapMode != TextServer.AutowrapMode.Off) return TextMetrics.Wrapped(_text, ThemeFontSize(), Size.X);
        return ClipText ? new Vector2(0, TextMetrics.LineHeight(ThemeFontSize())) : TextSize(_text);
    }
}

/// <summary>Base des boutons : clic gauche relâché sur le bouton, bascule, désactivation.</summary>
public partial class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    private bool _pressed;
    private bool _pressing;

    public BaseButton() { FocusMode = FocusModeEnum.All; }

    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    /// <summary>État enfoncé d'un bouton à bascule ; le changer émet Toggled.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (_pressed == value) return;
            _pressed = value;
            QueueRedraw();
            if (ToggleMode) Toggled?.Invoke(value);
        }
    }

    internal override void BuiltinGuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } b || Disabled) return;
        if (b.Pressed)
        {
            _pressing = true;
            AcceptEvent();
        }
        else if (_pressing)
        {
            _pressing = false;
            AcceptEvent();
            if (HasLocalPoint(b.Position)) Activate();
        }
    }

    private void Activate()
    {
        if (ToggleMode) ButtonPressed = !ButtonPressed;
        OnPressed();
        Pressed?.Invoke();
    }

    /// <summary>Ce que fait le type lui-même à l'appui (avant le signal Pressed).</summary>
    internal virtual void OnPressed() { }
}

/// <summary>Bouton à texte.</summary>
public partial class Button : BaseButton
{
    private string _text = "";

    public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
    public bool ClipText { get; set; }

    internal override Vector2 BuiltinMinimumSize()
    {
        var text = ClipText ? new Vector2(0, TextMetrics.LineHeight(ThemeFontSize())) : TextSize(_text);
        var margins = (ThemeStylebox("normal") ?? StyleBox.DefaultButton).MarginSize;
        return text + margins + ExtraSize();
    }

    /// <summary>La place de l'icône d'une case à cocher ou de la flèche d'une liste.</summary>
    internal virtual Vector2 ExtraSize() => Vector2.Zero;
}

/// <summary>Case à cocher : un bouton à bascule.</summary>
public partial class CheckBox : Button
{
    public CheckBox() { ToggleMode = true; }

    internal override Vector2 ExtraSize()
    {
        var icon = Theme<Texture2D?>("icon", ButtonPressed ? "checked" : "unchecked", null);
        var size = icon?.GetSize() ?? new Vector2(16, 16);
        return new Vector2(size.X + ThemeConstant("h_separation", 4), 0);
    }
}

/// <summary>Liste déroulante : un clic ouvre la liste de ses éléments, un clic sur l'un le choisit (ItemSelected).</summary>
public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    private sealed class Item
    {
        public string Text = "";
        public Variant Metadata;
        public bool Disabled;
        public string Tooltip = "";
    }

    private readonly List<Item> _items = new();
    private CanvasLayer? _popup;

    public event ItemSelectedEventHandler? ItemSelected;

    public int Selected { get; private set; } = -1;
    public int ItemCount => _items.Count;

    public void AddItem(string label, int id = -1)
    {
        _items.Add(new Item { Text = label });
        if (Selected < 0) Select(0);
    }

    public void Select(int idx)
    {
        if (idx < 0 || idx >= _items.Count) return;
        Selected = idx;
        Text = _items[idx].Text;
    }

    public Variant GetItemMetadata(int idx) => _items[idx].Metadata;
    public void SetItemMetadata(int idx, Variant metadata) => _items[idx].Metadata = metadata;
    public void SetItemDisabled(int idx, bool disabled) => _items[idx].Disabled = disabled;
    public void SetItemTooltip(int idx, string tooltip) => _items[idx].Tooltip = tooltip;

    internal override Vector2 ExtraSize() => new(20, 0);

    /// <summary>Ouvre la liste sous le bouton, sur une couche au-dessus de tout ; un clic hors d'elle la ferme.</summary>
    internal override void OnPressed()
    {
        ClosePopup();
        var viewport = GetViewport();
        _popup = new CanvasLayer { Layer = 1024 };
        var overlay = new ColorRect { Color = new Color(0, 0, 0, 0) };
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        overlay.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true }) { ClosePopup(); overlay.AcceptEvent(); }
        };
        var list = new VBoxContainer { Position = GlobalOrigin + new Vector2(0, Size.Y) };
        list.AddThemeConstantOverride("separation", 0);
        list.CustomMinimumSize = new Vector2(Size.X, 0);
        for (int i = 0; i < _items.Count; i++)
        {
            int index = i;
            var entry = new Button { Text = _items[i].Text, Disabled = _items[i].Disabled, TooltipText = _items[i].Tooltip, FocusMode = FocusModeEnum.None };
            entry.Pressed += () =>
            {
                ClosePopup();
                Select(index);
                ItemSelected?.Invoke(index);
            };
            list.AddChild(entry);
        }
        overlay.AddChild(list);
        // Comme Godot, la liste qui dépasserait le bas de la fenêtre remonte pour y tenir.
        float room = viewport.GetVisibleRect().Size.Y - list.GetCombinedMinimumSize().Y;
        if (list.Position.Y > room) list.Position = new Vector2(list.Position.X, Math.Max(0, room));
        _popup.AddChild(overlay);
        viewport.AddChild(_popup);
    }

    private void ClosePopup()
    {
        if (_popup is null) return;
        _popup.QueueFree();
        if (_popup.IsInsideTree()) _popup.GetParent().RemoveChild(_popup);
        _popup = null;
    }

    internal override void OnExitTree()
    {
        ClosePopup();
        base.OnExitTree();
    }
}

/// <summary>Champ de saisie d'une ligne ; les touches tapées (Unicode) s'ajoutent au texte.</summary>
public partial class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    private string _text = "";
    private bool _editing;

    public LineEdit() { FocusMode = FocusModeEnum.All; }

    public event TextChangedEventHandler? TextChanged;
    public event TextSubmittedEventHandler? TextSubmitted;

    public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool Secret { get; set; }
    public bool KeepEditingOnTextSubmit { get; set; }

    /// <summary>Prend le focus et commence la saisie.</summary>
    public void Edit()
    {
        GrabFocus();
        _editing = HasFocus();
    }

    internal override void OnFocusIn() => _editing = true;

    internal override void OnFocusOut()
    {
        _editing = false;
        base.OnFocusOut();
    }

    internal override Vector2 BuiltinMinimumSize()
    {
        int fontSize = ThemeFontSize();
        var margins = (ThemeStylebox("normal") ?? StyleBox.DefaultButton).MarginSize;
        return new Vector2(4 * TextMetrics.CharWidth(fontSize), TextMetrics.LineHeight(fontSize)) + margins;
    }

    internal override void BuiltinGuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
        {
            Edit();
            AcceptEvent();
            return;
        }
        if (e is not InputEventKey { Pressed: true } k || !_editing) return;
        switch (k.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                TextSubmitted?.Invoke(_text);
                if (!KeepEditingOnTextSubmit) _editing = false;
                break;
            case Key.Escape:
                _editing = false;
                break;
            case Key.Backspace:
                if (_text.Length > 0) Change(_text[..^1]);
                break;
            default:
                if (k.Unicode < 32 || k.CtrlPressed || k.AltPressed || k.MetaPressed) return;
                if (MaxLength > 0 && _text.Length >= MaxLength) break;
                Change(_text + char.ConvertFromUtf32((int)k.Unicode));
                break;
        }
        AcceptEvent();
    }

    private void Change(string text)
    {
        Text = text;
        TextChanged?.Invoke(text);
    }
}

/// <summary>Valeur bornée, arrondie au pas ; tout changement émet ValueChanged, même par le code.</summary>
public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    private double _value, _min, _max = 100;

    public event ValueChangedEventHandler? ValueChanged;

    public double MinValue { get => _min; set { _min = value; SetValueNoSignal(_value); } }
    public double MaxValue { get => _max; set { _max = value; SetValueNoSignal(_value); } }
    public double Step { get; set; } = 0.01;

    public double Value
    {
        get => _value;
        set
        {
            double old = _value;
            SetValueNoSignal(value);
            if (_value != old) ValueChanged?.Invoke(_value);
        }
    }

    public void SetValueNoSignal(double value)
    {
        if (Step > 0) value = Math.Round((value - _min) / Step) * Step + _min;
        _value = Math.Clamp(value, _min, Math.Max(_min, _max));
        QueueRedraw();
    }
}

/// <summary>Curseur : un clic ou un glissé pose la valeur à la position du pointeur.</summary>
public partial class Slider : Range
{
    public delegate void DragEndedEventHandler(bool valueChanged);

    private bool _dragging;
    private double _dragStart;

    internal Slider()
    {
        Step = 1;
        FocusMode = FocusModeEnum.All;
    }

    public event DragEndedEventHandler? DragEnded;

    internal override Vector2 BuiltinMinimumSize() => new(0, 16);

    internal override void BuiltinGuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } b)
        {
            if (b.Pressed)
            {
                _dragging = true;
                _dragStart = Value;
                SetFromPointer(b.Position);
            }
            else if (_dragging)
            {
                _dragging = false;
                DragEnded?.Invoke(Value != _dragStart);
            }
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion m && _dragging)
        {
            SetFromPointer(m.Position);
            AcceptEvent();
        }
    }

    private void SetFromPointer(Vector2 local)
    {
        if (Size.X <= 0) return;
        Value = MinValue + Math.Clamp(local.X / Size.X, 0, 1) * (MaxValue - MinValue);
    }
}

/// <summary>Curseur horizontal.</summary>
public partial class HSlider : Slider
{
    public HSlider() { }
}

/// <summary>Champ numérique : les flèches (les 16 px de droite) montent ou descendent d'un pas.</summary>
public partial class SpinBox : Range
{
    public SpinBox() { Step = 1; }

    public string Suffix { get; set; } = "";
    public double CustomArrowStep { get; set; }

    internal override Vector2 BuiltinMinimumSize()
    {
        var text = TextSize(Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + Suffix);
        return new Vector2(Math.Max(text.X, 4 * TextMetrics.CharWidth(ThemeFontSize())) + 16, text.Y) + StyleBox.DefaultButton.MarginSize;
    }

    internal override void BuiltinGuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true } b) return;
        double step = CustomArrowStep > 0 ? CustomArrowStep : Step;
        switch (b.ButtonIndex)
        {
            case MouseButton.Left when b.Position.X >= Size.X - 16:
                Value += b.Position.Y < Size.Y / 2 ? step : -step;
                break;
            case MouseButton.WheelUp: Value += step; break;
            case MouseButton.WheelDown: Value -= step; break;
            default: return;
        }
        AcceptEvent();
    }
}

/// <summary>Barre de progression.</summary>
public partial class ProgressBar : Range
{
    public ProgressBar() { MouseFilter = MouseFilterEnum.Ignore; }

    public bool ShowPercentage { get; set; } = true;

    internal override Vector2 BuiltinMinimumSize()
    {
        var back = (ThemeStylebox("background") ?? StyleBox.Empty).MarginSize;
        var fill = (ThemeStylebox("fill") ?? StyleBox.Empty).MarginSize;
        var min = Max(back, fill);
        return ShowPercentage ? Max(min, TextSize("100%")) : min;
    }
}

/// <summary>Texte enrichi (BBCode) ; les balises ne comptent pas dans sa taille.</summary>
public partial class RichTextLabel : Control
{
    private static readonly Regex Tags = new(@"\[/?[a-zA-Z_]+[^\]]*\]", RegexOptions.Compiled);
    private string _text = "";

    public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
    public bool BbcodeEnabled { get; set; }
    public bool FitContent { get; set; }
    public bool ScrollActive { get; set; } = true;
    public bool SelectionEnabled { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;

    public string GetParsedText() => BbcodeEnabled ? Tags.Replace(_text, "") : _text;

    internal override Vector2 BuiltinMinimumSize()
    {
        if (!FitContent) return Vector2.Zero;
        string text = GetParsedText();
        int fontSize = ThemeFontSize("normal_font_size");
        return AutowrapMode == TextServer.AutowrapMode.Off ? TextMetrics.Measure(text, fontSize) : TextMetrics.Wrapped(text, fontSize, Size.X);
    }
}

/// <summary>Rectangle de couleur unie.</summary>
public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

/// <summary>Texture dans un rectangle.</summary>
public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1 }
    public enum StretchModeEnum : long { Scale = 0 }

    public TextureRect() { MouseFilter = MouseFilterEnum.Pass; }

    public Texture2D? Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }

    internal override Vector2 BuiltinMinimumSize() =>
        ExpandMode == ExpandModeEnum.KeepSize && Texture is not null ? Texture.GetSize() : Vector2.Zero;
}
