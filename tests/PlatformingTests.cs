/*
 * Drives the player with scripted input in a fresh game and checks the movement rules: run speed,
 * variable jump height, coyote time, dashing, air jumps, wall and ceiling abilities, one-way
 * platforms and slope sliding. Each test starts its own game, presses and releases actions frame
 * by frame, then reads the player's position, velocity and state flags. Several tests grant
 * abilities partway through, so order matters: the first attempt checks the move is refused and
 * the one after granting checks it works. Positions are world pixels with y growing downward, and
 * the floor under the spawn is at y 208.
 */
using System;
using Godot;
using MailPlatformer.example;
using MailPlatformer.platformer;
using Xunit;

namespace MailPlatformer.tests;

public class PlatformingTests
{
    /// <summary>
    /// Measures one jump's rise. It presses jump, releases it once holdFrames frames have run, and
    /// tracks the smallest y over 50 frames. It returns the height above the floor line at 208.
    /// With holdFrames 2, jump is held for two frames. With 50 the release inside the loop never
    /// fires, so jump is held throughout.
    /// </summary>
    static float Peak(Game game, int holdFrames)
    {
        // Starting from the standing y means a jump that never rises returns 208 minus that y.
        float top = game.Player().GlobalPosition.Y;
        game.Action("jump", true);
        for (int i = 0; i < 50; i++)
        {
            if (i == holdFrames)
            {
                game.Action("jump", false);
            }
            game.Frames(1);
            top = Math.Min(top, game.Player().GlobalPosition.Y);
        }
        // This release covers holdFrames of 50 or more, where the loop never let go, so the next
        // call starts from a fresh press.
        game.Action("jump", false);
        // These frames let the player land before the next measurement starts.
        game.Frames(10);
        return 208 - top;
    }

    [Fact]
    public void RunAndJump_FullJumpRisesAboutFiftyPixelsAndAShortOneLess()
    {
        var game = TestGame.Start();
        game.Action("right", true);
        game.Frames(30);
        // Thirty frames of holding right reach the full run speed of 152 pixels per second
        // exactly.
        Assert.Equal(152, game.Player().Velocity.X);
        game.Action("right", false);
        game.Frames(30);
        // Having started at x 40, passing x 100 after releasing shows the player really ran and
        // slowed down.
        Assert.True(game.Player().GlobalPosition.X > 100);

        // A held jump peaks about 50 pixels up, and one let go after two frames is cut short to 20
        // to 30.
        Assert.InRange(Peak(game, 50), 48, 52);
        Assert.InRange(Peak(game, 2), 20, 30);
    }

    [Fact]
    public void CoyoteTime_AllowsAJumpJustAfterLeavingALedgeButNotLater()
    {
        var game = TestGame.Start();
        // Each pass walks off the same ledge and waits before jumping. A jump one frame after
        // leaving the ground still works, and one eight frames after is refused.
        foreach (var (wait, jumps) in new[] { (1, true), (8, false) })
        {
            // Teleport waits 12 frames, so each pass starts grounded on the ledge.
            game.Teleport(296, 159);
            Assert.True(game.Player().IsGrounded);
            game.Action("right", true);
            // Stepping single frames counts the wait from the exact frame the player leaves the
            // ledge.
            while (game.Player().IsGrounded)
            {
                game.Frames(1);
            }
            game.Action("right", false);
            game.Frames(wait);
            game.Tap("jump");
            // Rising faster than 150 pixels per second means a jump started, which plain falling
            // never reaches.
            Assert.Equal(jumps, game.Player().Velocity.Y < -150);
            // This lets the player fall and settle before the next pass teleports it back.
            game.Frames(60);
        }
    }

    [Fact]
    public void Dash_OnTheGroundAlwaysAndInTheAirOnlyWithAirDash()
    {
        var game = TestGame.Start();
        // A one-frame hold turns the player right, so the dash tapped next with no direction held
        // is expected to go right.
        game.Hold("right", 1);
        game.Frames(20);
        float start = game.Player().GlobalPosition.X;
        game.Tap("dash");
        Assert.True(game.Player().IsDashing);
        Assert.True(game.Player().Velocity.X > 200);
        game.Frames(30);
        // Over 30 frames the dash covers between 65 and 110 pixels.
        Assert.InRange(game.Player().GlobalPosition.X - start, 65, 110);

        // Holding back slows the dash down to a stop, never below it.
        game.Hold("right", 1);
        game.Tap("dash");
        game.Action("left", true);
        // Starting at 1 makes the check fail if the dash ended before the loop read any velocity.
        float last = 1;
        // Velocity is read before each step while the dash lasts, so the last value seen must be
        // exactly 0. Braking stops at zero instead of reversing.
        for (int i = 0; i < 30 && game.Player().IsDashing; i++)
        {
            last = game.Player().Velocity.X;
            game.Frames(1);
        }
        Assert.Equal(0, last);
        game.Action("left", false);
        game.Frames(30);

        // Without air_dash, a dash tapped 10 frames into a jump is refused.
        game.Tap("jump");
        game.Frames(10);
        game.Tap("dash");
        Assert.False(game.Player().IsDashing);
        game.Frames(60);

        // After air_dash is granted, the same dash in the air works and zeroes the vertical
        // velocity.
        game.Manager.GivePlayerAbility("air_dash");
        game.Tap("jump");
        game.Frames(10);
        game.Tap("dash");
        Assert.True(game.Player().IsDashing);
        Assert.Equal(0, game.Player().Velocity.Y);
    }

    [Fact]
    public void AirJump_OnlyWithTheAbilityAndOncePerFlight()
    {
        var game = TestGame.Start();
        // Without air_jump, a second press 20 frames into the jump leaves the upward speed under
        // 150.
        game.Tap("jump");
        game.Frames(20);
        game.Tap("jump");
        Assert.True(game.Player().Velocity.Y > -150);
        game.Frames(60);

        // With air_jump the second press relaunches faster than 200 up, but a third press 10
        // frames later is refused.
        game.Manager.GivePlayerAbility("air_jump");
        game.Tap("jump");
        game.Frames(20);
        game.Tap("jump");
        Assert.True(game.Player().Velocity.Y < -200);
        game.Frames(10);
        game.Tap("jump");
        Assert.True(game.Player().Velocity.Y > -150);
    }

    [Fact]
    public void WallCling_ClimbAndJump_EachNeedTheirAbility()
    {
        var game = TestGame.Start();
        // Left stays held for the whole test, so every teleport to x 24 leaves the player pushing
        // into the wall.
        game.Action("left", true);
        game.Teleport(24, 100);
        Assert.False(game.Player().IsGrabbingWall);

        game.Manager.GivePlayerAbility("wall_cling");
        game.Teleport(24, 100);
        // Clinging holds the slide down to between 0 and 80 pixels per second, and a normal
        // pointing right puts the wall on the left.
        Assert.True(game.Player().IsGrabbingWall);
        game.Frames(20);
        Assert.InRange(game.Player().Velocity.Y, 0, 80);
        Assert.Equal(Vector2.Right, game.Player().WallNormal);

        // Up does nothing until wall_climb is granted. Each grant is followed by a teleport so the
        // player grabs again.
        game.Tap("up");
        Assert.False(game.Player().IsWallClimbing);
        game.Manager.GivePlayerAbility("wall_climb");
        game.Teleport(24, 100);
        game.Tap("up");
        Assert.True(game.Player().IsWallClimbing);
        Assert.True(game.Player().Velocity.Y < 0);

        game.Frames(30);
        game.Tap("jump");
        Assert.False(game.Player().IsWallJumping);
        game.Manager.GivePlayerAbility("wall_jump");
        game.Teleport(24, 100);
        game.Tap("jump");
        Assert.True(game.Player().IsWallJumping);
        // The wall jump pushes away from the wall at 160 pixels per second.
        Assert.Equal(160, game.Player().Velocity.X);
    }

    [Fact]
    public void CeilingGrab_HoldingUpUnderACeilingWithTheAbility()
    {
        var game = TestGame.Start();
        // From the floor at x 200, holding jump with up held reaches the ceiling. Without
        // ceiling_slide, no grab happens.
        game.Teleport(200, 207);
        game.Action("up", true);
        game.Hold("jump", 20);
        Assert.False(game.Player().IsGrabbingCeiling);
        game.Frames(40);

        game.Manager.GivePlayerAbility("ceiling_slide");
        game.Teleport(200, 207);
        // With the ability, 11 frames of jump reach the ceiling and the grab takes hold.
        game.Hold("jump", 11);
        Assert.True(game.Player().IsGrabbingCeiling);
        // The player is held at 174 plus its SafeMargin, to two decimal places.
        Assert.Equal(160 + 14 + game.Player().SafeMargin, game.Player().GlobalPosition.Y, 2);
        // Releasing up ends the grab on the very next frame.
        game.Action("up", false);
        game.Frames(1);
        Assert.False(game.Player().IsGrabbingCeiling);
    }

    [Fact]
    public void OneWayPlatform_IsLandedOnFromBelowAndDroppedThroughWithDownAndJump()
    {
        var game = TestGame.Start();
        game.Teleport(280, 207);
        // Jumping from below passes up through the platform and lands on its top at y 160.
        game.Hold("jump", 40);
        game.Frames(40);
        Assert.Equal(160, game.Player().GlobalPosition.Y, 1);

        // Down held with a jump drops back through to the floor at 208.
        game.Action("down", true);
        game.Tap("jump");
        game.Frames(40);
        Assert.Equal(208, game.Player().GlobalPosition.Y, 1);
    }

    /// <summary>
    /// Teleports, then holds down and a direction for 8 frames. It releases both and reports
    /// whether the player is still sliding, so each call starts with no input held.
    /// </summary>
    static bool Slides(Game game, float x, float y, string direction)
    {
        game.Teleport(x, y);
        game.Action("down", true);
        game.Action(direction, true);
        game.Frames(8);
        game.Action(direction, false);
        game.Action("down", false);
        return game.Player().IsSliding;
    }

    [Fact]
    public void Slide_DownhillOnTheSlopeWithDownHeldOnlyWithTheAbility()
    {
        var game = TestGame.Start();
        // At this point, holding left gives no slide, and the player ends above y 140.
        Assert.False(Slides(game, 212, 143, "left"));
        Assert.True(game.Player().GlobalPosition.Y < 140);

        // Heading downhill to the right slides faster than the run speed and switches the sprite
        // to the slide animation.
        Assert.True(Slides(game, 176, 107, "right"));
        Assert.True(game.Player().Velocity.X > PlayerController.MOVE_SPEED);
        Assert.Equal("slide", game.Player().GetNode<AnimatedSprite2D>("Sprite").Animation.ToString());

        // Flat floor never slides, and with CanSlide cleared the downhill spot no longer slides
        // either.
        Assert.False(Slides(game, 100, 207, "right"));
        game.Player().CanSlide = false;
        Assert.False(Slides(game, 176, 107, "right"));
    }
}
