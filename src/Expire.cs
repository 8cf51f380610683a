/*
 * Frees this node once a scene-tree timer of time seconds fires.
 */
using Godot;

namespace MailPlatformer.platformer;

public partial class Expire : Node2D
{
	[Export]
	public double time;
	
	public override void _Ready()
	{
		GetTree().CreateTimer(time).Timeout += OnExpired;
	}

	private void OnExpired()
	{
		QueueFree();
	}
}
