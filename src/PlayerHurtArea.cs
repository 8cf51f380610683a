/*
 * Ends the game when the player's hurt area touches another area or a body shape. Both handlers
 * take a direction from the collider shape toward the hazard, start the death animation with it,
 * raise OnLose, then call GameManager's game-over. Area hits use the other area's position, while
 * body hits re-query the physics space with the touched local shape and average the contact
 * points. _Ready must run first because it fetches the nodes and creates the reusable query.
 */
using System;
using Godot;

namespace MailPlatformer.platformer;

public partial class PlayerHurtArea : Area2D
{
    private PlayerAnimator _animator;
    private CollisionShape2D _shape;

    private PhysicsShapeQueryParameters2D _query;

    public event Action OnLose;

    public override void _Ready()
    {
        _animator = GetNode<PlayerAnimator>("%Sprite");
        _shape = GetNode<CollisionShape2D>("Collider");
        _query = new PhysicsShapeQueryParameters2D();
        Connect(SignalName.AreaEntered, Callable.From<Area2D>(OnAreaEntered));
        Connect(SignalName.BodyShapeEntered, Callable.From<Rid, Node2D, int, int>(OnBodyEntered));
    }

    private void OnAreaEntered(Area2D other)
    {
        GD.Print($"Killed by {other}");
        var direction = other.GlobalPosition - _shape.GlobalPosition;
        _animator.StartDeath(direction);
        OnLose?.Invoke();
        GameManager.Instance.OnGameOver();
    }

    private void OnBodyEntered(Rid bodyRid, Node2D other, int bodyShapeIndex, int localShapeIndex)
    {
        GD.Print($"Killed by {other}");
        // The signal gives only a local shape index, so the shape is resolved through its owner,
        // and only that owner's first shape is used.
        var shape = ShapeOwnerGetShape(ShapeFindOwner(localShapeIndex), 0);
        _query.SetShape(shape);
        _query.SetTransform(_shape.GlobalTransform);
        _query.CollisionMask = GetCollisionMask();
        var intersect = GetWorld2D().DirectSpaceState.CollideShape(_query);
        // Generic default position at center, should usually be overridden below
        var centroid = Vector2.Zero;
        // There should ideally always be at least one result
        if (intersect.Count <= 0)
        {
            GD.PrintErr("Tried to find intersecting shape in OnBodyEntered but no colliding death shape was found!");
        }
        // Average over all intersection points to find presumed centroid of overlapping shape
        foreach (var p in intersect)
        {
            centroid += p;
        }

        if (intersect.Count > 0)
        {
            centroid /= intersect.Count;
        }
        // With no intersections the centroid stays at the origin, so the direction becomes the
        // negated collider position.
        var direction = centroid - _shape.GlobalPosition;
        _animator.StartDeath(direction);
        OnLose?.Invoke();
        GameManager.Instance.OnGameOver();
    }
}
