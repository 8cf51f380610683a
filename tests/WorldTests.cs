/*
 * Checks the world around the player: moving between levels, camera zones, deaths and respawns,
 * moving hazards, crushers and falling tiles. It also covers the intro title, hot reload of the
 * level file, animation and sound, and parallax backgrounds. Level finds a loaded level by name,
 * so tests can inspect levels the player is not in. Some tests call the building blocks directly,
 * running PathMarker.ResolvePath on bare nodes and FallingTileHandler on a throwaway tile layer
 * with timers stepped by hand. The rest teleport the player, run frames and compare positions,
 * animation names and process modes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using MailPlatformer.example;
using MailPlatformer.platformer;
using MailPlatformer.platformer.Entities;
using MailPlatformer.platformer.Ldtk;
using Xunit;

namespace MailPlatformer.tests;

public class WorldTests
{
    /// <summary>
    /// Single throws when the name is missing or appears twice.
    /// </summary>
    static NLdtkLevel Level(Game game, string name) =>
        game.Manager.GetNode<NLdtkWorld>("Platformer/World").levels.Single(l => l.LevelName == name);

    [Fact]
    public void LevelToLevel_CrossingIntoANeighbourEntersIt()
    {
        var game = TestGame.Start();
        // From x 470, 20 frames of running right cross into the Cave, and 40 more let the camera
        // follow.
        game.Teleport(470, 207);
        game.Hold("right", 20);
        game.Frames(40);

        Assert.Equal("Cave", game.Manager.CurrentLevel.LevelName);
        // Only the current level runs, and the level left behind is disabled.
        Assert.Equal(Node.ProcessModeEnum.Disabled, Level(game, "MainSpawn").ProcessMode);
        Assert.Equal(Node.ProcessModeEnum.Inherit, Level(game, "Cave").ProcessMode);
        Assert.Contains("background: cave", game.Show());
        Assert.True(game.Manager.Camera.GlobalPosition.X >= 639);
    }

    [Fact]
    public void CameraZone_BlendsToItsTargetAndZoomAndBack()
    {
        var game = TestGame.Start();
        // At x 270 the player is in a camera zone, and 150 frames later the camera has blended to
        // its target at zoom 3.
        game.Teleport(270, 207);
        game.Frames(150);
        Assert.True(game.Manager.Camera.GlobalPosition.DistanceTo(new Vector2(280, 120)) < 0.5f);
        Assert.Equal(new Vector2(3, 3), game.Manager.Camera.Zoom);

        // Outside the zone, zoom 2 and camera y 150 come back.
        game.Teleport(400, 207);
        game.Frames(150);
        Assert.Equal(new Vector2(2, 2), game.Manager.Camera.Zoom);
        Assert.Equal(150, game.Manager.Camera.GlobalPosition.Y, 1);
    }

    [Fact]
    public void Death_OnSpikesPlaysItsAnimationFadesAndRespawnsAtTheLastGroundedCheckpoint()
    {
        var game = TestGame.Start();
        // The player drops at x 700, settles, then walks right onto spikes.
        game.Teleport(700, 150);
        game.Frames(30);
        var output = TestGame.Output(() => game.Hold("right", 30));
        Assert.Contains("Killed by Tiles", output);
        var player = game.Player();
        Assert.False(player.IsAlive);
        Assert.Equal("die", player.GetNode<AnimatedSprite2D>("Sprite").Animation.ToString());
        Assert.True(player.GetNode<AudioStreamPlayer>("Audio/loss").Playing);
        var fade = game.Manager.GetNode<Control>("FullscreenFade");
        // Steps until the fade is fully opaque, giving up after 60 frames.
        for (int i = 0; i < 60 && fade.SelfModulate.A < 1; i++)
        {
            game.Frames(1);
        }
        Assert.Equal(1, fade.SelfModulate.A);

        // Forty frames later the player is alive again on the ground between x 700 and 751, and
        // the fade is clear.
        game.Frames(40);
        Assert.True(player.IsAlive);
        Assert.Equal(0, game.Manager.GetNode<Control>("FullscreenFade").SelfModulate.A);
        Assert.InRange(player.GlobalPosition.X, 700, 751);
        Assert.Equal(208, player.GlobalPosition.Y, 1);
    }

    [Fact]
    public void Anomaly_KillsOnTouchAndFollowsItsMarkersInALoopWhileThePlayerIsInItsLevel()
    {
        var game = TestGame.Start();
        var anomaly = Level(game, "Cave").GetChildrenRecursive<Anomaly>().Single();
        // While the player is elsewhere, the anomaly stays at its start, (832, 96).
        game.Frames(60);
        Assert.Equal(new Vector2(832, 96), anomaly.GlobalPosition);

        // Entering its level starts it moving, and nine seconds of positions are recorded.
        game.Teleport(500, 207);
        var seen = new List<Vector2>();
        for (int i = 0; i < 60 * 9; i++)
        {
            game.Frames(1);
            seen.Add(anomaly.GlobalPosition);
        }
        Assert.Contains(new Vector2(896, 96), seen);
        Assert.Contains(new Vector2(896, 160), seen);
        Assert.Contains(new Vector2(832, 160), seen);
        // After the loop's last marker it goes back to the first marker, never to its start.
        Assert.DoesNotContain(new Vector2(832, 96), seen.Skip(30));
        Assert.True(seen.Count(p => p == new Vector2(896, 96)) > 10);

        // Placing the player 7 pixels below the anomaly kills it within one frame. Both captures
        // are joined because the kill message can print in either.
        string output = TestGame.Output(() => game.Player().GlobalPosition = anomaly.GlobalPosition + new Vector2(0, 7));
        output += TestGame.Output(() => game.Frames(1));
        Assert.Contains("Killed by Hazard", output);

        game.Frames(60);
        // After the player leaves for x 400, the anomaly stops where it is.
        game.Teleport(400, 207);
        var stopped = anomaly.GlobalPosition;
        game.Frames(30);
        Assert.Equal(stopped, anomaly.GlobalPosition);
    }

    [Fact]
    public void PathMarkers_ResolveALoopBackToTheFirstRepeatedMarker()
    {
        // With a→b→c→b, resolving from a lists each marker once. The repeat of b ends the list, so
        // c's next is b's index 1 and the others hold -1.
        var (a, b, c) = (new PathMarker(), new PathMarker(), new PathMarker());
        (a.next, b.next, c.next) = (b, c, b);
        var path = new List<Anomaly.PathElement>();
        a.ResolvePath(path);
        Assert.Equal([a, b, c], path.Select(p => p.node));
        Assert.Equal([-1, -1, 1], path.Select(p => p.next));

        // A marker leading to an anomaly ends the path with the anomaly itself, using its
        // firstPathTravelTime.
        var anomaly = new Anomaly { firstPathTravelTime = 2 };
        var end = new PathMarker { nextAnomaly = anomaly };
        path.Clear();
        end.ResolvePath(path);
        Assert.Equal([end, (Node)anomaly], path.Select(p => p.node));
        Assert.Equal(2, path[1].travelTime);
    }

    [Fact]
    public void Crusher_FiresOnLandingLaunchesThePlayerAndResetsAfterASecond()
    {
        var game = TestGame.Start();
        var crushers = Level(game, "Cave").GetChildrenRecursive<Crusher>();
        var sprite = crushers[0].GetNode<AnimatedSprite2D>("AnimatedSprite2D");
        game.Teleport(500, 207);

        var output = TestGame.Output(() =>
        {
            // Drops the player onto the crusher and steps until it is launched faster than 300 up,
            // for at most 20 frames.
            game.Player().GlobalPosition = new Vector2(592, 200);
            for (int i = 0; i < 20 && game.Player().Velocity.Y > -300; i++)
            {
                game.Frames(1);
            }
        });
        Assert.Contains("Activate crusher", output);
        // The launch is 300 to 380 upward and plays the activate_u animation.
        Assert.InRange(game.Player().Velocity.Y, -380, -300);
        Assert.Equal("activate_u", sprite.Animation.ToString());
        // Sixty-five frames later, just over a second, the crusher plays deactivate_u.
        game.Frames(65);
        Assert.Equal("deactivate_u", sprite.Animation.ToString());

        // Touching the crusher at (640, 200) throws the player left at more than 200.
        game.Teleport(640, 200);
        Assert.True(game.Player().Velocity.X < -200);
    }

    [Fact]
    public void FallingTiles_ShakeFallRespawnAfterThreeSecondsAndReArmOnEnteringTheLevel()
    {
        var game = TestGame.Start();
        // Layers[1] holds the tiles that fall, and the checked cell is watched for fading and
        // returning.
        var layer = Level(game, "MainSpawn").Layers[1];
        var cell = new Vector2I(22, 10);
        game.Teleport(360, 159);
        Assert.Equal(160, game.Player().GlobalPosition.Y, 1);
        // An Expire child is on the layer while the tiles are set to fall.
        Assert.Contains(layer.GetChildren(), n => n is Expire);

        // Fifty frames later the tiles are gone, the player is back on the floor at 208 and the
        // cell is partly transparent.
        game.Frames(50);
        Assert.Equal(208, game.Player().GlobalPosition.Y, 1);
        Assert.True(layer.GetEffectiveTileData(cell).Modulate.A < 1);

        // After three seconds the tile is opaque again, the Expire node is gone and the tile holds
        // the player.
        game.Frames(60 * 3);
        Assert.Equal(1, layer.GetEffectiveTileData(cell).Modulate.A);
        Assert.DoesNotContain(layer.GetChildren(), n => n is Expire);
        game.Teleport(360, 159);
        Assert.Equal(160, game.Player().GlobalPosition.Y, 1);
        game.Frames(30);

        // Leaving for the Cave and coming back restores the tiles at once.
        game.Teleport(490, 207);
        game.Teleport(470, 207);
        game.Teleport(360, 150);
        Assert.Equal(160, game.Player().GlobalPosition.Y, 1);
    }

    [Fact]
    public void FallingTileHandler_StatesRunSpawnedFallingRespawningPreSpawnedSpawned()
    {
        var game = TestGame.Start();
        // On a bare layer, atlas tile (1, 0) behaves as a falling tile and (0, 0) as plain ground.
        var layer = new TileMapLayer { TileSet = GD.Load<TileSet>("res://level/tilesets/tileset.tres") };
        game.Tree.Root.AddChild(layer);
        var (falling, ground) = (new Vector2I(0, 0), new Vector2I(1, 0));
        layer.SetCell(falling, 0, new Vector2I(1, 0));
        layer.SetCell(ground, 0, new Vector2I(0, 0));
        var handler = new FallingTileHandler();
        handler.Initialize(layer);

        Assert.Equal(FallingTileHandler.State.None, handler.GetTileState(ground));
        // Ground tiles are ignored, and a repeat SetTileFalling on the same tile adds no second
        // child.
        handler.SetTileFalling(ground);
        Assert.Empty(handler.ChangingTiles);
        handler.SetTileFalling(falling);
        handler.SetTileFalling(falling);
        Assert.Equal(FallingTileHandler.State.Falling, handler.GetTileState(falling));
        Assert.Single(layer.GetChildren());

        // Half of FALL_TIME puts the timer at 0.5, and the other half moves the tile to
        // Respawning.
        handler.UpdateFallingTiles(FallingTileHandler.FALL_TIME / 2);
        Assert.Equal(0.5f, handler.GetTileTimer(falling));
        handler.UpdateFallingTiles(FallingTileHandler.FALL_TIME / 2);
        Assert.Equal(FallingTileHandler.State.Respawning, handler.GetTileState(falling));
        // After RESPAWN_TIME the tile is PreSpawned and listed as changing. The next update, even
        // with 0 seconds, makes it Spawned and empties the list.
        handler.UpdateFallingTiles(FallingTileHandler.RESPAWN_TIME);
        Assert.Equal(FallingTileHandler.State.PreSpawned, handler.GetTileState(falling));
        Assert.Contains(falling, handler.ChangingTiles);
        handler.UpdateFallingTiles(0);
        Assert.Equal(FallingTileHandler.State.Spawned, handler.GetTileState(falling));
        Assert.Empty(handler.ChangingTiles);

        handler.SetTileFalling(falling);
        // ResetTiles puts a falling tile straight back to PreSpawned with its timer at 1.
        handler.ResetTiles();
        Assert.Equal(FallingTileHandler.State.PreSpawned, handler.GetTileState(falling));
        Assert.Equal(1f, handler.GetTileTimer(falling));
    }

    [Fact]
    public void Intro_SlowsTimeShowsTheTitleAndReturnsToPlay()
    {
        var game = TestGame.Start();
        // Moving to Summit and standing at x 1070 starts the intro. Time slows to 0.03 and the
        // title fades in.
        game.Manager.MovePlayerToLevel("Summit");
        game.Frames(20);
        game.Teleport(1070, 207);
        game.Frames(60);
        var intro = game.Manager.GetNode<Control>("IntroContainer");
        Assert.True(intro.Visible);
        Assert.Equal(0.03, Engine.TimeScale, 3);
        game.Frames(60);
        Assert.True(intro.GetNode<Label>("Label").Modulate.A > 0.9f);

        // Five seconds of frames later, the intro hides and normal time returns.
        game.Frames(60 * 5);
        Assert.False(intro.Visible);
        Assert.Equal(1, Engine.TimeScale);
    }

    [Fact]
    public void HotReload_WithTheEditorFeatureSavingTheLevelRebuildsTheWorld()
    {
        // Started with the editor flag, the world watches its level file.
        var game = TestGame.Start(editor: true);
        var before = Level(game, "MainSpawn");
        string output = TestGame.Output(() =>
        {
            // Touching the file's write time triggers a reload. Sleep gives the watcher real time
            // between frames, for up to 50 tries.
            File.SetLastWriteTimeUtc(ProjectSettings.GlobalizePath(NLdtkWorld.worldPath), System.DateTime.UtcNow);
            for (int i = 0; i < 50 && Level(game, "MainSpawn") == before; i++)
            {
                Thread.Sleep(20);
                game.Frames(1);
            }
        });
        Assert.Contains("Level changed! Reloading", output);
        // The level is rebuilt as a new node and the old one leaves the tree. The current level
        // points at the new one, and the player stays alive.
        Assert.NotSame(before, Level(game, "MainSpawn"));
        Assert.False(before.IsInsideTree());
        Assert.Same(Level(game, "MainSpawn"), game.Manager.CurrentLevel);
        Assert.True(game.Player().IsAlive);

        // A game started without the editor flag prints no watching message.
        Assert.DoesNotContain("Watching", TestGame.Output(() => TestGame.Start()));
    }

    [Fact]
    public void AnimationAndSound_FollowTheMovementState()
    {
        var game = TestGame.Start();
        var sprite = game.Player().GetNode<AnimatedSprite2D>("Sprite");
        var audio = game.Player().GetNode("Audio");
        // Standing still shows idle, and running switches to run with step sounds.
        Assert.Equal("idle", sprite.Animation.ToString());
        game.Action("right", true);
        game.Frames(30);
        Assert.Equal("run", sprite.Animation.ToString());
        Assert.True(audio.GetNode<AudioStreamPlayer>("step").Playing);
        game.Action("right", false);
        game.Frames(20);

        game.Tap("jump");
        game.Frames(1);
        Assert.Equal("jump_n", sprite.Animation.ToString());
        Assert.True(audio.GetNode<AudioStreamPlayer>("jump").Playing);
        // Fifty frames after the jump, the landing brings back idle and plays the landing sound.
        game.Frames(50);
        Assert.Equal("idle", sprite.Animation.ToString());
        Assert.True(audio.GetNode<AudioStreamPlayer>("jump_land").Playing);

        game.Tap("dash");
        game.Frames(1);
        Assert.Equal("dash", sprite.Animation.ToString());
        Assert.True(audio.GetNode<AudioStreamPlayer>("dash").Playing);
    }

    [Fact]
    public void Parallax_BackgroundSpritesFillTheViewAndGetTheirParameters()
    {
        var game = TestGame.Start();
        // The sky background has a far sprite at scale 1 and a near one at scale 2.
        var background = game.Manager.Camera.GetNode("BackgroundController/sky");
        var far = background.GetNode<Sprite2D>("Far");
        var near = background.GetNode<Sprite2D>("Near");
        Assert.Equal(new Vector2(1, 1), far.Scale);
        Assert.Equal(new Vector2(2, 2), near.Scale);
        var material = (ShaderMaterial)far.Material;
        Assert.Equal(new Vector2(1, 1), material.GetShaderParameter("spriteScale").As<Vector2>());
        // parallaxPos is the camera position moved up by 120.
        Assert.Equal(game.Manager.Camera.GlobalPosition - new Vector2(0, 120), material.GetShaderParameter("parallaxPos").As<Vector2>());
    }
}
