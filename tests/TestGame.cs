/*
 * Provides shared helpers that start a game in its own temporary user folder and drive it with
 * held or tapped actions, teleports and console commands. Output captures the console around an
 * action. The assembly attribute runs the tests one at a time, because Output swaps the
 * process-wide console writers and settings like Engine.TimeScale are global.
 */
using System;
using System.IO;
using Godot;
using MailPlatformer.example;
using MailPlatformer.platformer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailPlatformer.tests;

/// <summary>
/// Starts the game through the host, as the start command does, with a fresh user folder.
/// </summary>
public static class TestGame
{
    public static Game Start(bool editor = false)
    {
        // A new GUID folder for each game keeps saved data from carrying between tests. The 20
        // frames let the level load and the player land.
        var game = new Game(editor, Path.Combine(Path.GetTempPath(), "mp-tests-" + Guid.NewGuid()));
        game.Frames(20);
        return game;
    }

    public static PlayerController Player(this Game game) => game.Manager.Player;

    /// <summary>
    /// The extra frame after the release lets the release take effect before the caller checks
    /// anything.
    /// </summary>
    public static void Hold(this Game game, string action, int frames)
    {
        game.Action(action, true);
        game.Frames(frames);
        game.Action(action, false);
        game.Frames(1);
    }

    /// <summary>
    /// The press lasts one frame, and the release applies on the caller's next Frames call.
    /// </summary>
    public static void Tap(this Game game, string action)
    {
        game.Action(action, true);
        game.Frames(1);
        game.Action(action, false);
    }

    /// <summary>
    /// Puts the player's feet at the point, lets it land and enters the level there.
    /// </summary>
    public static void Teleport(this Game game, float x, float y)
    {
        game.Player().GlobalPosition = new Vector2(x, y);
        game.Frames(12);
    }

    /// <summary>
    /// The console key is pressed only when the console is hidden, so repeated calls keep it open.
    /// </summary>
    public static void Console(this Game game, string command)
    {
        if (!DevConsole.Instance.Visible)
        {
            game.Key(Key.Quoteleft);
        }
        game.Type(command);
    }

    /// <summary>
    /// Routes stdout and stderr into one string while the action runs. The finally block restores
    /// both, even when the action throws.
    /// </summary>
    public static string Output(Action action)
    {
        var writer = new StringWriter();
        var (oldOut, oldErr) = (System.Console.Out, System.Console.Error);
        System.Console.SetOut(writer);
        System.Console.SetError(writer);
        try
        {
            action();
        }
        finally
        {
            System.Console.SetOut(oldOut);
            System.Console.SetError(oldErr);
        }
        return writer.ToString();
    }
}
