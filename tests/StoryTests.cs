/*
 * Exercises the story panel and how it drives the game. It covers the NPC prompt and interaction,
 * typed-out text and choices, and shuffled choice order. It also covers a knot asked for before
 * the story loads, and story functions that grant abilities, open a door and end the day. Choices
 * and Passage read what is on screen and skip story nodes already freed, so they see only the
 * current passage. Most steps wait tens of frames so the text can type out and settle.
 */
using System.IO;
using System.Linq;
using Godot;
using MailPlatformer.example;
using MailPlatformer.platformer.Entities;
using MailPlatformer.story;
using Xunit;

namespace MailPlatformer.tests;

public class StoryTests
{
    /// <summary>
    /// Lists choice labels in screen order, leaving out freed ones from earlier passages.
    /// </summary>
    static string[] Choices(Game game) =>
        game.Manager.StoryUI.GetChildrenRecursive<StoryChoice>().Where(c => !c.IsFreed).Select(c => c.Text).ToArray();

    /// <summary>
    /// Returns the newest unfreed text block, trimmed, or null when none is shown.
    /// </summary>
    static string Passage(Game game) =>
        game.Manager.StoryUI.GetChildrenRecursive<StoryText>().LastOrDefault(t => !t.IsFreed)?.Text.Trim();

    static Game AtTerminal()
    {
        var game = TestGame.Start();
        // At x 130 the player is in range of the terminal NPC.
        game.Teleport(130, 207);
        return game;
    }

    [Fact]
    public void Talking_NearAnNpcShowsThePromptAndInteractPlaysItsKnotWhileThePlayerWaits()
    {
        var game = AtTerminal();
        Assert.True(game.Manager.InteractPrompt.Visible);
        Assert.Equal(new Vector2(136, 184), game.Manager.InteractPrompt.GlobalPosition);

        game.Tap("interact");
        game.Frames(60);
        Assert.True(game.Manager.StoryUI.Visible);
        Assert.Equal("MAIL TERMINAL ONLINE.", Passage(game));
        var interactor = game.Player().GetNode<MailPlatformer.platformer.PlayerInteractor>("Interactor");
        Assert.IsType<NPC>(interactor.CurrentlyInteractingWith);
        float x = game.Player().GlobalPosition.X;
        // While talking, holding right does not move the player.
        game.Hold("right", 20);
        Assert.Equal(x, game.Player().GlobalPosition.X);

        // This choice ends the conversation, so the panel hides and the interactor lets go.
        game.Click("Ask about the mail");
        game.Frames(120);
        Assert.False(game.Manager.StoryUI.Visible);
        Assert.Null(interactor.CurrentlyInteractingWith);

        // The same NPC can be talked to again.
        game.Tap("interact");
        game.Frames(60);
        Assert.True(game.Manager.StoryUI.Visible);

        // Walking out of range hides the prompt.
        game.Teleport(60, 207);
        Assert.False(game.Manager.InteractPrompt.Visible);
    }

    [Fact]
    public void StoryPanel_TypesOutWithItsEffectSkipsOnClickShufflesOnceAndOpensLinks()
    {
        var game = AtTerminal();
        game.Tap("interact");
        game.Frames(30);
        var text = game.Manager.StoryUI.GetChildrenRecursive<StoryText>().Single();
        // Thirty frames in, the passage is only partly typed.
        Assert.InRange(text.VisibleCharacters, 1, text.Text.Length - 1);
        // Effect values rise along the text while it types in.
        Assert.True(text.CharacterEffects[0] < text.CharacterEffects[^1]);
        // A mouse press reveals the whole passage at once.
        game.Mouse();
        Assert.Equal(text.Text.Length, text.VisibleCharacters);
        game.Frames(40);
        // After 40 more frames, every character's effect has decayed to 0.
        Assert.All(text.CharacterEffects, e => Assert.Equal(0, e));
        // Sorted because the choices arrive in shuffled order.
        Assert.Equal(["Ask about the mail", "Ask for help", "Leave"], Choices(game).Order());

        // Leave ends the story, and the captured console output shows both the open call and the
        // completion message.
        string output = TestGame.Output(() =>
        {
            game.Click("Leave");
            game.Frames(120);
        });
        Assert.Contains("[OS] Opening https://example.com", output);
        Assert.Contains("Story complete", output);

        // The shuffle reorders the choices that follow it; the next knot's choices keep their order.
        var orders = Enumerable.Range(0, 8).Select(_ =>
        {
            // Each round reloads the shuffling knot and records its order, then loads a knot whose
            // order must stay fixed. Eight rounds must give at least two different orders.
            game.Manager.StoryUI.LoadStory("terminal_intro");
            game.Frames(30);
            var order = string.Join("|", Choices(game));
            game.Manager.StoryUI.LoadStory("ajami");
            game.Frames(30);
            Assert.Equal(["Ask about the door", "Say goodnight"], Choices(game));
            return order;
        }).ToList();
        Assert.True(orders.Distinct().Count() > 1);
    }

    [Fact]
    public void StoryPanel_AChosenChoiceMapsToItsInkIndexWhateverItsPlace()
    {
        // Over three fresh games whose shuffles can put it anywhere, the clicked label still
        // grants wall cling and nothing else.
        for (int i = 0; i < 3; i++)
        {
            var game = AtTerminal();
            game.Tap("interact");
            game.Frames(60);
            game.Click("Ask for help");
            game.Frames(60);
            Assert.True(game.Player().CanWallCling);
            Assert.False(game.Player().CanAirJump);
        }
    }

    [Fact]
    public void StoryPanel_AKnotAskedForBeforeTheStoryLoadsPlaysOnceItLoads()
    {
        var game = TestGame.Start();
        // A second panel built from the scene is asked for a knot before Initialize, so it stays
        // hidden.
        var panel = GD.Load<PackedScene>("res://scenes/story/story_ui.tscn").Instantiate<StoryUI>();
        game.Tree.Root.AddChild(panel);
        panel.LoadStory("ajami");
        Assert.False(panel.Visible);
        // A story of its own: the game's panel has bound its functions on the shared one.
        var story = new GodotInk.InkStory();
        story.TakeOverPath("res://ink/story.ink");
        // The story's external functions get empty bodies before Initialize runs.
        foreach (var name in new[] { "end_day", "open_door", "give_ability" })
        {
            story.BindExternalFunction(name, () => { });
        }
        // Initialize loads the story, and the waiting knot plays within 60 frames.
        panel.Initialize();
        game.Frames(60);
        Assert.True(panel.Visible);
        Assert.Equal("Ajami: Oh, a new courier! Welcome to the cave.", panel.GetChildrenRecursive<StoryText>().Single().Text.Trim());
    }

    [Fact]
    public void StoryToGame_GiveAbilityOpenDoorAndEndDay()
    {
        var game = TestGame.Start();
        // While the door is shut, walking right from x 905 stops short of 920.
        game.Teleport(905, 207);
        game.Hold("right", 30);
        Assert.True(game.Player().GlobalPosition.X < 920);

        string output = TestGame.Output(() =>
        {
            game.Manager.StoryUI.LoadStory("ajami");
            game.Frames(60);
            game.Click("Ask about the door");
            game.Frames(120);
        });
        // Asking about the door opens it, and the player can then walk past 936 into Summit.
        Assert.Contains("Door:<Door> opening", output);
        game.Hold("right", 30);
        Assert.True(game.Player().GlobalPosition.X > 936);
        Assert.Equal("Summit", game.Manager.CurrentLevel.LevelName);

        game.Manager.StoryUI.LoadStory("ajami");
        game.Frames(60);
        // Saying goodnight sets the day to 1 in both game and story, respawns the player at the
        // start and clears the fade.
        game.Click("Say goodnight");
        game.Frames(120);
        Assert.Equal(1, game.Manager.Day);
        Assert.Equal(1, game.Manager.StoryUI.Story.FetchVariable<int>("day"));
        Assert.Equal(new Vector2(40, 208), game.Player().GlobalPosition);
        Assert.Equal("MainSpawn", game.Manager.CurrentLevel.LevelName);
        Assert.Equal(0, game.Manager.GetNode<Control>("FullscreenFade").SelfModulate.A);

        game.Manager.StoryUI.LoadStory("ajami");
        game.Frames(60);
        // The knot's text reads the updated day variable.
        Assert.Equal("Ajami: Back again? It is day 1 already.", Passage(game));
    }

    [Fact]
    public void StoryToGame_AnUnknownAbilityOrDoorOnlyLogsAnError()
    {
        var game = TestGame.Start();
        // An unknown ability logs an error and grants nothing.
        var output = TestGame.Output(() => game.Manager.GivePlayerAbility("fly"));
        Assert.Contains("Tried to unlock ability fly", output);
        Assert.False(game.Player().CanAirJump || game.Player().CanWallCling || game.Player().CanGrabCeiling);

        // OpenDoor is private, so the test calls it through reflection.
        var open = typeof(MailPlatformer.platformer.GameManager).GetMethod("OpenDoor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        output = TestGame.Output(() => open.Invoke(game.Manager, ["no-such-door"]));
        Assert.Contains("couldn't find it in any level", output);
        // The level's one door still has its Body node after the failed call.
        var door = game.Manager.CurrentLevel.GetParent().GetChildrenRecursive<Door>().Single();
        Assert.NotNull(door.GetNodeOrNull("Body"));
    }
}
