namespace Forteresse.Simulation.Content;

/// <summary>Définition d'un élément du catalogue : nature, nom, description, catégorie, coût et niveau de déblocage.</summary>
public sealed record ElementDef(
    ElementKind Kind, string Name, string Description, ElementCategory Category,
    int Cost, bool BlocksMovement, bool Rotatable, int UnlockLevel = 1);
