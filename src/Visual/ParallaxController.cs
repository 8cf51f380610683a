/*
 * Feeds shader parameters to parallax background sprites every frame. Child Sprite2D nodes and the
 * nearest Camera2D ancestor are found on the first _Process and then kept. Each sprite is scaled
 * so its texture fills the viewport at the camera's zoom. Any ShaderMaterial receives that scale
 * and the node's position relative to the current level's vertical center.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MailPlatformer.platformer.Visual;

public partial class ParallaxController : Node2D
{
    private List<Sprite2D> _sprites;

    private Camera2D _camera;

    public override void _Ready()
    {
    }

    public override void _Process(double delta)
    {
        if (_sprites == null)
        {
            _sprites = GetChildren().OfType<Sprite2D>().ToList();
        }

        var parent = GetParent();
        while (_camera == null)
        {
            if (parent is Camera2D parentCamera)
            {
                _camera = parentCamera;
            }

            parent = parent.GetParent();
        }

        var cameraOffset = Vector2.Zero;
        if (GameManager.Instance.CurrentLevel != null)
        {
            var level = GameManager.Instance.CurrentLevel;
            cameraOffset = new Vector2(0, level.GlobalPosition.Y + level.Size.Y / 2);
        }
        var actualPos = GlobalPosition - cameraOffset;
        foreach (var sprite in _sprites)
        {
            // For example, a 640x360 viewport at zoom 2 with a 320x180 texture gives a scale of 1.
            sprite.Scale = GetViewportRect().Size / _camera.Zoom / sprite.Texture.GetSize();
            if (sprite.Material is ShaderMaterial mat)
            {
                mat.SetShaderParameter("parallaxPos", actualPos);
                mat.SetShaderParameter("spriteScale", sprite.Scale);
            }
        }
    }
}
