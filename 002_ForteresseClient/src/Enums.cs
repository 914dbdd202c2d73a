/*
 * The client's small enums, gathered in one file: the connection outcome and session mode, the
 * two sides of the game, the menu tabs and the screens a raid returns to, the raid purpose, the
 * remappable actions and keyboard families, the glyph kinds and the architect's palette groups
 * and tools. Where the order matters (GameAction, the defaults), it is said beside the enum.
 */
namespace Forteresse.Client;

/// <summary>Issue de la connexion au démarrage (ServerLink.ConnectAsync), lue par Main.Connect.</summary>
public enum ConnectOutcome
{
    /// <summary>Serveur injoignable : monde solo si une fin de service est annoncée, sinon maintenance.</summary>
    Unreachable,
    /// <summary>Client refusé par le serveur et mise à jour impossible.</summary>
    Incompatible,
    /// <summary>Mise à jour appliquée : le jeu se relance.</summary>
    Updated,
    /// <summary>Aucun compte connu sur cet ordinateur : il faut en créer un.</summary>
    NewPlayer,
    /// <summary>Compte connu mais sans jeton valable : il faut se reconnecter.</summary>
    SignedOut,
    Connected,
}

/// <summary>Mode de la session ; Starting (par défaut) n'enregistre rien.</summary>
public enum SessionMode
{
    Starting,
    Solo,
    Live,
}

/// <summary>Côté du jeu d'un onglet ; None pour l'accueil, qui n'appartient à aucun des deux.</summary>
public enum GameSide
{
    None,
    Raider,
    Architect,
}

/// <summary>Onglets de la barre de navigation (ShellScreen.Tabs, ShellScreen.Open).</summary>
public enum MenuTab
{
    Home,
    Pillage,
    RaiderCampaign,
    Heroes,
    Inventory,
    HeroTalents,
    RaiderCosmetics,
    Friends,
    Builder,
    ArchitectCampaign,
    Workshop,
    CastleTalents,
    Domain,
    Cosmetics,
}

/// <summary>L'écran où revient un raid (Main.BackFromRaid) ; Menu par défaut.</summary>
public enum Screen
{
    Menu,
    RaidSelect,
    RaiderCampaign,
    Architect,
}

/// <summary>Pourquoi un raid est lancé : un test ne rapporte rien, une attaque est récompensée.</summary>
public enum RaidPurpose
{
    Test,
    Attack,
}

/// <summary>Actions remappables, dans l'ordre d'affichage ; les sorts sont consécutifs à partir de 6
/// (Settings.SpellAction).</summary>
public enum GameAction
{
    MoveUp,
    MoveDown,
    MoveLeft,
    MoveRight,
    Attack,
    Dodge,
    Spell1,
    Spell2,
    Spell3,
    Spell4,
    Potion,
}

/// <summary>Famille de clavier, pour les lettres par défaut ; QWERTY par défaut.</summary>
public enum KeyboardFamily
{
    Qwerty,
    Azerty,
    Qwertz,
    Other,
}

/// <summary>Icônes vectorielles de Glyph.Paint.</summary>
public enum GlyphKind
{
    Swords,
    Tower,
    Helmet,
    Head,
    Bag,
    Tree,
    Hammer,
    Shard,
    Weapon,
    Chest,
    Hands,
    Feet,
    Amulet,
    Ring,
    Lock,
    Crown,
}

/// <summary>Onglets de la palette de l'architecte ; Rooms ne pose aucun élément, on y choisit les salles.</summary>
public enum PaletteGroup
{
    Rooms,
    Monsters,
    Traps,
    Buildings,
    Tools,
}

/// <summary>Outil de l'architecte ; Place (par défaut) pose l'élément choisi.</summary>
public enum EditorTool
{
    Place,
    Erase,
    Rotate,
}
