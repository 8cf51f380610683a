/*
 * Rectangular trigger area that reports a checkpoint to GameManager whenever any body enters it.
 */
using Godot;

namespace MailPlatformer.platformer.Entities;

public partial class Checkpoint : Area2D
{
    public Vector2 size;

    public override void _Ready()
    {
        var collision = GetNode<CollisionShape2D>("Shape");
        ((RectangleShape2D)collision.Shape).Size = size;
        // Shifted by half the size so the area spans from the node origin.
        collision.Position = size / 2;

        Connect(SignalName.BodyEntered, Callable.From<Node2D>(OnBodyEntered));
    }

    private void OnBodyEntered(Node2D node)
    {
        GameManager.Instance.DoCheckpoint();
    }
}
