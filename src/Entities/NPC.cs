/*
 * Makes an interactable into a dialogue character. It picks terminal or character sprite frames
 * from its name, and on interaction loads the ink story with that name, then waits until the story
 * UI reports completion.
 */
using System.Threading.Tasks;
using Godot;
using GodotInk;

namespace MailPlatformer.platformer.Entities;

public partial class NPC : Interactable
{
    [Export] public string Name { get; set; } = string.Empty;

    private AnimatedSprite2D _sprite;
    
    protected override void InteractableReady()
    {
        _sprite = GetNode<AnimatedSprite2D>("Sprite");
        // A name beginning with "terminal", in any letter case, gets terminal frames, drawn 8
        // pixels higher.
        if (Name.ToLower().StartsWith("terminal"))
        {
            _sprite.SpriteFrames = GD.Load<SpriteFrames>("res://sprites/other/Terminal.tres");
            _sprite.Position = Vector2.Up * 8;
        }
        else
        {
            _sprite.SpriteFrames = GD.Load<SpriteFrames>("res://sprites/characters/ajami.tres");
        }
    }

    public override async Task OnInteract(PlayerInteractor player)
    {
        var storyCompletionSource = new TaskCompletionSource();
        
        // Unsubscribes after the first completion, so a later story finishing cannot set this
        // already-completed task again.
        void StoryFinished(InkStory _)
        {
            GD.Print("Story complete");
            storyCompletionSource.SetResult();
            GameManager.Instance.StoryUI.OnStoryComplete -= StoryFinished;
        }
        
        // Subscribing before LoadStory means a story that completes during the load still resolves
        // the await.
        GameManager.Instance.StoryUI.OnStoryComplete += StoryFinished;
        GameManager.Instance.StoryUI.LoadStory(Name);
        await storyCompletionSource.Task;
    }
}
