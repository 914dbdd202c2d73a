/*
 * Full-screen status page shown while connecting or after a connection failure. The constructor
 * stores the text and the mode; _Ready builds the layout and keeps both labels so SetText can
 * change them later. In blocked mode the heading uses a different colour, and retry and quit
 * buttons call back into Main.
 */
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Écran d'état : connexion en cours, ou impossibilité de se connecter.
/// </summary>
public partial class StatusScreen : Control
{
    private readonly Main _main;
    private readonly bool _blocked;
    private readonly string _title = "";
    private readonly string _message = "";
    private Label _titleLabel;
    private Label _messageLabel;

    /// <summary>
    /// Parameterless constructor for Godot; _main stays null and _blocked false, so no buttons are
    /// ever built.
    /// </summary>
    public StatusScreen()
    {
    }

    public StatusScreen(Main main, string title, string message, bool blocked = false)
    {
        _main = main;
        _title = title;
        _message = message;
        _blocked = blocked;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(Ui.FullBackground());

        var panel = Ui.VBox(14);
        panel.CustomMinimumSize = new Vector2(620, 0);
        AddChild(Ui.CenteredScroll(Ui.PanelBox(panel, 26)));

        var brand = Ui.Title("Projet Forteresse", 30, Ui.Gold);
        brand.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(brand);

        var heading = Ui.Title(_title, 20, _blocked ? Ui.Bad : Ui.Text);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(heading);
        _titleLabel = heading;

        var message = Ui.Label(_message, 14, Ui.Muted, true);
        message.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(message);
        _messageLabel = message;

        // While connecting, the page shows text only.
        if (!_blocked)
        {
            return;
        }

        var row = Ui.HBox(12);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        panel.AddChild(row);

        // Connect is postponed to the engine's idle time instead of running inside this button's
        // press callback.
        row.AddChild(Ui.PrimaryButton("Réessayer", () => Callable.From(() => _main.Connect()).CallDeferred(), 16));
        row.AddChild(Ui.Button("Quitter", _main.Quit, 16));
    }

    /// <summary>
    /// Met à jour le titre et le message.
    /// </summary>
    public void SetText(string title, string message)
    {
        // Before _Ready the labels are unset and the new text is dropped; the check also skips a
        // label that has been freed.
        if (_titleLabel != null && GodotObject.IsInstanceValid(_titleLabel))
        {
            _titleLabel.Text = title.ToUpperInvariant();
            _messageLabel.Text = message;
        }
    }
}
