/*
 * Makes the camera follow a player's focus node while keeping the view inside the current level,
 * and eases it toward a camera zone's position and zoom while a zone is set. Nothing moves until
 * SetPlayer supplies the focus. Each frame an internal position chases the clamped focus point.
 * The shown position and zoom then blend from it toward the last zone target, weighted by an eased
 * mix that SetZoneTarget pushes toward 1 or 0.
 */
using System;
using Godot;
using MailPlatformer.platformer.Entities;
using MailPlatformer.platformer.Ldtk;
using MailPlatformer.Util;

namespace MailPlatformer.platformer;

public partial class Camera : Camera2D
{
	/// <summary>
	/// Seconds for the mix to travel fully between 0 and 1, since _Process advances it by delta / 2
	/// each frame.
	/// </summary>
	private const float _zoneTargetTime = 2f;
	
	private Node2D _focus;

	private Vector2 _curVel;
	private Vector2 _internalPosition;
	private Vector2 _initialZoom;

	private float _targetMix;
	private bool _goingToTarget;
	
	private Vector2 _lastZoneTargetPosition;
	private float _lastZoneZoom;

	public override void _Ready()
	{
		_internalPosition = GlobalPosition;
		_initialZoom = Zoom;
	}

	public void SetPlayer(Node2D player)
	{
		_focus = player.GetNode<Node2D>("CameraFocus");
	}

	public override void _Process(double delta)
	{
		if (_focus is null) return;

		var pos = _focus.GlobalPosition;

		NLdtkLevel currentLevel = GameManager.Instance.CurrentLevel;
		if (currentLevel is not null)
		{
			// World-space size of the view at the current zoom, so the bounds tighten as a zone
			// zooms in. Example: a level at X 0 that is 1000 wide, seen through a 320-wide view,
			// keeps pos.X within 160 to 840.
			var viewportSize = GetViewportRect().Size / Zoom;

			if (pos.X + viewportSize.X / 2f > currentLevel.Position.X + currentLevel.Size.X)
			{
				pos.X = currentLevel.Position.X + currentLevel.Size.X - viewportSize.X / 2f;
            }
			else if (pos.X - viewportSize.X / 2f < currentLevel.Position.X)
			{
				pos.X = currentLevel.Position.X + viewportSize.X / 2f;
            }
            
            if (pos.Y + viewportSize.Y / 2f > currentLevel.Position.Y + currentLevel.Size.Y)
            {
	            pos.Y = currentLevel.Position.Y + currentLevel.Size.Y - viewportSize.Y / 2f;
            }
            else if (pos.Y - viewportSize.Y / 2f < currentLevel.Position.Y)
            {
	            pos.Y = currentLevel.Position.Y + viewportSize.Y / 2f;
            }
		}

		// Closes a quarter of the remaining gap to the clamped point each frame.
		_internalPosition = _internalPosition.Lerp(pos, 0.25f);

		_targetMix = (float)Mathf.MoveToward(_targetMix, _goingToTarget ? 1 : 0, delta / _zoneTargetTime);
		
		float easedMix = Easing.InOutQuad(_targetMix);

		// The zone target is blended in after clamping, so its position is not held inside the
		// level bounds.
		GlobalPosition = _internalPosition.Lerp(_lastZoneTargetPosition, easedMix);
		Zoom = _initialZoom.Lerp(_initialZoom * _lastZoneZoom, easedMix);
	}

	
	public void SetZoneTarget(CameraZoneTarget target)
	{
		// A null target starts easing back but keeps the last position and zoom, so the camera
		// returns from where the zone left it instead of jumping.
		_goingToTarget = target is not null;
		
		_lastZoneTargetPosition = target?.GlobalPosition ?? _lastZoneTargetPosition;
		_lastZoneZoom = target is not null  ? target.zoom : _lastZoneZoom;
	}

	/// <summary>
	/// Critically damped spring toward target. exp approximates e^-x, and the offset is capped at
	/// maxSpeed * smoothTime. If the result passes the original target, it snaps there and the
	/// velocity becomes zero.
	/// </summary>
	public static Vector2 SmoothDamp(Vector2 current, Vector2 target, ref Vector2 currentVelocity, float smoothTime, float maxSpeed, float deltaTime) {
		smoothTime = Mathf.Max(0.0001F, smoothTime);
		float omega=2f / smoothTime;
		float x=omega * deltaTime;
		float exp=1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
		float changeX=current.X - target.X;
		float changeY=current.Y - target.Y;
		Vector2 originalTo = target;
		float maxChange=maxSpeed * smoothTime;
		float maxChangeSq=maxChange * maxChange;
		float sqrDist=changeX * changeX + changeY * changeY;
		if (sqrDist > maxChangeSq) {
			float dist = (float) Math.Sqrt(sqrDist);
			changeX = changeX / dist * maxChange;
			changeY = changeY / dist * maxChange;
		}
		target.X = current.X - changeX;
		target.Y = current.Y - changeY;
		float tempX=(currentVelocity.X + omega * changeX) * deltaTime;
		float tempY=(currentVelocity.Y + omega * changeY) * deltaTime;
		currentVelocity.X = (currentVelocity.X - omega * tempX) * exp;
		currentVelocity.Y = (currentVelocity.Y - omega * tempY) * exp;
		float outputX=target.X + (changeX + tempX) * exp;
		float outputY=target.Y + (changeY + tempY) * exp;
		float origMinusCurrentX=originalTo.X - current.X;
		float origMinusCurrentY=originalTo.Y - current.Y;
		float outMinusOrigX=outputX - originalTo.X;
		float outMinusOrigY=outputY - originalTo.Y;
		if (origMinusCurrentX * outMinusOrigX + origMinusCurrentY * outMinusOrigY > 0f) {
			outputX=originalTo.X;
			outputY=originalTo.Y;
			currentVelocity.X = (outputX - originalTo.X) / deltaTime;
			currentVelocity.Y = (outputY - originalTo.Y) / deltaTime;
		}
		return new Vector2(outputX, outputY);
	}
}
