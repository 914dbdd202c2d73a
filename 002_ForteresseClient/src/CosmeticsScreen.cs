/*
 * Builds a three-column cosmetics shop for either the architect or the raider side. The left
 * column holds the category buttons, each with its worn swatch, plus the crown budget; the middle
 * holds a grid of item cards for the chosen category; the right holds a castle preview. The chosen
 * category and the previewed item live in static fields, so they survive the rebuild that follows
 * every change. Clicking a card only updates the preview in place. Buying or wearing sends profile
 * commands through MainNode.Session, saves, and reopens the screen on the same tab, so every label
 * and button is rebuilt from the profile.
 */
using System.Linq;
using Forteresse.Simulation;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Boutique d'apparence : à gauche les catégories et le budget en Couronnes, au milieu
/// les objets de la catégorie choisie (acheter, porter), à droite un aperçu du château
/// avec l'objet visé.
///
/// Cosmétique pur : l'objet visé n'est qu'essayé dans l'aperçu, pour montrer comment
/// il sera rendu. Rien d'autre n'est modifié, le jeu réel ne se déroule pas ici.
///
/// Chaque apparence (architecte ou pilleur) garde sa propre catégorie affichée ;
/// <c>_side</c> choisit laquelle, la liste des catégories et l'onglet à rouvrir.
/// </summary>
public partial class CosmeticsScreen : ShellScreen
{
    /// <summary>
    /// Defaults to Architect for the parameterless constructor; the other constructor overwrites
    /// it.
    /// </summary>
    private readonly GameSide _side = GameSide.Architect;

    /// <summary>La catégorie affichée côté architecte ; le pilleur a la sienne.</summary>
    private static string _category = "murs";
    /// <summary>
    /// Static, so the raider's category outlasts the screen instance that Reopen throws away.
    /// </summary>
    private static string _raiderCategory = "depart";
    /// <summary>
    /// Id of the item clicked for preview, shared by both sides; null means the preview shows the
    /// worn item of the category.
    /// </summary>
    private static string _previewId;
    private CastleSkinPreview _preview;
    private Label _previewTitle, _previewText, _status;

    /// <summary>Constructeur par défaut pour Godot.</summary>
    public CosmeticsScreen() { }
    /// <summary>Crée l'écran pour l'une des deux apparences ; ni sauvegarde ni valeur en jeu ne change.</summary>
    public CosmeticsScreen(Main main, GameSide side = GameSide.Architect) : base(main, side == GameSide.Raider ? MenuTab.RaiderCosmetics : MenuTab.Cosmetics) => _side = side;

    /// <summary>Le profil actif ; <i>Couronnes</i>, boutique et port des cosmétiques s'y rangent.</summary>
    private PlayerProfile Profile => MainNode.Session.Profile;
    private bool Raider => _side == GameSide.Raider;
    /// <summary>
    /// Reads and writes whichever static field belongs to the current side.
    /// </summary>
    private string Category { get => Raider ? _raiderCategory : _category; set { if (Raider) _raiderCategory = value; else _category = value; } }

    /// <summary>La case portée dans une catégorie : celle du château à l'architecte, celle de l'homme sur l'autre écran.</summary>
    private CosmeticDef Worn(string category) => Cosmetics.IsRaiderCategory(category) ? Cosmetics.WornByRaider(Profile, category) : Cosmetics.Worn(Profile.Draft ?? new CastleData(), category);

    protected override void BuildBody()
    {
        HBoxContainer row = Ui.HBox(20);
        Place(row, 24, 16, 24, 16);

        VBoxContainer cats = Ui.VBox(6);
        cats.CustomMinimumSize = new Vector2(240, 0);
        row.AddChild(cats);
        // A category from the other side's list, or one no longer present, falls back to the first
        // category of this side's list.
        if (!(Raider ? Cosmetics.RaiderCategories : Cosmetics.CastleCategories).Contains(Category)) Category = (Raider ? Cosmetics.RaiderCategories : Cosmetics.CastleCategories)[0];
        cats.AddChild(Raider
            ? ShellScreen.Header("Apparence", "La case de départ de vos raids : elle vous suit dans tous les châteaux. Purement visuel.")
            : ShellScreen.Header("Cosmétiques", "Habillez votre château, de sa porte d'entrée à la porte de sortie de la salle des coffres. Purement visuel : aucun effet sur le jeu."));
        foreach (string category in Raider ? Cosmetics.RaiderCategories : Cosmetics.CastleCategories)
        {
            HBoxContainer line = Ui.HBox(8);
            line.AddChild(new CosmeticSwatch(Worn(category), new Vector2(44, 34)));
            Label catName = Ui.Label(Cosmetics.CategoryName(category), 14, color: Ui.Text); catName.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; line.AddChild(catName);
            CardButton b = new(line) { Selected = category == Category };
            // Changing category clears the preview id, so the new category opens on its worn item.
            b.Clicked += () => { Category = category; _previewId = null; Reopen(); };
            cats.AddChild(b);
        }
        cats.AddChild(Ui.Spacer(0, 10));
        HBoxContainer budget = Ui.HBox(6);
        budget.AddChild(new Glyph(GlyphKind.Crown, Ui.Gold) { CustomMinimumSize = new Vector2(20, 20), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        budget.AddChild(Ui.Label($"{Profile.Couronnes} Couronnes", 16, color: Ui.Gold));
        cats.AddChild(budget);
        cats.AddChild(Ui.Label($"Les Couronnes servent uniquement aux cosmétiques. On en gagne {GameContent.Current.CosmeticRules.CrownsPerVictory} "
                               + "par raid réussi. Le prototype n'a pas de boutique en argent réel.", 11, color: Ui.Muted, wrap: true));

        ScrollContainer scroll = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        row.AddChild(scroll);
        VBoxContainer items = Ui.VBox(10); items.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; scroll.AddChild(items);
        items.AddChild(Ui.Title(Cosmetics.CategoryName(Category), 16, color: Ui.Gold));
        GridContainer grid = new() { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 10); grid.AddThemeConstantOverride("v_separation", 10);
        items.AddChild(grid);
        // On the architect side with no Draft, worn stays null, so no card is marked as worn here,
        // although the left column looks the item up in a blank CastleData.
        CosmeticDef worn = Raider ? Worn(Category) : Profile.Draft == null ? null : Worn(Category);
        foreach (CosmeticDef def in GameContent.Current.CosmeticList.Where(c => c.Category == Category))
            grid.AddChild(ItemCard(def, def.Id == worn?.Id));
        _status = Ui.Label("", 13, color: Ui.Gold, wrap: true); items.AddChild(_status);

        // Côté droit : l'aperçu en jeu et explication de l'objet visé.
        VBoxContainer preview = Ui.VBox(8);
        PanelContainer panel = Ui.PanelBox(preview, 12);
        panel.CustomMinimumSize = new Vector2(350, 0);
        row.AddChild(panel);
        preview.AddChild(Ui.Title("Aperçu", 12, color: Ui.Muted));
        _preview = new CastleSkinPreview(Profile.Draft ?? CastleLibrary.StarterDraft(Profile.Name),
            new Vector2(326, 300)) { Entrance = Category is "depart" or "porte-entree", StartTile = Raider ? null : Cosmetics.WornByRaider(new PlayerProfile(), "depart") };
        _preview.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        // The raider side replaces that start tile with its own worn one.
        if (Raider) _preview.StartTile = Worn("depart");
        preview.AddChild(_preview);
        _previewTitle = Ui.Title("", 13, color: Ui.Gold); preview.AddChild(_previewTitle);
        _previewText = Ui.Label("", 12, color: Ui.Muted, wrap: true); preview.AddChild(_previewText);
        // A null or unknown preview id falls back to the worn item, which may itself be null and
        // then leaves the title and text empty.
        ShowPreview(_previewId != null && GameContent.Current.Cosmetics.TryGetValue(_previewId, out CosmeticDef previewed) ? previewed : worn);
    }

    private Control ItemCard(CosmeticDef def, bool worn)
    {
        bool owned = Cosmetics.Owns(Profile, def);
        VBoxContainer line = Ui.VBox(4);
        line.CustomMinimumSize = new Vector2(150, 0);
        line.AddChild(new CosmeticSwatch(def, new Vector2(150, 80)));
        Label name = Ui.Label(def.Name, 13, color: Ui.Text); name.HorizontalAlignment = HorizontalAlignment.Center; line.AddChild(name);
        // Worn wins over owned, and owned wins over the price; an owned item with price 0 reads
        // Offert.
        Label price = Ui.Label(worn ? "Porté" : owned ? (def.Price == 0 ? "Offert" : "Possédé") : $"{def.Price} Couronnes",
            12, color: worn ? Ui.Good : owned ? Ui.Muted : Ui.Gold); price.HorizontalAlignment = HorizontalAlignment.Center; line.AddChild(price);
        Button button;
        if (worn) { button = Ui.Button("Porté", () => { }, 12); button.Disabled = true; }
        else if (owned) button = Ui.Button("Porter", () => Equip(def), 12);
        else
        {
            button = Ui.PrimaryButton("Acheter", () => Buy(def), 12);
            // For a price of 50 with 30 Couronnes, the button is disabled and the tooltip reads Il
            // manque 20 Couronnes.
            button.Disabled = Profile.Couronnes < def.Price;
            button.TooltipText = button.Disabled ? $"Il manque {def.Price - Profile.Couronnes} Couronnes." : "";
        }
        line.AddChild(button);
        // Highlighted when it is the previewed item, or when nothing is previewed and it is the
        // worn one.
        CardButton card = new(line) { Selected = def.Id == _previewId || (_previewId == null && worn), TooltipText = def.Description };
        // Clicking the card itself only retargets the preview; nothing is bought, worn or saved.
        card.Clicked += () => { _previewId = def.Id; ShowPreview(def); };
        return card;
    }

    private void ShowPreview(CosmeticDef def)
    {
        _preview.TryOn = def;
        // Only a start-tile item replaces StartTile; other categories keep the tile set in
        // BuildBody.
        if (def?.Category == "depart") _preview.StartTile = def;
        _preview.QueueRedraw();
        _previewTitle.Text = def?.Name ?? "";
        // Unowned items get an extra line with their price.
        _previewText.Text = def == null ? "" :
            def.Description + (Cosmetics.Owns(Profile, def) ? "" : $"\nAperçu : {def.Price} Couronnes pour l'acheter.");
    }

    private void Buy(CosmeticDef def)
    {
        // Sends the purchase and the wear command in one Session.Do call, so a bought item is worn
        // at once; a non-null return is the error text.
        string error = MainNode.Session.Do(ProfileCommand.Of("cosmetique-acheter", 0, def.Id),
            ProfileCommand.Of("cosmetique-porter", 0, def.Id));
        // On failure the screen is not rebuilt and only the status label changes.
        if (error != null) { _status.Text = "Achat impossible : " + error + "."; return; }
        // Keeps the bought item in preview across the rebuild.
        _previewId = def.Id; Reopen();
    }

    private void Equip(CosmeticDef def)
    {
        string error = MainNode.Session.Do(ProfileCommand.Of("cosmetique-porter", 0, def.Id));
        if (error != null) { _status.Text = "Impossible : " + error + "."; return; }
        // Keeps the newly worn item in preview across the rebuild.
        _previewId = def.Id; Reopen();
    }

    private void Reopen()
    {
        // Saves before rebuilding, so every successful change is written out.
        MainNode.Session.Save();
        // Deferred so the rebuild runs after the current click handler returns, reopening on this
        // side's tab.
        Callable.From(() => Open(MainNode, Raider ? MenuTab.RaiderCosmetics : MenuTab.Cosmetics)).CallDeferred();
    }
}
