/*
 * Builds the sign-in form in code when the node enters the tree, sends the entered credentials to
 * the session's server, and hands control to Main on success. _Ready reads the server's last login
 * and addresses and creates every control. Submit starts SubmitAsync without awaiting it. While a
 * request is pending, the _busy flag and the disabled button stop a second one from starting.
 * Server errors and any message passed by the caller share one status label, written through Say.
 */
using Godot;
using System.Threading.Tasks;

namespace Forteresse.Client;

/// <summary>
/// Connexion au compte du joueur (depuis n'importe quel PC, partout dans le monde).
///
/// Peut aussi afficher à l'arrivée un message transmis par l'appelant.
/// </summary>
public partial class LoginScreen : Control
{
    private readonly Main _main;
    private readonly string _message = "";

    private LineEdit _login;
    private LineEdit _password;
    private CheckBox _remember;
    private Label _status;
    private Button _submit;
    private bool _busy;

    public LoginScreen() { }

    /// <summary>
    /// The message shows in the status label in the error colour as soon as _Ready builds the form.
    /// </summary>
    public LoginScreen(Main main, string message)
    {
        _main = main;
        _message = message;
    }

    public override void _Ready()
    {
        var server = _main.Session.Server;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(Ui.FullBackground());

        var panel = Ui.VBox(10);
        panel.CustomMinimumSize = new Vector2(480, 0);
        AddChild(Ui.CenteredScroll(Ui.PanelBox(panel, 26)));

        var title = Ui.Title("Projet Forteresse", 30, Ui.Gold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(title);

        var subtitle = Ui.Title("Connexion au compte", 18, Ui.Text);
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(subtitle);

        var hint = Ui.Label(
            "Votre héros, votre château et toute votre progression sont gardés par le serveur : " +
            "connectez-vous depuis n'importe quel PC pour retrouver votre partie.",
            13, Ui.Muted, true);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(hint);

        panel.AddChild(Ui.Spacer(0, 4));
        panel.AddChild(Ui.Label("Identifiant", 14, Ui.Text));
        // Prefilled with the last login the server kept; pressing Enter here moves focus to the
        // password field instead of submitting.
        _login = new LineEdit { Text = server.LastLogin, MaxLength = 24, PlaceholderText = "votre identifiant" };
        _login.TextSubmitted += (_) => _password.GrabFocus();
        panel.AddChild(_login);

        panel.AddChild(Ui.Label("Mot de passe", 14, Ui.Text));
        // KeepEditingOnTextSubmit leaves the field in edit mode after Enter, so a failed attempt
        // can be retyped without clicking.
        _password = new LineEdit { Secret = true, MaxLength = 128, PlaceholderText = "mot de passe", KeepEditingOnTextSubmit = true };
        _password.TextSubmitted += (_) => Submit();
        panel.AddChild(_password);

        // Checked by default; FocusMode None keeps it from taking keyboard focus.
        _remember = new CheckBox { Text = "Rester connecté sur ce PC", ButtonPressed = true, FocusMode = FocusModeEnum.None };
        _remember.AddThemeColorOverride("font_color", Ui.Muted);
        _remember.AddThemeColorOverride("font_hover_color", Ui.Text);
        _remember.AddThemeColorOverride("font_pressed_color", Ui.Text);
        panel.AddChild(_remember);

        _status = Ui.Label(_message, 13, Ui.Bad, true);
        _status.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(_status);

        var buttons = Ui.HBox(10);
        buttons.Alignment = BoxContainer.AlignmentMode.Center;
        panel.AddChild(buttons);

        _submit = Ui.PrimaryButton("Se connecter", Submit);
        buttons.AddChild(_submit);
        buttons.AddChild(Ui.Button("Créer un compte", () => OS.ShellOpen(server.AccountPageUrl)));
        buttons.AddChild(Ui.Button("Quitter", _main.Quit));

        var serverLine = Ui.Label(
            $"Serveur {server.Url} · création de compte et changement de mot de passe : {server.AccountPageUrl}",
            11, Ui.Muted, true);
        serverLine.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(serverLine);

        (_login.Text.Length > 0 ? _password : _login).CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>
    /// Discards the task so the button callback and the TextSubmitted handler return at once.
    /// </summary>
    private void Submit() => _ = SubmitAsync();

    private async Task SubmitAsync()
    {
        string login = _login.Text.Trim();
        // Both a click and Enter in the password field reach this check, so either is ignored
        // while a request is pending.
        if (_busy) return;
        if (login.Length == 0 || _password.Text.Length == 0)
        {
            Say("Entrez votre identifiant et votre mot de passe.", Ui.Bad);
            return;
        }
        _busy = true;
        _submit.Disabled = true;
        Say("Connexion…", Ui.Muted);

        // A null result means success; any other string is the message to show.
        string error = await _main.Session.Server.LoginAsync(login, _password.Text, _remember.ButtonPressed);
        // The screen may have left the tree during the await, so its controls are no longer
        // touched.
        if (!IsInsideTree()) return;

        if (error != null)
        {
            _busy = false;
            _submit.Disabled = false;
            // Clears the rejected password and puts the caret back in it for an immediate retry.
            _password.Text = "";
            _password.GrabFocus();
            _password.Edit();
            Say(error, Ui.Bad);
            return;
        }
        // Deferred so Main.Connect runs after this handler finishes rather than inside it.
        Callable.From(() => _main.Connect()).CallDeferred();
    }

    private void Say(string text, Color color)
    {
        _status.Text = text;
        // Overridden on each call, so the colour always matches the latest message.
        _status.AddThemeColorOverride("font_color", color);
    }
}
