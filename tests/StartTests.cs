/*
 * Checks how a fresh game places the player and its camera, how a spawn is chosen when entering a
 * level, the two-press restart, and the camera's SmoothDamp easing. The spawn tests flip enabled
 * flags on the level's spawn nodes and re-enter the level to see which spawn wins. SmoothDamp is
 * called directly, carrying the velocity by reference between calls.
 */
using System;
using Godot;
using MailPlatformer.example;
using MailPlatformer.platformer;
using MailPlatformer.platformer.Entities;
using Xunit;

namespace MailPlatformer.tests;

public class StartTests
{
    [Fact]
    public void Start_PutsThePlayerOnTheBestSpawnWithItsAbilitiesAndFollowsIt()
    {
        var game = TestGame.Start();
        var player = game.Player();

        // A fresh game starts grounded at (40, 208) in MainSpawn, with dash as its only movement
        // ability.
        Assert.Equal(new Vector2(40, 208), player.GlobalPosition);
        Assert.True(player.IsGrounded);
        Assert.Equal("MainSpawn", game.Manager.CurrentLevel.LevelName);
        Assert.True(player.CanDash);
        Assert.False(player.CanWallCling);
        Assert.False(player.CanAirJump);
        Assert.False(player.CanGrabCeiling);
        // The view is 320x180 world pixels, so the camera stops half a view from the level's corner.
        Assert.True(game.Manager.Camera.GlobalPosition.DistanceTo(new Vector2(160, 150)) < 1);
        Assert.Contains("background: sky", game.Show());
    }

    [Fact]
    public void SpawnChoice_SkipsDisabledSpawnsAndPrefersHigherPriority()
    {
        var game = TestGame.Start();
        var spawns = game.Manager.CurrentLevel.GetChildrenRecursive<PlayerSpawn>();
        // Child order is relied on: the first spawn is used by default and the third starts
        // disabled.
        var (a, b, c) = (spawns[0], spawns[1], spawns[2]);

        a.enabled = false;
        game.Manager.MovePlayerToLevel("MainSpawn");
        // With the first spawn disabled, the player appears one pixel above the second.
        Assert.Equal(b.GlobalPosition + Vector2.Up, game.Player().GlobalPosition);

        // Once enabled, the third spawn outranks the others.
        c.enabled = true;
        game.Manager.MovePlayerToLevel("MainSpawn");
        Assert.Equal(c.GlobalPosition + Vector2.Up, game.Player().GlobalPosition);

        // An unknown level name throws rather than leaving the player in place.
        var error = Assert.Throws<InvalidOperationException>(() => game.Manager.MovePlayerToLevel("Nowhere"));
        Assert.Contains("Nowhere not found", error.Message);
    }

    [Fact]
    public void Restart_TwicePressedRespawnsAtTheLevelsBestSpawn()
    {
        var game = TestGame.Start();
        game.Hold("right", 40);

        // Another key between two restart presses breaks the pair, so the player stays where it
        // walked.
        game.Tap("restart");
        game.Key(Key.Up);
        game.Tap("restart");
        game.Frames(60);
        Assert.NotEqual(40, game.Player().GlobalPosition.X);

        // This press pairs with the previous one and respawns the player alive at (40, 208).
        game.Tap("restart");
        game.Frames(60);
        Assert.Equal(new Vector2(40, 208), game.Player().GlobalPosition);
        Assert.True(game.Player().IsAlive);
    }

    [Fact]
    public void SmoothDamp_DampsTowardTheTargetWithoutOvershooting()
    {
        var velocity = Vector2.Zero;
        var position = Vector2.Zero;
        var target = new Vector2(100, 0);
        var first = Camera.SmoothDamp(position, target, ref velocity, 0.3f, 1000, 1 / 60f);
        // The first 1/60 second step moves only a little toward a target 100 pixels away.
        Assert.InRange(first.X, 0.01f, 10);
        for (int i = 0; i < 240; i++)
        {
            position = Camera.SmoothDamp(position, target, ref velocity, 0.3f, 1000, 1 / 60f);
            // Each step stays at or short of the target.
            Assert.True(position.X <= 100);
        }
        Assert.Equal(100, position.X, 1);

        var capped = Vector2.Zero;
        // With maxSpeed 10, one step of 1/60 second moves under 1 pixel, even toward a far target.
        var fast = Camera.SmoothDamp(Vector2.Zero, new Vector2(10000, 0), ref capped, 0.3f, 10, 1 / 60f);
        Assert.True(fast.X < 1, "maxSpeed caps how far the target is chased");
    }
}
