using System.Collections.Generic;
using Godot;
using MailPlatformer.platformer.Ldtk;

namespace MailPlatformer.platformer.Visual;

public partial class BackgroundController : Node2D
{
    private Dictionary<string, Node2D> _backgrounds = new();

    private string currentBackgroundId;

    public override void _Ready()
    {
        GameManager.Instance.NewLevelEntered += OnNewLevelEntered;
    }

    private void OnNewLevelEntered(NLdtkLevel level)
    {
        // A new level with the same background does nothing, so the current one stays shown.
        if (currentBackgroundId == level.background)
        {
            return;
        }
        
        if (currentBackgroundId != null)
        {
            _backgrounds[currentBackgroundId].Visible = false;
        }
        
        if (!_backgrounds.TryGetValue(level.background, out var background))
        {
            // A missing resource gives null through the conditional call, which is turned into an
            // exception.
            var backgroundScene = ResourceLoader.Load<PackedScene>("res://scenes/background/" + level.background + ".tscn")?.Instantiate<Node2D>();
            if (backgroundScene == null)
            {
                throw new System.InvalidOperationException("Level background " + level.background + " cannot be found!");
            }
            
            AddChild(backgroundScene);
            _backgrounds[level.background] = backgroundScene;
            background = backgroundScene;
        }
        background.Visible = true;
        currentBackgroundId = level.background;
    }
}
