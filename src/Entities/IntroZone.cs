/*
 * Sizes a rectangular trigger area from a preset size and starts the game intro when any body
 * enters.
 */
using Godot;

namespace MailPlatformer.platformer.Entities;

public partial class IntroZone : Area2D
{
	public Vector2 size;
	public override void _Ready()
	{
		var collision = GetNode<CollisionShape2D>("Shape");
		((RectangleShape2D)collision.Shape).Size = size;
		// Shifting the shape by half its size puts the area's origin at the rectangle's top-left
		// corner.
		collision.Position = size / 2;
	
		Connect(SignalName.BodyEntered, Callable.From<Node2D>(OnBodyEntered));
	}

	private void OnBodyEntered(Node2D node)
	{
		GameManager.Instance.DoIntro();
	}
}
