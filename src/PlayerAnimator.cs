using Godot;

namespace MailPlatformer.platformer;

public partial class PlayerAnimator : AnimatedSprite2D
{
	private PlayerController _controller;
	private CollisionShape2D _shape;

	private Vector2 _oldVelocity;
	private bool _wasGrounded, _wasJumping, _wasWallClimbing;
	private Vector2 _originalPosition;
	private Vector2 _lastNonZeroVelocity, _lastKilledDirection;

	public override void _Ready()
	{
		_controller = GetParent<PlayerController>();
		_shape = _controller.GetNode<CollisionShape2D>("Collider");
		_originalPosition = Position;
	}

	public override void _Process(double delta)
	{
		// Keeps the last real movement so facing does not snap back when the player stops.
		_lastNonZeroVelocity = !_controller.Velocity.IsZeroApprox() ? _controller.Velocity : _lastNonZeroVelocity;
		// choose animation
		string animation;

		if (!_controller.IsAlive)
			animation = "die";
		else if (_controller.IsDashing)
		{
			FlipH = _lastNonZeroVelocity.X < 0;
			if (_controller.IsDashStopping)
				animation = "skid";
			else
				animation = "dash";
		}
		else if (_controller.IsWallClimbing)
		{
			// Faces away from the wall's normal, toward the wall being climbed.
			FlipH = _controller.WallNormal.X > 0;
			animation = "wallrun";
		}
		else if (!_controller.IsGrounded || _controller.IsJumping || _controller.Velocity.Y < 0)
		{
			if (_controller.IsGrabbingWall && _controller.CanWallCling)
			{
				FlipH = _controller.WallNormal.X > 0;
				animation = "wallgrab";
			}
			else if (_controller.IsGrabbingCeiling)
			{
				FlipH = _controller.CeilingTouchDirection > 0;
				animation = "roofgrab";
			}
			else if (_wasGrounded || // if we just jumped off the ground
				(!_wasJumping && _controller.IsJumping) || // if we just jumped
				(_wasWallClimbing && !_controller.IsWallClimbing) // if we just jumped off a wall
				)
			{
				// play the main jump animation for a brief bit
				if (_controller.IsWallJumping)
					FlipH = _controller.WallNormal.X < 0;

				// Below 32 pixels per second of horizontal speed counts as a neutral, straight-up
				// jump.
				if (Mathf.Abs(_controller.Velocity.X) < 32)
					animation = "jump_n";
				else if (_controller.LastJumpWasOpposite)
					animation = "jump_b";
				else
					animation = "jump_f";
			}
			else
			{
				// choose jump phase animations (falling is the only one that needs to be decided here)
				if (_controller.Velocity.Y > 0)
				{
					if (Mathf.Abs(_controller.Velocity.X) < 32)
						animation = "fall_n";
					else if (Mathf.Sign(_controller.Velocity.X) == Mathf.Sign(_controller.LastJumpDirection))
						animation = "fall_f";
					else
						animation = "fall_b";
				}
				else // just keep the current animation still playing for animations that aren't jump_[phase]
					animation = Animation;
			}
		}
		else
		{
			// grounded movement animations
			FlipH = _lastNonZeroVelocity.X < 0;
			// The speed threshold ends the slide animation once the slide has nearly stopped.
			if (_controller.IsSliding && Mathf.Abs(_controller.Velocity.X) > 1)
				animation = "slide";
			else if (Animation == "skid_to_idle" && IsPlaying())
				animation = Animation;
			else if (Animation == "land" && IsPlaying())
				animation = Animation; // keep playing the land animation until it's done
			else if (!_wasGrounded) // start playing the land animation
				animation = "land";
			else if (_controller.IsGrabbingWall)
				animation = "wallhug";
			else if (Mathf.IsZeroApprox(_controller.Velocity.X))
			{
				// try to play the skid_to_idle animation if we're skidding, otherwise just play the idle animation
				if (Animation == "skid" && !Mathf.IsZeroApprox(_controller.HorizontalMovement))
					animation = "skid_to_idle"; // yeah this check sucks, but it works (currently the only other way to interrupt is when skidding in the opposite direction, so IsZeroApprox is correct in this case)
				else
					animation = "idle";
			}
			else
			{
				// running directional animations
				// negative means we're doing the opposite of what we're moving in
				if (Mathf.Sign(_controller.Velocity.X) != Mathf.Sign(_controller.HorizontalMovement) || Mathf.IsZeroApprox(_controller.Velocity.X) != Mathf.IsZeroApprox(_controller.HorizontalMovement))
					animation = "skid";
				else if (Animation == "skid")
				{
					// interrupt the skid animation, turn back around with a skid_to_idle animation and then back to running
					animation = "skid_to_idle";
				}
				else if (_controller.Velocity.Length() > PlayerController.MOVE_SPEED && Animation == "slide")
					animation = "slide";
				else
					animation = "run";
			}
		}

		// set rotation for all default animations
		if (!_controller.IsAlive)
		{
			// set the sprite's rotation to face the last incoming killing velocity direction
			if (_lastKilledDirection.X > 0)
			{
				FlipH = false;
				Rotation = Mathf.Atan2(_lastKilledDirection.Y, _lastKilledDirection.X);
			}
			else
			{
				FlipH = true;
				// Mirrors the angle for a flipped sprite so it still tilts toward the blow; a zero
				// direction lands here too and gives no tilt.
				Rotation = -Mathf.Atan2(_lastKilledDirection.Y, -_lastKilledDirection.X);
			}
		}
		else if (_controller.IsGrabbingWall)
		{
			// Adds half a turn when not flipped so the sprite's back faces the wall either way.
			Rotation = Mathf.Atan2(_controller.WallNormal.Y, _controller.WallNormal.X) + (FlipH ? 0 : 1) * Mathf.DegToRad(180);
		}
		else if (_controller.IsGrabbingCeiling)
		{
			// A ceiling normal of (0, 1) gives 90 - 90 = 0, keeping the sprite upright while
			// hanging.
			Rotation = Mathf.Atan2(_controller.CeilingNormal.Y, _controller.CeilingNormal.X) + -Mathf.DegToRad(90);
		}
		else if (_controller.IsGrounded)
		{
			// A flat floor normal of (0, -1) gives -90 + 90 = 0 degrees, so the sprite leans only
			// on slopes.
			Rotation = Mathf.Atan2(_controller.GroundNormal.Y, _controller.GroundNormal.X) + Mathf.DegToRad(90);
		}
		else
		{
			Rotation = 0;
		}

		// play animation if it isn't currently playing
		if ((StringName)animation != Animation)
			Play(animation);
		
		// to avoid sprite flickering just set it's position every frame after playing the animation
		if (_controller.IsAlive)
			Position = _originalPosition;

		// These must be saved after choosing the animation, since the checks above compare against
		// last frame's state.
		_oldVelocity = _controller.Velocity;
		_wasGrounded = _controller.IsGrounded;
		_wasJumping = _controller.IsJumping;
		_wasWallClimbing = _controller.IsWallClimbing;
	}

	public void StartDeath(Vector2 direction)
	{
		// Normalized so the knockback drift is always 10 pixels, whatever the hit strength.
		_lastKilledDirection = direction.Normalized();

		// Drifts away from the blow over 0.4 seconds; _Process leaves position alone while dead,
		// so the tween is not overwritten.
		CreateTween().TweenProperty(this, "position", _originalPosition - _lastKilledDirection * 10, 0.4).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quad);
	}
}
