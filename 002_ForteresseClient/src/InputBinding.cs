/*
 * Describes a key or mouse button bound to an action, stored as a kind string plus a numeric code,
 * which is how it is serialized. From captures a binding from a press, Matches tests incoming
 * events against it, Held polls whether it is currently pressed, and Text gives a label for
 * display.
 */
using Godot;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Forteresse.Client;

/// <summary>Une touche ou un bouton attribué à une action : une touche clavier par
/// étiquette (« touche »), une touche par position physique (« position ») ou un bouton
/// de souris (« souris »).</summary>
public sealed class InputBinding
{
    public string Kind { get; set; } = KeyKind;
    public long Code { get; set; }

    public const string KeyKind = "touche";
    public const string PhysicalKind = "position";
    public const string MouseKind = "souris";

    public static InputBinding Label(Key key) => new() { Kind = KeyKind, Code = (long)key };
    public static InputBinding Physical(Key key) => new() { Kind = PhysicalKind, Code = (long)key };
    public static InputBinding Mouse(MouseButton button) => new() { Kind = MouseKind, Code = (long)button };

    /// <summary>
    /// Derived from Kind, so it is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsMouse => Kind == MouseKind;

    public bool SameAs(InputBinding o) => Kind == o.Kind && Code == o.Code;

    /// <summary>
    /// Key events are compared by label or by physical position, depending on Kind. Any other event
    /// type never matches.
    /// </summary>
    public bool Matches(InputEvent e) => e switch
    {
        InputEventKey k => Kind == KeyKind && (long)k.Keycode == Code
                           || Kind == PhysicalKind && (long)k.PhysicalKeycode == Code,
        InputEventMouseButton m => Kind == MouseKind && (long)m.ButtonIndex == Code,
        _ => false,
    };

    /// <summary>
    /// Polls the current input state instead of events, for actions held down over several frames.
    /// </summary>
    public bool Held() => Kind switch
    {
        KeyKind => Input.IsKeyPressed((Key)Code),
        PhysicalKind => Input.IsPhysicalKeyPressed((Key)Code),
        MouseKind => Input.IsMouseButtonPressed((MouseButton)Code),
        _ => false,
    };

    /// <summary>Capture d'un bouton ou d'une touche, hors répétitions et hors molette. Une
    /// touche sans aucun code n'est pas proposée. Les touches de la rangée des chiffres
    /// conservent la position plutôt que l'étiquette de la disposition active au moment
    /// de la capture.</summary>
    public static InputBinding? From(InputEvent e)
    {
        switch (e)
        {
            case InputEventKey { Pressed: true, Echo: false } k:
                var physical = k.PhysicalKeycode;
                // Codes 48 to 57, which the summary treats as the digit row, are always stored by
                // position. A digit bound on one layout then still works after the layout changes.
                if ((long)physical is >= (long)Key.Key0 and <= (long)Key.Key9) return Physical(k.PhysicalKeycode);
                var label = k.Keycode != Key.None ? k.Keycode : k.PhysicalKeycode;
                if (label == Key.None) return null;
                // When the event has no label, its physical code is stored as a physical binding,
                // so it keeps matching through PhysicalKeycode.
                return k.Keycode == Key.None ? Physical(label) : Label(label);
            case InputEventMouseButton { Pressed: true } b:
                // Wheel notches come as presses with no lasting hold, so they cannot be bound.
                if (b.ButtonIndex is >= MouseButton.WheelUp and <= MouseButton.WheelRight) return null;
                return Mouse(b.ButtonIndex);
            default:
                return null;
        }
    }

    public string Text() => Kind == MouseKind
        ? Code switch
        {
            (long)MouseButton.Left => "Clic G",
            (long)MouseButton.Right => "Clic D",
            (long)MouseButton.Middle => "Clic milieu",
            (long)MouseButton.Xbutton1 => "Souris 4",
            (long)MouseButton.Xbutton2 => "Souris 5",
            _ => "Souris " + Code,
        }
        : KeyText(Kind == PhysicalKind && Code is < (long)Key.Key0 or > (long)Key.Key9 ? Ui.LocalKey((Key)Code) : (Key)Code);

    public static string KeyText(Key key) => key switch
    {
        Key.Space => "Espace",
        Key.Shift => "Maj",
        Key.Ctrl => "Ctrl",
        Key.Alt => "Alt",
        Key.Meta => "Méta",
        Key.Delete => "Suppr",
        Key.Escape => "Échap",
        Key.Enter => "Entrée",
        Key.KpEnter => "Entrée (pavé)",
        Key.Backspace => "Retour",
        Key.Tab => "Tab",
        Key.Insert => "Inser",
        Key.Home => "Début",
        Key.End => "Fin",
        Key.Pageup => "Page ↑",
        Key.Pagedown => "Page ↓",
        Key.Up => "↑",
        Key.Down => "↓",
        Key.Left => "←",
        Key.Right => "→",
        Key.Capslock => "Verr. Maj",
        _ => OS.GetKeycodeString(key) is { Length: > 0 } s ? s : "Touche " + (long)key,
    };
}
