/*
 * Crusher that fires when a player controller is inside its activation area and on the ground,
 * either right on entry or on a later landing through the player's Grounded event. Activating
 * plays a direction-specific animation, calls HitCrusher on the player and starts a one-second
 * timer whose Reset plays the deactivate animation and allows the next activation.
 */
using Godot;

namespace MailPlatformer.platformer.Entities;

public partial class Crusher : Node2D
{
    private Area2D _activationArea;
    private AnimatedSprite2D _sprite;
    public Vector2 crusherDirection;

    private bool _activated;
    private StringName _idle;
    private StringName _activate;
    private StringName _deactivate;
    private SceneTreeTimer _deactivateTimer;
    private PlayerController _playerInside;

    public override void _Ready()
    {
        _activationArea = GetNode<Area2D>("ActivationArea");
        _sprite = GetNode<AnimatedSprite2D>("AnimatedSprite2D");

        _activationArea.Connect(Area2D.SignalName.BodyEntered, Callable.From<Node2D>(OnBodyEntered));
        _activationArea.Connect(Area2D.SignalName.BodyExited, Callable.From<Node2D>(OnBodyExited));

        // Picks the animation names for crusherDirection; only up, right and left are handled.
        if(crusherDirection.IsEqualApprox(Vector2.Up))
        {
            _idle = "idle_u";
            _activate = "activate_u";
            _deactivate = "deactivate_u";
        }
        else if(crusherDirection.IsEqualApprox(Vector2.Right))
        {
            _idle = "idle_r";
            _activate = "activate_r";
            _deactivate = "deactivate_r";
        }
        else if(crusherDirection.IsEqualApprox(Vector2.Left))
        {
            _idle = "idle_l";
            _activate = "activate_l";
            _deactivate = "deactivate_l";
        }

        _sprite.Play(_idle);
    }

    private void OnBodyEntered(Node2D node)
    {
        if (node is PlayerController playerController)
        {
            _playerInside = playerController;
            // Subscribed while the player is inside so a later landing still fires the crusher;
            // the exit handler removes it.
            playerController.Grounded += ActivateCrusher;

            // A player who is already grounded and not jumping triggers at once rather than
            // waiting for the next Grounded event.
            if(playerController.IsGrounded && !playerController.IsJumping)
            {
                ActivateCrusher();
            }
        }
    }
    private void OnBodyExited(Node2D node)
    {
        if(_playerInside == node)
        {
            _playerInside.Grounded -= ActivateCrusher;
        }
    }

    private void ActivateCrusher()
    {
        // Blocks repeat hits until Reset runs.
        if (_activated)
        {
            return;
        }

        GD.Print("Activate crusher");
        _sprite.Play(_activate);
        _playerInside.HitCrusher(crusherDirection);
        // Detaches Reset from any earlier timer so only the newest one calls it; an activation at
        // t resets at t plus one second.
        _deactivateTimer?.Disconnect(SceneTreeTimer.SignalName.Timeout, Callable.From(Reset));
        _deactivateTimer = GetTree().CreateTimer(1);
        _deactivateTimer.Connect(SceneTreeTimer.SignalName.Timeout, Callable.From(Reset));
        _activated = true;
    }

    private void Reset()
    {
        _sprite.Play(_deactivate);
        _activated = false;
    }
}
