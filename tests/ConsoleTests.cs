/*
 * Drives the developer console in a started test game. The first test toggles the console with the
 * backquote key and checks what each command changes in the player, the day, the story and the
 * level. The second checks that entered commands are saved newest first to a user file, browsed
 * with Up and Down, and read back by a new game on the same user folder.
 */
using System.IO;
using Godot;
using MailPlatformer.platformer;
using Xunit;

namespace MailPlatformer.tests;

public class ConsoleTests
{
    [Fact]
    public void Console_TogglesAndRunsItsCommands()
    {
        var game = TestGame.Start();
        game.Key(Key.Quoteleft);
        Assert.True(DevConsole.Instance.Visible);
        game.Hold("right", 20);
        Assert.Equal(40, game.Player().GlobalPosition.X);

        game.Type("ability air_jump");
        Assert.True(game.Player().CanAirJump);
        game.Type("day 3");
        Assert.Equal(3, game.Manager.Day);
        // The day is checked on the manager and as the ink story's day variable, so the command
        // must reach both.
        Assert.Equal(3, game.Manager.StoryUI.Story.FetchVariable<int>("day"));
        Assert.True(game.Player().CanWallJump && game.Player().CanAirDash && !game.Player().CanGrabCeiling);
        game.Type("level Summit");
        game.Frames(5);
        Assert.Equal("Summit", game.Manager.CurrentLevel.LevelName);
        game.Type("story ajami");
        game.Frames(60);
        Assert.True(game.Manager.StoryUI.Visible);
        game.Type("restart");
        game.Frames(60);
        Assert.Equal(new Vector2(1008, 208), game.Player().GlobalPosition);
        var level = game.Manager.CurrentLevel;
        game.Type("reload");
        Assert.NotSame(level, game.Manager.CurrentLevel);
        Assert.Equal("Summit", game.Manager.CurrentLevel.LevelName);

        // A level command with no name throws inside the command; the test checks only that the
        // exception reaches the output and that the game keeps running after it.
        string output = TestGame.Output(() => game.Type("level"));
        Assert.Contains("IndexOutOfRangeException", output);
        game.Frames(5);
        Assert.True(game.Player().IsAlive);

        game.Key(Key.Quoteleft);
        Assert.False(DevConsole.Instance.Visible);
    }

    [Fact]
    public void ConsoleHistory_IsSavedNewestFirstAndBrowsedWithUpAndDown()
    {
        var game = TestGame.Start();
        game.Console("ability dash");
        game.Console("day 1");
        game.Console("level MainSpawn");
        Assert.Equal(["level MainSpawn", "day 1", "ability dash"],
            File.ReadAllLines(ProjectSettings.GlobalizePath("user://console_history.txt")));

        var input = DevConsole.Instance.GetNode<LineEdit>("%Input");
        game.Key(Key.Up);
        Assert.Equal("level MainSpawn", input.Text);
        game.Key(Key.Up);
        game.Key(Key.Up);
        Assert.Equal("ability dash", input.Text);
        game.Key(Key.Down);
        Assert.Equal("day 1", input.Text);

        var user = ProjectSettings.UserRoot;
        // A second game built on the same user folder must load the saved history, so its first Up
        // recalls the newest command.
        var again = new MailPlatformer.example.Game(false, user);
        again.Frames(5);
        again.Key(Key.Quoteleft);
        again.Key(Key.Up);
        Assert.Equal("level MainSpawn", DevConsole.Instance.GetNode<LineEdit>("%Input").Text);
    }
}
