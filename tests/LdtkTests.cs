/*
 * Checks the LDtk import. The first test inspects the levels a started game builds: their tile
 * layers, entities, the links between entities, and neighbours. The second reads the world file
 * directly and breaks one piece of the Cave level's data in each case. It then imports that level
 * into a fresh node to see which exception, message or printed output results.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using MailPlatformer.platformer.Entities;
using MailPlatformer.platformer.Ldtk;
using Xunit;

namespace MailPlatformer.tests;

public class LdtkTests
{
    static NLdtkWorld World(MailPlatformer.example.Game game) => game.Manager.GetNode<NLdtkWorld>("Platformer/World");

    [Fact]
    public void Import_BuildsTileLayersEntitiesReferencesAndNeighbours()
    {
        var game = TestGame.Start();
        var levels = World(game).levels;
        Assert.Equal(["MainSpawn", "Cave", "Summit"], levels.Select(l => l.LevelName));
        var (main, cave) = (levels[0], levels[1]);

        // The falling tiles get a second pass of the Tiles layer holding only them.
        Assert.Equal(["Tiles", "Tiles", "Decor", "Ground"], main.Layers.Select(l => l.Name.ToString()));
        var falling = main.Layers[1];
        // A size of 3 from x 21 covers columns 21 to 23 of row 10; the next lines check that the
        // first Tiles pass leaves (21, 10) empty but keeps (16, 10).
        Assert.Equal(new Rect2I(new Vector2I(21, 10), new Vector2I(3, 1)), falling.GetUsedRect());
        Assert.Equal(-1, main.Layers[0].GetCellSourceId(new Vector2I(21, 10)));
        Assert.Equal(0, main.Layers[0].GetCellSourceId(new Vector2I(16, 10)));

        var decor = cave.Layers.Single(l => l.Name == "Decor");
        Assert.Equal(0.5f, decor.Modulate.A);
        Assert.Equal(new Vector2(0, 2), decor.Position);
        // 3 << 12 (12288) sets both Godot flip bits of the alternative-tile id, horizontal and
        // vertical, on alternative 0.
        Assert.Equal(3 << 12, decor.GetCellAlternativeTile(new Vector2I(4, 14)));
        Assert.Equal(0, cave.Layers.Single(l => l.Name == "Ground").GetCellSourceId(new Vector2I(0, 13)));

        var anomaly = cave.GetChildrenRecursive<Anomaly>().Single();
        var markers = cave.GetChildrenRecursive<PathMarker>();
        Assert.Same(markers[0], anomaly.firstPath);
        // The third marker's next points back to the first, so the path closes into a loop.
        Assert.Same(markers[0], markers[2].next);
        Assert.Equal(new Vector2(832, 96), anomaly.GlobalPosition);
        Assert.Equal([Vector2.Up, Vector2.Left, Vector2.Right], cave.GetChildrenRecursive<Crusher>().Select(c => c.crusherDirection));
        Assert.Equal(["ajami"], cave.GetChildrenRecursive<NPC>().Select(n => n.Name));
        Assert.Equal([main, levels[2]], cave.Neighbors);
        Assert.Equal("cave", cave.background);

        var zone = main.GetChildrenRecursive<CameraZone>().Single();
        Assert.Equal(1.5f, zone.target.zoom);
        Assert.Equal(new Vector2(80, 96), zone.size);
        Assert.Equal("Hold jump to jump higher", main.GetNode<Label>("Note/Label").Text);
        Assert.Equal(new Vector2(32, 48), main.GetChildrenRecursive<Checkpoint>().Single().size);
    }

    /// <summary>
    /// Reads and parses the world file again on each call, so every case below starts from
    /// unmodified data; Levels[1] is Cave, as the first test's level order shows.
    /// </summary>
    static (Level level, Definitions defs) LoadCave()
    {
        var text = File.ReadAllText(ProjectSettings.GlobalizePath(NLdtkWorld.worldPath));
        var world = JsonSerializer.Deserialize<LdtkWorld>(text, Converter.Settings);
        return (world.Levels[1], world.Defs);
    }

    static FieldInstance Field(EntityInstance entity, string name) => entity.FieldInstances.Single(f => f.Identifier == name);

    static EntityInstance Entity(Level level, string iid) =>
        level.LayerInstances.SelectMany(l => l.EntityInstances).Single(e => e.Iid == iid);

    /// <summary>
    /// Adds the level node to the tree before Initialize runs and returns what Initialize throws,
    /// or null when it completes.
    /// </summary>
    static Exception Import(MailPlatformer.example.Game game, Level level, Definitions defs)
    {
        var node = new NLdtkLevel();
        game.Tree.Root.AddChild(node);
        return Record.Exception(() => node.Initialize(level, defs));
    }

    [Fact]
    public void Import_FailsOnBadDataAsTheCodeSays()
    {
        var game = TestGame.Start();

        var (level, defs) = LoadCave();
        level.FieldInstances = [];
        Assert.IsType<InvalidOperationException>(Import(game, level, defs));

        (level, defs) = LoadCave();
        level.FieldInstances.Single(f => f.Identifier == "bg").Value = JsonDocument.Parse("null").RootElement;
        Assert.Contains("No background set for level Cave", Import(game, level, defs).Message);

        (level, defs) = LoadCave();
        Field(Entity(level, "anomaly-1"), "easing").Value = JsonDocument.Parse("\"Bouncy\"").RootElement;
        Assert.IsType<ArgumentOutOfRangeException>(Import(game, level, defs));

        (level, defs) = LoadCave();
        Field(Entity(level, "p3"), "next").Value = JsonDocument.Parse("{\"entityIid\":\"gone\"}").RootElement;
        Assert.IsType<InvalidOperationException>(Import(game, level, defs));

        (level, defs) = LoadCave();
        Entity(level, "spawn-cave").Identifier = "Teapot";
        // An unknown entity identifier does not throw: Import returns null and the import only
        // prints the message.
        string output = TestGame.Output(() => Assert.Null(Import(game, level, defs)));
        Assert.Contains("Unable to resolve entity with identifier Teapot", output);
    }
}
