/*
 * The built-in content and the castle rules on it: the embedded load and an override folder, the
 * starter draft and the library castles, design validation, placement and reachability, room
 * orientation, and the castle's talents, engravings and customization.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Xunit;

namespace Forteresse.Simulation.Tests;

public class ContentAndCastleTests
{
    [Fact]
    public void EmbeddedContentLoadsAndAnOverrideFolderReplacesAFile()
    {
        var embedded = ContentLoader.Load();
        Assert.Empty(embedded.Errors);
        Assert.True(GameContent.Current.Library.Count >= 2);

        var dir = Directory.CreateTempSubdirectory("contenu-").FullName;
        File.WriteAllText(Path.Combine(dir, "manifeste.json"), "{ \"version\": \"9.9.9\" }");
        var replaced = ContentLoader.Load(dir);
        Assert.True(replaced.Success, string.Join(" | ", replaced.Errors));
        Assert.Equal("9.9.9", replaced.Content!.Version);
        Assert.Contains("manifeste.json", replaced.OverriddenFiles);

        // A room or an effect copied under another file name repeats an id: reported, not thrown.
        foreach (var copied in new[] { "salles/salle.json", "effets/glu.json" })
        {
            Directory.CreateDirectory(Path.Combine(dir, Path.GetDirectoryName(copied)!));
            var copy = Path.Combine(dir, copied.Replace(".json", "-copie.json"));
            File.WriteAllText(copy, embedded.Content!.Files[copied]);
            Assert.Contains(ContentLoader.Load(dir).Errors, e => e.Contains("existe déjà"));
            File.Delete(copy);
        }

        // A broken file is reported, and the load gives no usable content.
        Directory.CreateDirectory(Path.Combine(dir, "regles"));
        File.WriteAllText(Path.Combine(dir, "regles", "raid.json"), "{ \"inconnu\": 1 }");
        Assert.False(ContentLoader.Load(dir).Success);
    }

    [Fact]
    public void StarterDraftAndLibraryCastlesPassTheRules()
    {
        var draft = CastleLibrary.StarterDraft("Ana");
        Assert.Equal("Ana", draft.Author);
        Assert.Empty(CastleRules.Validate(draft));
        foreach (var library in CastleLibrary.All)
        {
            Assert.Empty(CastleRules.Validate(library.Castle));
            Assert.True(CastleRules.IsTraversable(library.Castle));
        }
        // Read back from its JSON, a castle is the same castle.
        var castle = CastleLibrary.All[1].Castle;
        Assert.Equal(castle.ToJson(), CastleData.FromJson(castle.ToJson()).ToJson());
    }

    [Fact]
    public void ValidationFindsOverBudgetAndRefusedPlacements()
    {
        var castle = CastleLibrary.All[0].Castle.Clone();
        // Outside the room's floor nothing can be placed.
        var monster = ContentDb.Elements.Values.First(d => d.Category == ElementCategory.Monster && d.Kind != ElementKind.MiniBoss).Kind;
        Assert.NotNull(CastleRules.CanPlace(castle, 0, monster, new FixVec2(Fix.FromInt(40), Fix.Zero)));
        Assert.Null(CastleRules.CanPlace(castle, 0, monster, FixVec2.Zero));
        // Far past the budget, the validation says so.
        var tooMany = castle.Rooms[0].Elements[0];
        for (int i = 0; i < 200; i++) castle.Rooms[0].Elements.Add(tooMany.Clone());
        Assert.NotEmpty(CastleRules.Validate(castle));
        // A mini-boss is refused in the first room, which holds no production building.
        Assert.NotNull(CastleRules.SpecialIssue(castle, 0, ElementKind.MiniBoss, GameContent.Current.MiniBosses.Keys.First(), placing: true));
    }

    [Fact]
    public void OrientationKeepsTheCastleReachable()
    {
        var castle = CastleLibrary.All[1].Castle.Clone();
        // Turning the exit room away from its neighbour breaks the path; Orient finds a turn again.
        int exit = castle.ExitRoomIndex;
        for (int turn = 0; turn < 6 && CastleRules.IsTraversable(castle); turn++) castle.Rooms[exit].Rotation = (castle.Rooms[exit].Rotation + 1) % 6;
        Assert.False(CastleRules.IsTraversable(castle));
        CastleOrientation.Orient(castle, exit);
        Assert.True(CastleRules.IsTraversable(castle));
    }

    [Fact]
    public void TalentsEngravingsAndCustomizationChangeTheCastleModifiers()
    {
        var castle = CastleLibrary.All[0].Castle.Clone();
        var talents = GameContent.Current.CastleTalents;
        var first = talents.Talents.First(t => t.Requires.Count == 0);
        var second = talents.Talents.First(t => t.Requires.Contains(first.Id));
        Assert.NotNull(CastleModifiers.CanLearn(castle, second.Id));       // its prerequisite is missing
        Assert.Null(CastleModifiers.CanLearn(castle, first.Id));
        castle.Talents.Add(first.Id);
        var monster = castle.Rooms[0].Elements.First(e => ContentDb.CategoryOf(e.Kind) == ElementCategory.Monster).Kind;
        Assert.False(CastleModifiers.ForElement(castle, 0, monster).IsEmpty);

        // Customization options are gated by the castle's level.
        var target = GameContent.Current.Customizations[ElementIds.Of(monster)];
        var option = target.Branches[0].Options[0];
        Assert.NotNull(CastleModifiers.ToggleOption(castle, ElementIds.Of(monster), option.Id));
        castle.Level = option.RequiredLevel;
        Assert.Null(CastleModifiers.ToggleOption(castle, ElementIds.Of(monster), option.Id));
        Assert.Contains(option.Id, castle.Customization[ElementIds.Of(monster)]);

        // Engravings need stones; an unknown talent is dropped when a save is read.
        var engraving = GameContent.Current.CastleEncrage.Talents[0].Id;
        Assert.NotNull(CastleModifiers.CanLearnEncrage(castle, 0, engraving));
        castle.Talents.Add("talent-disparu");
        Assert.True(CastleModifiers.DropUnknown(castle, 0));
        Assert.DoesNotContain("talent-disparu", castle.Talents);
    }
}
