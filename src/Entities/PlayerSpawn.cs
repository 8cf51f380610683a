/*
 * Holds data for one spawn point: enabled state, priority, primary flag, day, and player ability
 * flags.
 */
using Godot;

namespace MailPlatformer.platformer.Entities;

public partial class PlayerSpawn : Node2D
{
	public bool enabled;
	public int priority = 0;
	public bool isPrimary = false;
	public int day = 0;
	
	public bool canDash = false;
	public bool canWallCling = false;
	public bool canWallJump = false;
	public bool canAirAction = false;
	public bool canSlide = false;
	public bool canAttack = false;
}
