/*
 * Rectangular trigger area that passes its linked CameraZoneTarget to the game camera when a body
 * enters and clears it when a body leaves.
 */
using Godot;
using Godot.Collections;

using MailPlatformer.platformer;
using MailPlatformer.platformer.Ldtk;

namespace MailPlatformer.platformer.Entities;

public partial class CameraZone : Area2D
{
    public CameraZoneTarget target;
    public ReferenceToAnEntityInstance targetRef;
    public Vector2 size;

    public override void _Ready()
    {
        var collision = GetNode<CollisionShape2D>("Shape");
        ((RectangleShape2D)collision.Shape).Size = size;
        // A RectangleShape2D is centred on its position, so size (64,32) puts it at (32,16) and
        // the area spans from the node origin.
        collision.Position = size / 2;

        Connect(SignalName.BodyEntered, Callable.From<Node2D>(OnBodyEntered));
        Connect(SignalName.BodyExited, Callable.From<Node2D>(OnBodyExited));
    }

    private void OnBodyEntered(Node2D node)
    {
        GD.Print("CameraZone enter");
        GameManager.Instance.Camera.SetZoneTarget(target);
    }
    private void OnBodyExited(Node2D node)
    {
        GD.Print("CameraZone exit");
        GameManager.Instance.Camera.SetZoneTarget(null);
    }
}
