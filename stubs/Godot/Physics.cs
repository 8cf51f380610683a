// Stand-in for the Godot engine's C# API: physics with axis-aligned boxes and one slope tile kind.
// Solid are the tile cells of the TileMapLayers in the tree and the static bodies' rectangles,
// each on its collision layer; areas report bodies and areas that start or stop overlapping them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public readonly struct Rid
{
    internal readonly ulong Id;
    internal readonly uint Layer;

    internal Rid(ulong id, uint layer)
    {
        Id = id;
        Layer = layer;
    }
}

public static class PhysicsServer2D
{
    /// <summary>
    /// Returns the layer stored in the Rid when it was made, so a later change to the body's
    /// CollisionLayer is not seen; Godot's server reports the body's current layer.
    /// </summary>
    public static uint BodyGetCollisionLayer(Rid body) => body.Layer;
}

public class Shape2D : Resource { }

public class RectangleShape2D : Shape2D
{
    public Vector2 Size { get; set; } = new(20, 20);
}

public class CollisionShape2D : Node2D
{
    public Shape2D Shape { get; set; }
}

public class CollisionObject2D : Node2D
{
    static ulong _nextId = 1;
    internal readonly ulong Id = _nextId++;

    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    public uint GetCollisionMask() => CollisionMask;
    /// <summary>
    /// The owner id is simply the shape's index among the CollisionShape2D children, and
    /// ShapeOwnerGetShape ignores shapeId; in Godot an owner can hold several shapes, and shapeId
    /// picks one of them.
    /// </summary>
    public uint ShapeFindOwner(int shapeIndex) => (uint)shapeIndex;
    public Shape2D ShapeOwnerGetShape(uint ownerId, int shapeId) => Shapes()[(int)ownerId].Shape;

    List<CollisionShape2D> Shapes() => GetChildren().OfType<CollisionShape2D>().ToList();

    /// <summary>
    /// Only rectangle shapes count, centred on the shape's global position with rotation and scale
    /// ignored; Godot collides every shape type under its full transform.
    /// </summary>
    internal IEnumerable<Rect2> Boxes() => Shapes().Where(s => s.Shape is RectangleShape2D)
        .Select(s => Physics.Box(s.GlobalPosition, ((RectangleShape2D)s.Shape).Size));

    /// <summary>
    /// A disabled node leaves the physics, as with Godot's default disable mode.
    /// </summary>
    internal bool Active => IsInsideTree() && !IsFreed && CanProcess();
}

public class PhysicsBody2D : CollisionObject2D
{
    /// <summary>
    /// Unlike Godot, which sweeps along the whole motion, this checks only the larger axis, moves
    /// only along that axis on a hit, gives that axis reversed as the normal and ignores
    /// recoveryAsCollision.
    /// </summary>
    public KinematicCollision2D MoveAndCollide(Vector2 motion, bool testOnly = false, float safeMargin = 0.08f, bool recoveryAsCollision = false)
    {
        var box = Boxes().FirstOrDefault();
        bool horizontal = Mathf.Abs(motion.X) >= Mathf.Abs(motion.Y);
        float amount = horizontal ? motion.X : motion.Y;
        if (!Physics.Sweep(GetTree(), box, horizontal, amount, CollisionMask, this, safeMargin, out float distance, out var hit))
        {
            if (!testOnly)
            {
                GlobalPosition += motion;
            }
            return null;
        }
        var direction = horizontal ? new Vector2(Math.Sign(amount), 0) : new Vector2(0, Math.Sign(amount));
        var travel = direction * Mathf.Min(distance, Mathf.Abs(amount));
        if (!testOnly)
        {
            GlobalPosition += travel;
        }
        return new KinematicCollision2D(-direction, travel, hit.Rid);
    }
}

public class StaticBody2D : PhysicsBody2D { }

public class KinematicCollision2D : RefCounted
{
    readonly Vector2 _normal;
    readonly Vector2 _travel;
    readonly Rid _rid;

    internal KinematicCollision2D(Vector2 normal, Vector2 travel, Rid rid)
    {
        _normal = normal;
        _travel = travel;
        _rid = rid;
    }

    public Vector2 GetNormal() => _normal;
    public Vector2 GetTravel() => _travel;
    public Rid GetColliderRid() => _rid;
}

public class CharacterBody2D : PhysicsBody2D
{
    readonly List<KinematicCollision2D> _collisions = new();
    bool _onFloor;
    bool _onWall;
    Vector2 _wallNormal;
    Vector2 _floorNormal;

    public Vector2 Velocity { get; set; }
    public float FloorSnapLength { get; set; } = 1;
    /// <summary>
    /// MoveAndSlide never reads this and sweeps with no margin; Godot uses the safe margin in its
    /// motion.
    /// </summary>
    public float SafeMargin { get; set; } = 0.08f;

    public bool IsOnFloor() => _onFloor;
    public bool IsOnWall() => _onWall;
    public Vector2 GetFloorNormal() => _onFloor ? _floorNormal : Vector2.Zero;
    public Vector2 GetWallNormal() => _onWall ? _wallNormal : Vector2.Zero;
    public float GetFloorAngle(Vector2? upDirection = null) =>
        _onFloor ? MathF.Acos(Math.Clamp(GetFloorNormal().Dot(upDirection ?? Vector2.Up), -1, 1)) : 0;
    public int GetSlideCollisionCount() => _collisions.Count;
    public KinematicCollision2D GetSlideCollision(int slideIdx) => _collisions[slideIdx];

    /// <summary>
    /// Moves by Velocity * delta, x then y, stopping a blocked axis; a floor within
    /// FloorSnapLength keeps a body that stood on the floor on it. A body going up a slope
    /// rises with it first, so that the cells beside the slope don't stop it.
    /// </summary>
    public bool MoveAndSlide()
    {
        // Blocked axes have their velocity set to zero rather than slid along the surface as in
        // Godot, and there is no up direction, floor angle limit or slide count.
        bool wasOnFloor = _onFloor;
        _collisions.Clear();
        _onFloor = false;
        _onWall = false;
        var motion = Velocity * (float)(GetTree()?.PhysicsDelta ?? 0);
        var velocity = Velocity;
        if (wasOnFloor && _floorNormal.X * motion.X < 0)
        {
            float rise = Mathf.Abs(motion.X);
            bool ceiling = Physics.Sweep(GetTree(), Boxes().FirstOrDefault(), false, -rise, CollisionMask, this, 0, out float room, out _);
            GlobalPosition -= new Vector2(0, ceiling ? room : rise);
        }
        if (motion.X != 0 && MoveAxis(true, motion.X) is { } wall)
        {
            _onWall = true;
            _wallNormal = wall.GetNormal();
            velocity.X = 0;
        }
        GlobalPosition -= new Vector2(0, Physics.SlopeDepth(GetTree(), Boxes().FirstOrDefault(), CollisionMask, this));
        if (motion.Y != 0 && MoveAxis(false, motion.Y) is { } floorOrCeiling)
        {
            _onFloor = motion.Y > 0;
            _floorNormal = floorOrCeiling.GetNormal();
            velocity.Y = 0;
        }
        if (!_onFloor && wasOnFloor && velocity.Y >= 0)
        {
            var box = Boxes().FirstOrDefault();
            if (Physics.Sweep(GetTree(), box, false, FloorSnapLength, CollisionMask, this, 0, out float distance, out var hit))
            {
                GlobalPosition += new Vector2(0, distance);
                _onFloor = true;
                _floorNormal = Physics.Normal(hit, box, Vector2.Down);
                _collisions.Add(new KinematicCollision2D(_floorNormal, new Vector2(0, distance), hit.Rid));
            }
        }
        Velocity = velocity;
        return _collisions.Count > 0;
    }

    KinematicCollision2D MoveAxis(bool horizontal, float amount)
    {
        var box = Boxes().FirstOrDefault();
        var direction = horizontal ? new Vector2(Math.Sign(amount), 0) : new Vector2(0, Math.Sign(amount));
        if (!Physics.Sweep(GetTree(), box, horizontal, amount, CollisionMask, this, 0, out float distance, out var hit))
        {
            GlobalPosition += direction * Mathf.Abs(amount);
            return null;
        }
        GlobalPosition += direction * distance;
        var collision = new KinematicCollision2D(Physics.Normal(hit, box, direction), direction * distance, hit.Rid);
        _collisions.Add(collision);
        return collision;
    }
}

public class Area2D : CollisionObject2D
{
    public new class SignalName : CollisionObject2D.SignalName
    {
        public static readonly StringName AreaEntered = "area_entered";
        public static readonly StringName BodyEntered = "body_entered";
        public static readonly StringName BodyExited = "body_exited";
        public static readonly StringName BodyShapeEntered = "body_shape_entered";
    }

    internal Dictionary<Node, Rid> OverlappingBodies = new();
    internal HashSet<Area2D> OverlappingAreas = new();
}

public class World2D : RefCounted
{
    readonly SceneTree _tree;

    internal World2D(SceneTree tree)
    {
        _tree = tree;
    }

    public PhysicsDirectSpaceState2D DirectSpaceState => new(_tree);
}

public class PhysicsShapeQueryParameters2D : RefCounted
{
    public Resource Shape { get; set; }
    public Transform2D Transform { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;

    public void SetShape(Resource shape) => Shape = shape;
    public void SetTransform(Transform2D transform) => Transform = transform;
}

public class PhysicsDirectSpaceState2D : GodotObject
{
    readonly SceneTree _tree;

    internal PhysicsDirectSpaceState2D(SceneTree tree)
    {
        _tree = tree;
    }

    /// <summary>
    /// One contact point for each solid overlapping the query box: the centre of the overlap.
    /// </summary>
    public Collections.Array<Vector2> CollideShape(PhysicsShapeQueryParameters2D parameters, int maxResults = 32)
    {
        // Only the transform's origin and a RectangleShape2D are read, and one point comes back
        // for each overlapping solid, whereas Godot returns contact points in pairs, one on each
        // shape.
        var box = Physics.Box(parameters.Transform.Origin, ((RectangleShape2D)parameters.Shape).Size);
        var points = Physics.Solids(_tree, box, parameters.CollisionMask, null)
            .Where(s => Physics.Overlaps(box, s.Box))
            .Select(s => Physics.OverlapCentre(box, s.Box))
            .Take(maxResults);
        return new(points);
    }
}

internal struct Solid
{
    public Rect2 Box;
    public Rid Rid;
    public bool OneWay;
    public bool Slope;
    public Node Body;
}

internal static class Physics
{
    const float Eps = 0.01f;

    public static Rect2 Box(Vector2 centre, Vector2 size) => new(centre - size / 2, size);

    public static bool Overlaps(Rect2 a, Rect2 b) =>
        a.Position.X < b.End.X - Eps && a.End.X > b.Position.X + Eps &&
        a.Position.Y < b.End.Y - Eps && a.End.Y > b.Position.Y + Eps;

    public static Vector2 OverlapCentre(Rect2 a, Rect2 b)
    {
        var min = new Vector2(Math.Max(a.Position.X, b.Position.X), Math.Max(a.Position.Y, b.Position.Y));
        var max = new Vector2(Math.Min(a.End.X, b.End.X), Math.Min(a.End.Y, b.End.Y));
        return (min + max) / 2;
    }

    /// <summary>
    /// The height of a slope's surface under the box: the slope falls to the right, so the box's
    /// left edge rests on it.
    /// </summary>
    public static float SlopeTop(Rect2 slope, Rect2 box) =>
        slope.Position.Y + Math.Clamp(box.Position.X - slope.Position.X, 0, slope.Size.X);

    /// <summary>
    /// The contact's normal: a box coming down onto a slope's surface meets it at 45 degrees.
    /// </summary>
    public static Vector2 Normal(Solid hit, Rect2 box, Vector2 direction) =>
        hit.Slope && direction.Y > 0 && box.Position.X > hit.Box.Position.X + Eps ? new Vector2(1, -1).Normalized() : -direction;

    /// <summary>
    /// How far the box reaches below the surface of the slopes it overlaps, which lifts a box
    /// walking into a slope from its low side onto it.
    /// </summary>
    public static float SlopeDepth(SceneTree tree, Rect2 box, uint mask, CollisionObject2D self) =>
        Solids(tree, box, mask, self)
            .Where(s => s.Slope && Overlaps(box, s.Box))
            .Select(s => box.End.Y - SlopeTop(s.Box, box))
            .DefaultIfEmpty(0).Max(depth => Math.Max(depth, 0));

    /// <summary>
    /// The solids on the mask near the region: tile cells and the static bodies' boxes.
    /// </summary>
    public static IEnumerable<Solid> Solids(SceneTree tree, Rect2 region, uint mask, CollisionObject2D except)
    {
        foreach (var node in tree.Nodes.ToArray())
        {
            if (node is TileMapLayer layer)
            {
                foreach (var solid in layer.Solids(region, mask))
                {
                    yield return solid;
                }
            }
            else if (node is StaticBody2D body && body != except && body.Active && (body.CollisionLayer & mask) != 0)
            {
                foreach (var box in body.Boxes())
                {
                    yield return new Solid { Box = box, Rid = new Rid(body.Id, body.CollisionLayer), Body = body };
                }
            }
        }
    }

    /// <summary>
    /// How far the box can move along one axis before it meets a solid (at most the amount plus
    /// the margin). One-way solids stop only a box coming down onto them from above; a slope stops
    /// a box coming down at its surface and none from its low side.
    /// </summary>
    public static bool Sweep(SceneTree tree, Rect2 box, bool horizontal, float amount, uint mask, CollisionObject2D self,
        float margin, out float distance, out Solid hit)
    {
        distance = float.MaxValue;
        hit = default;
        float reach = Math.Abs(amount) + margin;
        var region = new Rect2(box.Position - new Vector2(reach, reach), box.Size + new Vector2(reach, reach) * 2);
        foreach (var solid in Solids(tree, region, mask, self))
        {
            var s = solid.Box;
            float gap;
            if (horizontal)
            {
                if (solid.OneWay || (solid.Slope && amount < 0) || !(s.Position.Y < box.End.Y - Eps && s.End.Y > box.Position.Y + Eps))
                {
                    continue;
                }
                gap = amount > 0 ? s.Position.X - box.End.X : box.Position.X - s.End.X;
            }
            else
            {
                if ((solid.OneWay && amount < 0) || !(s.Position.X < box.End.X - Eps && s.End.X > box.Position.X + Eps))
                {
                    continue;
                }
                gap = amount > 0 ? (solid.Slope ? SlopeTop(s, box) : s.Position.Y) - box.End.Y : box.Position.Y - s.End.Y;
            }
            if (gap >= -Eps && gap <= reach && gap < distance)
            {
                distance = Math.Max(gap, 0);
                hit = solid;
            }
        }
        return distance != float.MaxValue;
    }

    /// <summary>
    /// After the bodies move: each active area reports the bodies and areas on its mask that
    /// started or stopped overlapping it.
    /// </summary>
    public static void Step(SceneTree tree)
    {
        var nodes = tree.Nodes.ToArray();
        var areas = nodes.OfType<Area2D>().ToArray();
        var bodies = nodes.OfType<PhysicsBody2D>().Where(b => b.Active).ToArray();
        foreach (var area in areas)
        {
            var bodiesNow = new Dictionary<Node, Rid>();
            var areasNow = new HashSet<Area2D>();
            if (area.Active)
            {
                var boxes = area.Boxes().ToArray();
                foreach (var body in bodies)
                {
                    if ((body.CollisionLayer & area.CollisionMask) != 0 && body.Boxes().Any(b => boxes.Any(a => Overlaps(a, b))))
                    {
                        bodiesNow[body] = new Rid(body.Id, body.CollisionLayer);
                    }
                }
                foreach (var box in boxes)
                {
                    foreach (var solid in Solids(tree, box, area.CollisionMask, null))
                    {
                        if (solid.Body is TileMapLayer && Overlaps(box, solid.Box))
                        {
                            bodiesNow.TryAdd(solid.Body, solid.Rid);
                        }
                    }
                }
                foreach (var other in areas)
                {
                    if (other != area && other.Active && (other.CollisionLayer & area.CollisionMask) != 0 &&
                        other.Boxes().Any(b => boxes.Any(a => Overlaps(a, b))))
                    {
                        areasNow.Add(other);
                    }
                }
            }
            foreach (var (body, rid) in bodiesNow.Where(b => !area.OverlappingBodies.ContainsKey(b.Key)).ToArray())
            {
                area.OverlappingBodies[body] = rid;
                // The shape indices are always 0 and 0 here; Godot passes the actual indices of
                // the body's and the area's shapes.
                area.Emit(Area2D.SignalName.BodyShapeEntered, rid, body, 0, 0);
                area.Emit(Area2D.SignalName.BodyEntered, body);
            }
            foreach (var body in area.OverlappingBodies.Keys.Where(b => !bodiesNow.ContainsKey(b)).ToArray())
            {
                area.OverlappingBodies.Remove(body);
                // Only body_exited is emitted; Godot also emits body_shape_exited.
                area.Emit(Area2D.SignalName.BodyExited, body);
            }
            foreach (var other in areasNow.Where(a => !area.OverlappingAreas.Contains(a)).ToArray())
            {
                area.OverlappingAreas.Add(other);
                area.Emit(Area2D.SignalName.AreaEntered, other);
            }
            foreach (var other in area.OverlappingAreas.Where(a => !areasNow.Contains(a)).ToArray())
            {
                // No area_exited signal is emitted, unlike Godot.
                area.OverlappingAreas.Remove(other);
            }
        }
    }
}
