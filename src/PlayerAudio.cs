/*
 * Plays the player's sound effects. Jump, wall-jump, dash and loss sounds are triggered by events
 * wired up in _Ready. Landing is detected each frame by comparing the grounded state with the
 * previous frame. Footsteps play on set frames of the run animation. Jump, landing and step sounds
 * get a random pitch between 1 and 1.1, and a jump stops any landing sound still playing.
 */
using Godot;
using System;

namespace MailPlatformer.platformer;

public partial class PlayerAudio : Node
{
    static readonly StringName RunAnimation = "run";

    AudioStreamPlayer _jump;
    AudioStreamPlayer _dash;
    AudioStreamPlayer _step;
    AudioStreamPlayer _jumpLand;

    AudioStreamPlayer _loss;

    PlayerController _playerController;
    AnimatedSprite2D _sprite;
    PlayerHurtArea _hurtArea;

    Random _rng;

    bool _wasGrounded;

    public override void _Ready()
    {
        _jump = GetNode<AudioStreamPlayer>("jump");
        _dash = GetNode<AudioStreamPlayer>("dash");
        _step = GetNode<AudioStreamPlayer>("step");
        _jumpLand = GetNode<AudioStreamPlayer>("jump_land");
        _loss = GetNode<AudioStreamPlayer>("loss");

        _sprite = GetNode<AnimatedSprite2D>("%Sprite");
        _hurtArea = GetNode<PlayerHurtArea>("%HurtArea");

        // Requires this node to be a direct child of the PlayerController; otherwise the cast
        // throws.
        _playerController = (PlayerController)GetParent();
        _rng = new();

        _playerController.StartJump += OnJump;
        _playerController.StartWallJump += OnJump;

        _playerController.StartDash += () => _dash.Play();
        _hurtArea.OnLose += () => _loss.Play();

        // Seeded from the current state so that starting on the ground plays no landing sound on
        // the first frame.
        _wasGrounded = _playerController.IsGrounded;

        _sprite.FrameChanged += SpriteFrameChanged;
    }

    void OnJump()
    {
        _jump.PitchScale = 1 + (float)_rng.NextDouble() * 0.1f;
        _jump.Play();
        _jumpLand.Stop();
    }

    public override void _Process(double delta)
    {
        if (!_wasGrounded && _playerController.IsGrounded)
        {
            _jumpLand.PitchScale = 1 + (float)_rng.NextDouble() * 0.1f;
            _jumpLand.Play();
        }

        _wasGrounded = _playerController.IsGrounded;
    }

    private void SpriteFrameChanged()
    {
        if (_sprite.Animation != RunAnimation)
        {
            return;
        }

        if (_sprite.Frame == 4 || _sprite.Frame == 9)
        {
            _step.PitchScale = 1 + (float)_rng.NextDouble() * 0.1f;
            _step.Play();
        }
    }
}
