/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): input events, the Input
 * singleton and the viewports (Viewport, Window) that dispatch events. Input.ParseInputEvent queues
 * an event (the host pushes its own the same way); the SceneTree's next frame updates what Input
 * holds (keys, buttons, pointer) and hands each event to the root viewport: _Input of every node
 * (last in tree order first), then the GUI (GuiInput signal and _GuiInput of the top control under
 * the pointer whose MouseFilter is not Ignore, or of the focused control for keys, passing up to
 * the parents until AcceptEvent or a Stop filter), then _UnhandledKeyInput for keys.
 * No pad is ever connected.
 */
using System.Collections.Concurrent;

namespace Godot;

public enum Key : long
{
    None = 0,
    Escape = 4194305,
    Tab = 4194306,
    Backspace = 4194308,
    Enter = 4194309,
    KpEnter = 4194310,
    Insert = 4194311,
    Delete = 4194312,
    Home = 4194317,
    End = 4194318,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    Pageup = 4194323,
    Pagedown = 4194324,
    Shift = 4194325,
    Ctrl = 4194326,
    Meta = 4194327,
    Alt = 4194328,
    Capslock = 4194329,
    Space = 32,
    Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
    A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77,
    N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
}

public enum MouseButton : long
{
    None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7, Xbutton1 = 8, Xbutton2 = 9,
}

[Flags]
public enum MouseButtonMask : long
{
    Left = 1, Right = 2, Middle = 4, MbXbutton1 = 128, MbXbutton2 = 256,
}

public enum JoyButton : long
{
    A = 0, B = 1, X = 2, Y = 3, Start = 6, LeftShoulder = 9, RightShoulder = 10,
}

public enum JoyAxis : long
{
    LeftX = 0, LeftY = 1, RightX = 2, RightY = 3, TriggerRight = 5,
}

/// <summary>Événement d'entrée.</summary>
public partial class InputEvent : Resource
{
    internal InputEvent() { }

    /// <summary>Copie, pour déplacer la position d'un événement de souris dans un repère local.</summary>
    internal InputEvent Copy() => (InputEvent)MemberwiseClone();
}

public partial class InputEventFromWindow : InputEvent
{
    internal InputEventFromWindow() { }
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    internal InputEventWithModifiers() { }
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool AltPressed { get; set; }
    public bool MetaPressed { get; set; }
}

/// <summary>Touche du clavier ; <see cref="Unicode"/> porte le caractère tapé.</summary>
public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public long Unicode { get; set; }
    public bool Echo { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers
{
    internal InputEventMouse() { }
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }

    internal bool IsWheel => ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown or MouseButton.WheelLeft or MouseButton.WheelRight;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public partial class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

/// <summary>Ce que tiennent le clavier et la souris, et la file des événements à distribuer.</summary>
public static class Input
{
    private static readonly ConcurrentQueue<InputEvent> Pending = new();
    private static readonly HashSet<Key> Keys = new();
    private static readonly HashSet<Key> PhysicalKeys = new();
    private static MouseButtonMask _buttons;

    /// <summary>Met l'événement en file : il est distribué au début de la prochaine image.</summary>
    public static void ParseInputEvent(InputEvent @event) => Pending.Enqueue(@event);

    public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);
    public static bool IsPhysicalKeyPressed(Key keycode) => PhysicalKeys.Contains(keycode);
    public static bool IsMouseButtonPressed(MouseButton button) => (_buttons & MaskOf(button)) != 0;
    public static float GetJoyAxis(int device, JoyAxis axis) => 0f;
    public static Godot.Collections.Array<int> GetConnectedJoypads() => new();

    internal static void Reset()
    {
        Pending.Clear();
        Keys.Clear();
        PhysicalKeys.Clear();
        _buttons = 0;
    }

    internal static MouseButtonMask MaskOf(MouseButton button) => button switch
    {
        MouseButton.Left => MouseButtonMask.Left,
        MouseButton.Right => MouseButtonMask.Right,
        MouseButton.Middle => MouseButtonMask.Middle,
        MouseButton.Xbutton1 => MouseButtonMask.MbXbutton1,
        MouseButton.Xbutton2 => MouseButtonMask.MbXbutton2,
        _ => 0,
    };

    /// <summary>Étape 1 de l'image : met l'état à jour et distribue chaque événement en attente.</summary>
    internal static void Flush(Viewport root)
    {
        while (Pending.TryDequeue(out var e))
        {
            switch (e)
            {
                case InputEventKey k:
                    if (k.Pressed) { Keys.Add(k.Keycode); PhysicalKeys.Add(k.PhysicalKeycode); }
                    else { Keys.Remove(k.Keycode); PhysicalKeys.Remove(k.PhysicalKeycode); }
                    break;
                case InputEventMouseButton b:
                    if (b.Pressed) _buttons |= MaskOf(b.ButtonIndex);
                    else _buttons &= ~MaskOf(b.ButtonIndex);
                    if (b.ButtonMask == 0) b.ButtonMask = _buttons;
                    break;
                case InputEventMouseMotion m:
                    if (m.ButtonMask == 0) m.ButtonMask = _buttons;
                    break;
            }
            root.PushInput(e);
        }
    }
}

/// <summary>Fenêtre de rendu : son canevas, la souris, et la distribution des entrées à l'interface.</summary>
public partial class Viewport : Node
{
    private bool _handled;
    private Vector2 _mouse;
    private Control? _mouseFocus, _hovered, _keyFocus;
    private MouseButtonMask _focusMask;

    public Transform2D CanvasTransform { get; set; } = Transform2D.Identity;

    internal Camera2D? CurrentCamera { get; set; }

    internal virtual Vector2 VisibleSize => new(1152, 648);

    public Rect2 GetVisibleRect() => new(Vector2.Zero, VisibleSize);
    public ViewportTexture GetTexture() => new(this);
    public Vector2 GetMousePosition() => _mouse;
    public void SetInputAsHandled() => _handled = true;
    public bool IsInputHandled() => _handled;
    public Control? GuiGetFocusOwner() => _keyFocus;

    public void GuiReleaseFocus()
    {
        if (_keyFocus is not { } old) return;
        _keyFocus = null;
        old.OnFocusOut();
    }

    internal void GuiGrabFocus(Control control)
    {
        if (_keyFocus == control) return;
        GuiReleaseFocus();
        _keyFocus = control;
        control.OnFocusIn();
    }

    /// <summary>Un contrôle quitte l'arbre : il perd le focus, le survol et la capture de la souris.</summary>
    internal void GuiForget(Control control)
    {
        if (_keyFocus == control) GuiReleaseFocus();
        if (_hovered == control) _hovered = null;
        if (_mouseFocus == control) { _mouseFocus = null; _focusMask = 0; }
    }

    /// <summary>Met à jour la mise en page des contrôles de cette fenêtre.</summary>
    internal void UpdateLayout() => Control.LayoutViewport(this);

    /// <summary>Distribue tout de suite un événement (sans toucher l'état d'Input).</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _handled = false;
        if (@event is InputEventMouse mouse) _mouse = mouse.Position;
        var nodes = new List<Node>();
        Collect(nodes);
        nodes.Reverse();
        if (Send(nodes, n => n._Input(@event))) return;
        UpdateLayout();
        Gui(@event);
        if (!_handled && @event is InputEventKey) Send(nodes, n => n._UnhandledKeyInput(@event));
    }

    /// <summary>Appelle le rappel de chaque nœud encore dans l'arbre, jusqu'à ce que l'un traite l'événement.</summary>
    private bool Send(List<Node> nodes, Action<Node> call)
    {
        foreach (var n in nodes)
        {
            if (n.Tree is null || n.Freed) continue;
            call(n);
            if (_handled) return true;
        }
        return false;
    }

    private void Gui(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton b:
                Control? target;
                if (b.IsWheel) target = _mouseFocus ?? FindControlAt(b.Position);
                else if (b.Pressed)
                {
                    if (_mouseFocus is null)
                    {
                        _mouseFocus = FindControlAt(b.Position);
                        if (_mouseFocus is null) { GuiReleaseFocus(); return; }
                        if (b.ButtonIndex is MouseButton.Left or MouseButton.Right) FocusFrom(_mouseFocus);
                    }
                    _focusMask |= Input.MaskOf(b.ButtonIndex);
                    target = _mouseFocus;
                }
                else
                {
                    target = _mouseFocus ?? FindControlAt(b.Position);
                    _focusMask &= ~Input.MaskOf(b.ButtonIndex);
                    if (_focusMask == 0) _mouseFocus = null;
                }
                if (target is not null) SendGui(target, e);
                break;
            case InputEventMouseMotion m:
                var over = FindControlAt(m.Position);
                if (over != _hovered)
                {
                    var old = _hovered;
                    _hovered = over;
                    old?.OnMouseOut();
                }
                if ((_mouseFocus ?? over) is { } motionTarget) SendGui(motionTarget, e);
                break;
            case InputEventKey:
                if (_keyFocus is { } focused && focused.IsVisibleInTree()) SendGui(focused, e);
                break;
        }
    }

    private static void FocusFrom(Control control)
    {
        for (Control? c = control; c is not null; c = c.Parent as Control)
        {
            if (c.FocusMode == Control.FocusModeEnum.None) continue;
            c.GrabFocus();
            return;
        }
    }

    /// <summary>Passe l'événement au contrôle puis à ses parents, jusqu'à AcceptEvent ou un filtre Stop.</summary>
    private void SendGui(Control target, InputEvent e)
    {
        bool pointer = e is InputEventMouse;
        bool wheel = e is InputEventMouseButton { IsWheel: true };
        for (Control? c = target; c is not null && c.IsInsideTree(); c = c.Parent as Control)
        {
            var local = e;
            if (e is InputEventMouse m)
            {
                var copy = (InputEventMouse)e.Copy();
                copy.Position = c.GetCanvasTransform().AffineInverse() * m.Position - c.GlobalOrigin;
                local = copy;
            }
            if (!pointer || c.MouseFilter != Control.MouseFilterEnum.Ignore) c.CallGuiInput(local);
            if (_handled) return;
            if (pointer && !wheel && c.MouseFilter == Control.MouseFilterEnum.Stop) { _handled = true; return; }
        }
    }

    /// <summary>Le contrôle le plus haut sous ce point de la fenêtre qui n'ignore pas la souris.</summary>
    internal Control? FindControlAt(Vector2 position)
    {
        var roots = new List<(int Layer, int Order, Control Root)>();
        var all = new List<Node>();
        Collect(all);
        for (int i = 0; i < all.Count; i++)
            if (all[i] is Control c && c.Parent is not Control && c.IsVisibleInTree())
                roots.Add((c.Layer?.Layer ?? 0, i, c));
        foreach (var (_, _, root) in roots.OrderByDescending(r => r.Layer).ThenByDescending(r => r.Order))
        {
            var p = root.GetCanvasTransform().AffineInverse() * position;
            if (FindIn(root, p) is { } found) return found;
        }
        return null;
    }

    private static Control? FindIn(Control c, Vector2 p)
    {
        if (!c.Visible) return null;
        var rect = c.GetGlobalRect();
        if (!c.ClipContents || rect.HasPoint(p))
            for (int i = c.Children.Count - 1; i >= 0; i--)
                if (c.Children[i] is Control child && FindIn(child, p) is { } found) return found;
        return c.MouseFilter != Control.MouseFilterEnum.Ignore && rect.HasPoint(p) ? c : null;
    }
}

/// <summary>Fenêtre ; la racine de l'arbre a la taille par défaut de Godot, 1152 × 648.</summary>
public partial class Window : Viewport
{
    public Vector2I Size { get; set; } = new(1152, 648);

    internal override Vector2 VisibleSize => Size;
}
