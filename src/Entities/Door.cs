/*
 * Door whose Open call removes its blocking static body and loads a new sprite texture from a
 * resource path.
 */
using Godot;

namespace MailPlatformer.platformer.Entities;

public partial class Door : Node2D
{
    private const string open_sprite = "res://sprites/other/door_open.tres";
    private const string closed_sprite = "res://sprites/other/door_open.tres";

    private Sprite2D _sprite;
    private StaticBody2D _body;

    public override void _Ready()
    {
        _body = GetNode<StaticBody2D>("Body");
        _sprite = GetNode<Sprite2D>("Sprite");
    }

    public void Open()
    {
        GD.Print($"{this} opening");
        // Freeing the body takes its collision away at the end of the frame, so the door stops
        // blocking.
        _body.QueueFree();
        _sprite.Texture = ResourceLoader.Load<Texture2D>(open_sprite);
    }
}
