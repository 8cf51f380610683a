/*
 * Moves a 2D platformer character once per physics tick. _Input records button presses as flags.
 * _PhysicsProcess reads those flags and the floor, wall and ceiling contacts, then builds a
 * working velocity through a fixed order of stages: contact checks, crusher knockback, jump, slope
 * launch, wall climb, ceiling grab, dash, slope slide, and finally acceleration and gravity. The
 * result is passed to MoveAndSlide. _Ready has to run first, because it turns the dash curve into
 * the speed multiplier and peak speed that the dash and floor snapping use. Timers count down or
 * up by delta inside each tick, and the Can… toggles decide which actions are allowed.
 */
using Godot;
using System;

namespace MailPlatformer.platformer;

/// <summary>
/// Handles the player's input and platforming movement.
/// </summary>
public partial class PlayerController : CharacterBody2D
{
    #region Public

    #region Movement vars

    /// <summary>
    /// Downward acceleration in units per second squared. Jump speeds come from v = sqrt(2·g·h), so
    /// changing this keeps jump heights the same but changes their timing.
    /// </summary>
    const float GRAVITY = 640;

    // WallGrab
    const float WALLGRAB_UP_DECEL = 800;
    /// <summary>
    /// The time after grabbing a wall during which the slow max fall speed applies (0.1s).
    /// </summary>
    const float WALLGRAB_SLOWFALL_TIME = 0.10f;
    /// <summary>
    /// Fall-speed caps while grabbing a wall. The slow cap applies while _wallGrabSlowTimer runs,
    /// the fast cap while down is held, and the middle cap otherwise.
    /// </summary>
    const float WALLGRAB_MAX_SLOWFALL = 48;
    const float WALLGRAB_MAX_FALL = 80;
    const float WALLGRAB_MAX_FASTFALL = 320;
    /// <summary>
    /// How long the player must hold away from a grabbed wall before the grab releases.
    /// </summary>
    const float WALLGRAB_FALLOFF_TIME = 0.07f;
    /// <summary>
    /// 640 / 1.6 = 400, the acceleration used to ease toward the wall fall cap.
    /// </summary>
    const float WALLGRAB_GRAVITY = GRAVITY / 1.6f;

    // WallClimb
    const float WALLCLIMB_DISTANCE = 48f;
    const float WALLCLIMB_TIME = 0.33f;
    /// <summary>
    /// 48 / 2 / 0.33 ≈ 72.7. This is subtracted along the wall when a climb loses the wall, which
    /// is about half of the 145.5 climb speed.
    /// </summary>
    const float WALLCLIMB_OVERTOP_SHORTEN = WALLCLIMB_DISTANCE / 2 / WALLCLIMB_TIME;

    // WallJump
    const float WALL_JUMP_XSPEED = 160f;
    const float WALL_JUMP_YSPEED = 152f;
    /// <summary>
    /// For this long after a wall jump, air acceleration is zero, so the wall jump's horizontal
    /// speed can't be steered.
    /// </summary>
    const float WALL_JUMP_NO_ACCEL_TIME = 0.15f;

    // Ground
    public const float MOVE_SPEED = 152f;
    /// <summary>
    /// Cap on horizontal speed while sliding down a slope.
    /// </summary>
    const float MAX_SLIDE_SPEED = 880;
    /// <summary>
    /// Ground acceleration toward the target speed. DECELERATION_OVERSPEED replaces it only when
    /// the player holds the direction of travel while moving faster than the target.
    /// </summary>
    const float ACCELERATION = 960;
    const float DECELERATION_OVERSPEED = 480;

    // Air
    const float AIR_ACCELERATION = 560;
    /// <summary>
    /// 60 / 0.25 = 240.
    /// </summary>
    const float AIR_DECELERATION_OVERSPEED = 60 / 0.25f;

    // Jump
    static readonly float JUMP_VELOCITY_SHORT = Mathf.Sqrt(GRAVITY * 2 * SHORT_JUMP_HEIGHT);
    static readonly float JUMP_VELOCITY = Mathf.Sqrt(GRAVITY * 2 * JUMP_HEIGHT);
    const float JUMP_HEIGHT = 52f;
    const float SHORT_JUMP_HEIGHT = 24f;
    /// <summary>
    /// A jump released within this time after takeoff is cut to the short jump. After it, the jump
    /// can't be shortened.
    /// </summary>
    const float SHORT_JUMP_TIME = 0.10000001f;
    /// <summary>
    /// Speed added toward the held input when jumping against the current motion.
    /// </summary>
    const float JUMP_HORIZONTAL_BACK_SPEED = 200f;
    /// <summary>
    /// Grace period after leaving the floor, or after starting a wall grab, during which a ground
    /// or wall jump is still accepted.
    /// </summary>
    const float COYOTE_TIME = 0.05333334f;

    /// <summary>
    /// sqrt(640·2·8) ≈ 101.2, extra upward speed added to a jump that already rises faster than
    /// JUMP_VELOCITY.
    /// </summary>
    static readonly float CRUSHER_JUMP_BOOST = Mathf.Sqrt(GRAVITY * 2 * 8);

    // Dash
    const float DASH_TIME = 0.25f;
    /// <summary>
    /// The dash can't be slowed by opposite input before this much dash time has passed.
    /// </summary>
    const float DASH_MIN_TIME = 0.11f;
    const float DASH_DECEL = 960;
    /// <summary>
    /// Once the dash's horizontal speed falls to this value or lower, the dash ends.
    /// </summary>
    const float DASH_TERMINATE_SPEED = 48;
    /// <summary>
    /// Horizontal speeds below this are zeroed when there is no input.
    /// </summary>
    const float SNAP_TO_ZERO_XSPEED = 48;
    const float DASH_DISTANCE = 72f;

    /// <summary>
    /// sqrt(640·2·104) ≈ 364.9, the speed a crusher hit adds along its direction.
    /// </summary>
    static readonly float CRUSHER_VELOCITY_BOOST = Mathf.Sqrt(GRAVITY * 2 * 104);

    // FallingDown
    const float MAX_FALLING_SPEED = 768; // 12 * 64

    // CeilingSlide
    const float CEILING_SLIDE_DISTANCE = 56; // 48 + 8 (safemargin * 2)
    const float CEILING_SLIDE_DECEL = 240;
    const float CEILING_SLIDE_TIME = 0.35f;
    const float CEILING_GRAB_TIME = 1f;
    const float CEILING_GRAB_COOLDOWN = 0.1f;
    /// <summary>
    /// Gravity-free time after a crusher hit, scaled by the horizontal share of the hit direction.
    /// </summary>
    const float CRUSHER_HORIZONTAL_IGNORE_GRAVITY_TIME = 0.2f;
    // slope cheat
    const float IS_ON_SLOPE_CHEAT = 0.06f;

    /// <summary>
    /// Dash speed shape, sampled with normalized dash time _dashTimer / DASH_TIME. It must be
    /// assigned before _Ready.
    /// </summary>
    [Export] public Curve dashCurve;
    #endregion

    #region Input

    /// <summary>
    /// Axis value from -1 to 1, reset to 0 at the start of every tick.
    /// </summary>
    public float HorizontalMovement { get; private set; }
    /// <summary>
    /// Used as the dash direction when no wall is grabbed.
    /// </summary>
    public float LastNonZeroHorizontalMovement { get; private set; }

    /// <summary>
    /// Scratch result of the test-only MoveAndCollide probes.
    /// </summary>
    KinematicCollision2D _cachedCollision;

    /// <summary>
    /// Set when jump is pressed and always cleared at the end of the jump handling in the same
    /// physics tick.
    /// </summary>
    bool _startJump;

    bool _downPressed;
    bool _upPressed;
    /// <summary>
    /// Shared by the air jump and the air dash, so only one of them is allowed per airtime. It
    /// resets while grounded.
    /// </summary>
    bool _usedAirAction;
    /// <summary>
    /// Allows one wall climb per grab. It re-arms when the grab state changes or on landing.
    /// </summary>
    bool _usedWallClimb;
    /// <summary>
    /// Set when jump is released and cleared on the next press, so an old release can't cut a new
    /// jump.
    /// </summary>
    bool _endJumpEarly;

    float _jumpAccelerationTimer;
    float _coyoteTimer;
    /// <summary>
    /// While positive, the whole acceleration and gravity stage is skipped.
    /// </summary>
    float _ignoreGravityTime;
    /// <summary>
    /// While true, CollisionMask is 1. It goes back to 3 once down is released.
    /// </summary>
    bool _fallingThroughOneWays;

    public bool IsJumping { get; private set; }

    public bool IsWallJumping { get; private set; }
    float _wallClimbTimer;
    /// <summary>
    /// Starts high so air acceleration isn't blocked before the first wall jump. A wall jump resets
    /// it to 0.
    /// </summary>
    float _wallGrabJumpTimer = 999;

    /// <summary>
    /// Whether the next jump is a wall jump.
    /// </summary>
    bool _wallGrabJump;

    /// <summary>
    /// The slow-fall cap applies while this is positive.
    /// </summary>
    float _wallGrabSlowTimer;
    /// <summary>
    /// Counts down while the player holds away from the wall. _fallingOffWall marks that the
    /// countdown has been armed.
    /// </summary>
    float _fallingOffWallTimer;
    bool _fallingOffWall;

    /// <summary>
    /// Time since the player last stood on steep ground. A landing first sets it to 999.
    /// </summary>
    float _isOnSlopeTimer;
    Vector2 _lastSlopeNormal;

    /// <summary>
    /// _ceilGrabTimer limits a grab to CEILING_GRAB_TIME. _ceilGrabCooldown blocks a new grab right
    /// after a release.
    /// </summary>
    float _ceilGrabTimer;
    float _ceilGrabCooldown;

    /// <summary>
    /// IsDashing is true if the player dashed within the dash time.
    /// </summary>
    public bool IsDashing { get; private set; }

    /// <summary>
    /// IsDashStopping is true if the player is currently holding the
    /// opposite horizontal movement key and the minimum dash time (0.11) has passed.
    /// </summary>
    public bool IsDashStopping { get; private set; }

    /// <summary>
    /// The speed multiplier for the dash curve, baked from the curve so that
    /// the dash covers the dash distance within the dash time.
    /// </summary>
    float _dashMultiplier;
    /// <summary>
    /// Highest speed found on the baked curve. It caps the floor snap length when moving uphill.
    /// </summary>
    float _maxDashSpeed;
    /// <summary>
    /// True when the dash started faster than the curve's starting speed. The dash then keeps the
    /// existing speed and only subtracts the braking.
    /// </summary>
    bool _dashPreserve;

    private bool _canDash = true;
    public bool IsSliding { get; private set; }
    public bool IsGrounded { get; private set; }
    public bool IsWallClimbing { get; private set; }
    public Vector2 GroundNormal { get; private set; }
    public bool IsGrabbingWall { get; private set; }
    public Vector2 WallNormal { get; private set; }
    public bool IsGrabbingCeiling { get; private set; }
    /// <summary>
    /// Horizontal input at the moment of the ceiling grab. Only a positive value chooses the first
    /// slide direction in GetAlongCeiling.
    /// </summary>
    public float CeilingTouchDirection { get; private set; }
    public Vector2 CeilingNormal { get; private set; }

    bool _startDash;
    bool _dashJump;
    /// <summary>
    /// _dashDecel builds up while the dash is being stopped and is subtracted from the curve speed.
    /// </summary>
    float _dashDirection;
    float _dashTimer;
    float _dashCooldownTimer;
    float _dashDecel;

    public bool LastJumpWasOpposite { get; private set; }
    /// <summary>
    /// Sign of the horizontal velocity at takeoff.
    /// </summary>
    public float LastJumpDirection { get; private set; }

    /// <summary>
    /// Set by HitCrusher and applied on the next physics tick, then cleared.
    /// </summary>
    Vector2? _crusherDirection;
    #endregion

    /// <summary>
    /// Whether the player is alive or not.
    /// Set to false when pausing, displaying the death screen,
    /// or any other situation where the player shouldn't be able to move.
    /// </summary>
    public bool IsAlive { get; private set; } = true;
    public CollisionShape2D Collider { get; private set; }

    /// <summary>
    /// Ability toggles. All start false, so each ability stays off until it is set.
    /// </summary>
    public bool CanDash { get; set; }
    public bool CanWallCling { get; set; }
    public bool CanWallClimb { get; set; }
    public bool CanWallJump { get; set; }
    public bool CanAirDash { get; set; }
    public bool CanAirJump { get; set; }
    public bool CanSlide { get; set; }
    public bool CanGrabCeiling { get; set; }
    public bool CanAttack { get; set; }

    /// <summary>
    /// The first restart press arms this flag. A second press restarts, and any other key or button
    /// press in between disarms it.
    /// </summary>
    bool _waitingForRestartConfirm = false;

    /// <summary>
    /// Velocity before this tick's update. A slide uses it to turn the previous fall speed into
    /// slope speed on landing.
    /// </summary>
    Vector2 _oldVelocity;

    PlayerInteractor _interactor;
    #endregion

    /// <summary>
    /// StartJump and StartWallJump fire on takeoff, StartDash when a dash begins, and Grounded on
    /// landing.
    /// </summary>
    public event System.Action StartJump;
    public event System.Action StartWallJump;
    public event System.Action StartDash;
    public event System.Action Grounded;


    /// <summary>
    /// Computes the speed multiplier and peak speed of the dash from dashCurve.
    /// </summary>
    public override void _Ready()
    {
        Collider = GetNode<CollisionShape2D>("Collider");
        _interactor = GetNode<PlayerInteractor>("Interactor");

        // Baking curve
        double dx = 1 / (double)Engine.PhysicsTicksPerSecond;
        double area = 0;
        for (double x = dashCurve.MinDomain; x <= dashCurve.MaxDomain - dx; x += dx)
        {
            double a = dashCurve.Sample((float)x);
            double b = dashCurve.Sample((float)(x + dx));
            double min = Mathf.Min(a, b);
            double max = Mathf.Max(a, b);
            area += min * dx + (max - min) * dx / 2;
        }
        // Dash distance = DASH_TIME · multiplier · area. For example, a curve fixed at 1 over 0..1
        // has an area of about 1, which gives a multiplier of 72 / 1 / 0.25 = 288.
        _dashMultiplier = DASH_DISTANCE / (float)area / DASH_TIME;

        // Samples 100 points from 0 up to 0.99·MaxDomain. Because the maximum starts at 0,
        // negative curve values are ignored.
        for (int i = 0; i < 100; i++)
        {
            float cmp = dashCurve.Sample(i / 100f * dashCurve.MaxDomain);
            _maxDashSpeed = Mathf.Max(cmp * _dashMultiplier, _maxDashSpeed);
        }
    }

    public override void _Input(InputEvent ev)
    {
        // Presses and releases only set flags here. All movement happens in _PhysicsProcess.
        if (ev.IsActionPressed("down")) _downPressed = true;
        else if (ev.IsActionReleased("down")) _downPressed = false;

        if (ev.IsActionPressed("up")) _upPressed = true;
        else if (ev.IsActionReleased("up")) _upPressed = false;

        if (ev.IsActionPressed("jump"))
        {
            _startJump = true;
            _endJumpEarly = false;
        }
        else if (ev.IsActionReleased("jump")) _endJumpEarly = true;

        if (ev.IsActionPressed("dash")) _startDash = true;

        // The else branch runs for every other event, so any other key or joypad button press
        // disarms a pending restart.
        if (ev.IsActionPressed("restart"))
        {
            if (_waitingForRestartConfirm)
            {
                _waitingForRestartConfirm = false;
                GameManager.Instance.Restart();
            }
            else _waitingForRestartConfirm = true;
        }
        else if (ev is InputEventKey eventKey && eventKey.Pressed || ev is InputEventJoypadButton eventJoyButton && eventJoyButton.Pressed)
            _waitingForRestartConfirm = false;
    }

    public void SetIsAlive(bool isAlive) => IsAlive = isAlive;

    /// <summary>
    /// Called when a crusher collides with the player.
    /// </summary>
    /// <param name="direction">Direction to move the player in.</param>
    public void HitCrusher(Vector2 direction) => _crusherDirection = direction;

    /// <summary>
    /// Runs the full movement pipeline described in the overview and ends with MoveAndSlide.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        HorizontalMovement = 0f;
        // While interacting, dead or with the console open, stored presses are dropped and input
        // stays 0, so nothing carries over to later ticks.
        if (_interactor.CurrentlyInteractingWith != null || !IsAlive || DevConsole.Instance.Visible)
        {
            _startJump = false;
            _startDash = false;
            _endJumpEarly = false;
            _downPressed = false;
            _upPressed = false;
        }
        else HorizontalMovement = Input.GetAxis("left", "right");
        if (HorizontalMovement != 0)
            LastNonZeroHorizontalMovement = HorizontalMovement;

        // Dead players stop at once. The timers don't advance.
        if (!IsAlive)
        {
            Velocity = Vector2.Zero;
            return; // stop all movement.
        }

        // On floor related events
        bool wasOnFloor = IsGrounded;
        IsGrounded = IsOnFloor();

        // Landing disables the slope launch, unless the new floor is steep, in which case the
        // block below sets the timer back to 0.
        if (!wasOnFloor && IsGrounded)
        {
            _isOnSlopeTimer = 999; // Yeah, just disables cheat.
        }
        else if (wasOnFloor && !IsGrounded)
        {
            _coyoteTimer = COYOTE_TIME;
        }

        if (IsGrounded)
        {
            GroundNormal = GetFloorNormal();
            _usedAirAction = false;
            // Mathf.Cos works in radians, so this is cos(30 rad) ≈ 0.154. Any floor tilted more
            // than about 8.9° counts as a slope.
            if (Mathf.Abs(GroundNormal.X) > Mathf.Cos(30f))
            {
                _isOnSlopeTimer = 0;
                _lastSlopeNormal = GroundNormal;
            }
            else _isOnSlopeTimer += (float)delta;
        }

        bool wasGrabbingWall = IsGrabbingWall;
        if (IsOnWall() || IsGrabbingWall)
        {
            WallNormal = GetWallNormal();

            // On the ground the grab simply follows whether the player pushes into the wall. In
            // the air it can only start by pushing into the wall, and it ends through the checks
            // below.
            if (IsGrounded)
                IsGrabbingWall = Mathf.Sign(HorizontalMovement) == -Mathf.Sign(WallNormal.X);
            else if (CanWallCling)
            {
                if (!IsGrabbingWall && Mathf.Sign(HorizontalMovement) == -Mathf.Sign(WallNormal.X))
                {
                    IsGrabbingWall = true;
                    IsGrabbingCeiling = false;
                    _fallingOffWall = false;
                }
            }
            else IsGrabbingWall = false;
        }

        // slow the fall and allow a jump for a bit after grabbing a wall
        if (wasGrabbingWall != IsGrabbingWall && IsGrabbingWall)
        {
            // A new grab slows the fall and opens a coyote window for the wall jump.
            _wallGrabSlowTimer = WALLGRAB_SLOWFALL_TIME;
            _coyoteTimer = COYOTE_TIME;
        }

        // Starting or releasing a grab re-arms the climb.
        if (wasGrabbingWall != IsGrabbingWall && CanWallClimb)  // regrab wall
        {
            _usedWallClimb = false;
        }

        if (IsGrabbingWall)
        {
            // if we aren't on the floor, then we do wall jump
            if (!IsGrounded)
            {
                // Only an airborne grab makes the next jump a wall jump. The flag clears once the
                // coyote timer reaches 0.
                _wallGrabJump = true;
            }
            bool stillOnWall;
            // The wall counts as the same when its normal is within about 25° of the stored one
            // (dot product > 0.9).
            if (IsOnWall())
                stillOnWall = GetWallNormal().Dot(WallNormal) > 0.9f;
            else
            {
                // instead of using IsOnWall, we do ray checks. (since the walls are thing 1 pixel edges)
                _cachedCollision = MoveAndCollide(-WallNormal, testOnly: true, safeMargin: SafeMargin, recoveryAsCollision: true);
                // A one-unit test move into the wall stands in for IsOnWall, and a normal that is
                // mostly horizontal (|X| > 0.75) counts as a wall.
                stillOnWall = (_cachedCollision != null && Mathf.Abs(_cachedCollision.GetNormal().X) > 0.75f);
            }
            if (!stillOnWall) // if the wall has dissappeared under us
            {
                IsGrabbingWall = false;
            }
            // holding away peels the wall grab off after a time
            if (Mathf.Sign(HorizontalMovement) == Mathf.Sign(WallNormal.X))
            {
                // The first tick of holding away arms the 0.07 s timer. The grab releases once it
                // runs out. Zero input has sign 0 and never counts as holding away.
                if (!_fallingOffWall)
                {
                    _fallingOffWallTimer = WALLGRAB_FALLOFF_TIME;
                    _fallingOffWall = true;
                }
                else
                {
                    _fallingOffWallTimer -= (float)delta;
                    if (_fallingOffWallTimer <= 0)
                        IsGrabbingWall = false;
                }
            }
            else
            {
                _fallingOffWall = false;
            }
        }

        // if not grabbing ceiling, and we are next to a ceiling while we are pressing up, let's grab the ceiling
        bool wasGrabbingCeiling = IsGrabbingCeiling;
        // Starts a grab only when a probe one unit up hits a mostly horizontal surface (|normal.Y|
        // > 0.6), the player is airborne, up is held and the cooldown is over.
        if (!IsGrabbingCeiling)
        {
            if (CanGrabCeiling)
            {
                _cachedCollision = MoveAndCollide(Vector2.Up, testOnly: true, safeMargin: SafeMargin, recoveryAsCollision: true);
                if ((_cachedCollision != null) && Mathf.Abs(_cachedCollision.GetNormal().Y) > 0.6f && _ceilGrabCooldown <= 0 && !IsGrounded && !IsGrabbingCeiling && _upPressed)
                {
                    CeilingNormal = _cachedCollision.GetNormal();
                    // Moves the body up to the ceiling, then back by SafeMargin along the normal.
                    GlobalPosition += _cachedCollision.GetTravel() + CeilingNormal * SafeMargin;
                    IsGrabbingWall = false;
                    IsGrabbingCeiling = true;
                    _ceilGrabTimer = 0;
                    CeilingTouchDirection = HorizontalMovement;
                }
            }
        }
        else
        {
            // While grabbing, this probes toward the ceiling. The grab ends when the ceiling is
            // gone, up is released, down is pressed or the 1 s limit is passed.
            _cachedCollision = MoveAndCollide(-CeilingNormal, testOnly: true, safeMargin: SafeMargin, recoveryAsCollision: true);
            bool onCeiling = _cachedCollision != null && Mathf.Abs(_cachedCollision.GetNormal().Y) > 0.6f;

            _ceilGrabTimer += (float)delta;
            if (!onCeiling || !_upPressed || _downPressed || _ceilGrabTimer > CEILING_GRAB_TIME)
            {
                IsGrabbingCeiling = false;
            }
        }

        // Velocity horizontal movement things
        Vector2 vel = Velocity;

        // Crusher hit
        if (_crusherDirection != null)
        {
            // A crusher hit cancels all grabs. For example, direction (1,0) adds about 364.9 to X
            // and gives 0.2 s without gravity, while (0,−1) throws the player upward with no
            // gravity-free time.
            IsGrabbingCeiling = false;
            IsGrabbingWall = false;

            // Add speed in crush direction
            vel += CRUSHER_VELOCITY_BOOST * (Vector2)_crusherDirection;

            // set horizontal ignore gravity
            _ignoreGravityTime = CRUSHER_HORIZONTAL_IGNORE_GRAVITY_TIME * Mathf.Abs(_crusherDirection.Value.X);

            // reset crusher direction
            _crusherDirection = null;
        }

        if (_startJump)
        {
            // Jumping during a dash turns gravity back on for the rest of the dash.
            if (IsDashing) _dashJump = true;

            // Down plus jump on a one-way platform drops through it instead of jumping. Mask 1
            // leaves out the layer that IsOnOneWay checks.
            if (_downPressed && IsOnOneWay())
            {
                _fallingThroughOneWays = true;
                CollisionMask = 1;
            }
            // Normal jump || coyote jump || wall jump || double jump
            else if (IsGrounded || _coyoteTimer > 0 || ((IsGrabbingWall && CanWallJump) || (!_usedAirAction && CanAirJump)))
            {
                // Takes the wall jump path whenever _wallGrabJump is set, even if the jump was
                // allowed by coyote time or the air jump.
                if (_wallGrabJump) // Starting wall jump
                {
                    StartWallJump?.Invoke();
                    _wallGrabJumpTimer = 0;
                    LastJumpWasOpposite = false;
                    IsWallJumping = true;
                }
                else // Normal Jump
                {
                    StartJump?.Invoke();
                    IsWallJumping = false;
                    // True above 16 units/s when the input isn't in the direction of motion, zero
                    // input included. For example, vel.X = 100 with input −1 gives 100 − 200 =
                    // −100, inside the ±152 clamp.
                    LastJumpWasOpposite = Mathf.Abs(Velocity.X) > 16 && !(Mathf.Sign(Velocity.X) == Mathf.Sign(HorizontalMovement));
                }

                // coyote jump counts as a ground jump
                bool isAirJump = !IsGrounded && _coyoteTimer <= 0 && !_wallGrabJump;
                // IsJumping affects horizontal movement
                LastJumpDirection = Mathf.Sign(Velocity.X);
                // isAirJump leaves out coyote jumps and wall jumps, so only real air jumps use up
                // _usedAirAction.
                IsJumping = true;
                IsGrounded = false;
                _coyoteTimer = 0;

                if (LastJumpWasOpposite)
                {
                    vel.X += HorizontalMovement * JUMP_HORIZONTAL_BACK_SPEED;
                    vel.X = Mathf.Clamp(vel.X, -MOVE_SPEED, MOVE_SPEED);
                }

                // A jump that already rises faster than the jump speed keeps it and gains the
                // boost. For example, −364.9 becomes about −466.1.
                if (vel.Y > -JUMP_VELOCITY || isAirJump)
                {
                    // negative is up; the jump
                    vel.Y = -JUMP_VELOCITY;
                }
                else
                {
                    // crusher: special small boost to prevent jumping height loss
                    vel.Y -= CRUSHER_JUMP_BOOST;
                }


                _jumpAccelerationTimer = 0;

                if (_wallGrabJump) // if we are jumping away from the wall, we stop grabbing it.
                {
                    // The horizontal speed is replaced, not added to. On a vertical wall the
                    // result is (±160, −258), since normal.Y adds nothing.
                    vel.X = WallNormal.X * WALL_JUMP_XSPEED;
                    vel.Y += WallNormal.Y * WALL_JUMP_YSPEED;
                    IsGrabbingWall = false;
                }

                if (isAirJump)
                {
                    _usedAirAction = true;
                }
            }
            _startJump = false;
        }

        // Running off the top of a steep slope, within 0.06 s and faster than MOVE_SPEED, launches
        // the player upward. For example, a 45° normal gives an angle ratio of 0.5, so speed 300
        // subtracts 150 from vel.Y.
        if (wasOnFloor && !IsGrounded && _lastSlopeNormal.Y < 0 && _isOnSlopeTimer < IS_ON_SLOPE_CHEAT
        && Mathf.Abs(Velocity.X) > MOVE_SPEED && Mathf.Sign(_lastSlopeNormal.X) == -Mathf.Sign(Velocity.X))
        {
            float angle = Mathf.Abs(Vector2.Up.AngleTo(_lastSlopeNormal)) / (Mathf.Pi / 2);
            float cheat = angle * Mathf.Abs(Velocity.X);
            vel.Y -= cheat;
        }

        // Holding up on a grabbed wall starts the one climb this grab allows.
        if (IsGrabbingWall && CanWallCling && _upPressed && !_usedWallClimb && CanWallClimb)
        {
            IsWallClimbing = true;
            _usedWallClimb = true;
            _wallClimbTimer = WALLCLIMB_TIME;
        }

        // The climb sets the velocity straight up the wall at 48 / 0.33 ≈ 145.5. Losing the wall
        // mid-climb cuts that speed. Finishing the climb refreshes the slow-fall timer.
        if (IsWallClimbing)
        {
            if (!IsGrabbingWall)
            {
                IsWallClimbing = false;
                vel += -GetUpWall() * WALLCLIMB_OVERTOP_SHORTEN;
            }
            else if (_wallClimbTimer <= 0)
            {
                IsWallClimbing = false;
                // set the wall grabbing slow fall timer higher
                _wallGrabSlowTimer = WALLGRAB_SLOWFALL_TIME;
            }
            else
            {
                vel = GetUpWall() * WALLCLIMB_DISTANCE / WALLCLIMB_TIME;
                _wallClimbTimer -= (float)delta;
            }
        }

        // A release starts a 0.1 s cooldown before the next ceiling grab. A new grab starts the
        // player sliding along the ceiling at 202.
        _ceilGrabCooldown = Mathf.Max(_ceilGrabCooldown - (float)delta, 0);
        if (wasGrabbingCeiling && !IsGrabbingCeiling)
        {
            _ceilGrabCooldown = CEILING_GRAB_COOLDOWN;
        }
        else if (!wasGrabbingCeiling && IsGrabbingCeiling)
        {
            vel = GetAlongCeiling() * 202f;
        }

        // Dashing ends once the dash time is up or the horizontal speed
        // drops to the terminate speed (48)
        if (IsDashing && (_dashTimer >= DASH_TIME || Mathf.Abs(vel.X) <= DASH_TERMINATE_SPEED))
        {
            IsDashing = false;
        }
        // Almost no horizontal speed from the last move, for example after hitting a wall, also
        // ends the dash.
        if (Mathf.Abs(Velocity.X) < 1f) IsDashing = false;

        // Down plus dash drops through a one-way platform, or fast-falls at the top fall speed in
        // the air. Otherwise the dash follows the same ground, coyote, wall or air rules as the
        // jump.
        if (_startDash && !IsDashing && CanDash)
        {
            IsJumping = false;
            IsWallJumping = false;
            // make it fast fall mode
            if (_downPressed && IsOnOneWay())
            {
                _fallingThroughOneWays = true;
                CollisionMask = 1;
            }
            else if (_downPressed && !IsGrounded)
            {
                vel.Y = MAX_FALLING_SPEED;
            }
            else // dash
            if (IsGrounded || _coyoteTimer > 0 || ((IsGrabbingWall && CanWallJump) || (!_usedAirAction && CanAirDash)))
            {
                StartDash?.Invoke();
                IsDashing = true;
                // The curve's starting speed is the threshold. For example, 0.5 × 288 = 144, so a
                // dash started at 200 preserves that speed.
                _dashPreserve = Mathf.Abs(vel.X) > dashCurve.Sample(0) * _dashMultiplier;
                // When grabbing a wall, the dash goes away from it. The raw axis value is used, so
                // its size as well as its sign sets the dash speed.
                _dashDirection = IsGrabbingWall ? WallNormal.X : LastNonZeroHorizontalMovement;
                _dashCooldownTimer = 0;
                _dashTimer = 0;
                _dashDecel = 0;
                vel.Y = 0;
                _dashJump = false;
            
                // coyote dash counts as a ground dash
                bool isAirDash = !IsGrounded && _coyoteTimer <= 0 && !_wallGrabJump;
                if (isAirDash)
                {
                    _usedAirAction = true;
                }
            }
        }

        _startDash = false;

        // also slide if sign of movement = sign of a wall and we are also holding down
        bool wantsToSlide = CanSlide && IsGrounded && !IsJumping && !IsDashing && GetFloorAngle() > Mathf.DegToRad(30f) && GetFloorNormal().X * HorizontalMovement > 0;
        // A slide starts only when down is held on ground steeper than 30° with input pointing
        // downhill. It then continues while those slope conditions hold, even after down is
        // released.
        if (wantsToSlide && _downPressed && !IsSliding)
        {
            IsSliding = true;
        }
        else if (!wantsToSlide && IsSliding)
        {
            IsSliding = false;
        }
        if (IsSliding)
        {
            // Angle divided by 90°. For example, on 45° a landing adds half of the previous fall
            // speed downhill, and each tick adds (240 + 960)·dt, capped at ±880.
            float inverseAngleRatio = GetFloorAngle() / Mathf.DegToRad(90f);
            if (!wasOnFloor)
            {
                vel.X += inverseAngleRatio * _oldVelocity.Y * Mathf.Sign(GroundNormal.X);
            }
            float gravitySlideSpeed = inverseAngleRatio * GRAVITY * 0.75f * (float)delta;
            vel.X += (gravitySlideSpeed + ACCELERATION * (float)delta) * Mathf.Sign(GetFloorNormal().X);
            vel.X = Mathf.Clamp(vel.X, -MAX_SLIDE_SPEED, MAX_SLIDE_SPEED);
        }

        // check if still pressing off the one-way
        if (_fallingThroughOneWays && !_downPressed)
        {
            // Releasing down restores the full collision mask.
            _fallingThroughOneWays = false;
            CollisionMask = 3;
        }

        // Mutations, acceleration/decceleration, gravity
        if (IsJumping)
        {
            // if jump accel timer is done
            if (_jumpAccelerationTimer >= SHORT_JUMP_TIME)
            {
                // After SHORT_JUMP_TIME the jump can't be cut. Gravity applies during the jump
                // either way.
                IsJumping = false;
                IsWallJumping = false;
            }
            // otherwise, if they early released
            else if (_endJumpEarly)
            {
                // Adds 258.0 − 175.3 ≈ 82.7. A release on the first tick leaves exactly the short
                // jump's launch speed, which peaks near 24 instead of 52.
                vel.Y += JUMP_VELOCITY - JUMP_VELOCITY_SHORT;
                IsJumping = false;
                IsWallJumping = false;
            }
            _jumpAccelerationTimer += (float)delta;
        }

        // dash
        if (IsDashing)
        {
            // Within DASH_TIME the normalized time runs from 0 to 1. Gravity and input
            // acceleration are skipped while dashing.
            float mod = dashCurve.Sample(_dashTimer / DASH_TIME);
            IsDashStopping = Mathf.Sign(_dashDirection) != Mathf.Sign(HorizontalMovement) && Mathf.Abs(HorizontalMovement) > 0.000001f && _dashTimer >= DASH_MIN_TIME;
            // Braking builds up by DASH_DECEL·dt per tick, so 0.1 s of opposite input subtracts
            // 96.
            if (IsDashStopping) _dashDecel += DASH_DECEL * (float)delta;
            if (!_dashPreserve)
            {
                vel.X = (mod * _dashMultiplier - _dashDecel) * _dashDirection;
            }
            else
            {
                vel.X -= _dashDirection * _dashDecel;
            }
            // Keeps the speed from crossing zero against the dash direction. For example,
            // direction 1 with vel.X = −20 gives 0.
            vel.X = _dashDirection * Mathf.Max(vel.X * _dashDirection, 0);
            _dashTimer += (float)delta;
            if (_dashJump) vel.Y += (float)delta * GRAVITY;
        }
        else if (IsGrabbingCeiling)
        {
            // Keeps only the speed along the ceiling and lowers it by 240/s down to 0, so 202
            // stops after about 0.84 s.
            float unmodifiedValue = vel.Dot(GetAlongCeiling());
            unmodifiedValue = Mathf.Max(unmodifiedValue - CEILING_SLIDE_DECEL * (float)delta, 0);
            vel = GetAlongCeiling() * unmodifiedValue;
        }
        else if (_ignoreGravityTime <= 0)
        {
            // lerp x velocity towards target base on horizontal movement
            float targetSpeed;
            // With no input in the air, the current speed clamped to ±152 is the target, so there
            // is no air drag below MOVE_SPEED.
            if (IsGrounded || HorizontalMovement < 0 || HorizontalMovement > 0)
            {
                targetSpeed = HorizontalMovement * MOVE_SPEED;
            }
            else
            {
                targetSpeed = Mathf.Clamp(vel.X, -MOVE_SPEED, MOVE_SPEED);
            }
            float targetCorrection = Mathf.Sign(targetSpeed - vel.X);

            bool isntHoldingToReverse = HorizontalMovement == 0 || Mathf.Sign(HorizontalMovement) == targetCorrection;
            float a = 0;
            // In the air, acceleration stays 0 until WALL_JUMP_NO_ACCEL_TIME has passed since the
            // last wall jump.
            if (IsGrounded) a = isntHoldingToReverse ? ACCELERATION : DECELERATION_OVERSPEED;
            else if (_wallGrabJumpTimer > WALL_JUMP_NO_ACCEL_TIME) a = isntHoldingToReverse ? AIR_ACCELERATION : AIR_DECELERATION_OVERSPEED;

            vel.X = Mathf.MoveToward(vel.X, targetSpeed, a * (float)delta);

            // vertical movement
            if (!IsWallClimbing)
            {
                if (IsGrabbingWall)
                {
                    // A falling player eases toward the chosen fall cap along the wall. A rising
                    // player is braked at 800/s. MoveToward acts on the whole vector, so X changes
                    // too.
                    if (vel.Y >= 0)
                    {
                        // leave a timer, where we refrain from wallsliding.
                        float maxFall;
                        if (_wallGrabSlowTimer > 0) maxFall = WALLGRAB_MAX_SLOWFALL;
                        else if (_downPressed) maxFall = WALLGRAB_MAX_FASTFALL;
                        else maxFall = WALLGRAB_MAX_FALL;

                        Vector2 maxVel = -GetUpWall() * maxFall;
                        if (maxVel.Y > vel.Y) vel = vel.MoveToward(maxVel, WALLGRAB_GRAVITY * (float)delta);
                        else vel = vel.MoveToward(maxVel, WALLGRAB_UP_DECEL * (float)delta);
                    }
                    else if (vel.Y < 0) // if they are premature ending a wall grab up wall jump
                    {
                        vel += -GetUpWall() * WALLGRAB_UP_DECEL * (float)delta;
                    }
                }
                else
                {
                    // Normal gravity is applied when not grabbing a wall.
                    vel.Y += (float)delta * GRAVITY;
                }
            }
        }

        // These timers never drop below 0. _wallGrabJumpTimer only counts up.
        _wallGrabSlowTimer = Mathf.Max(_wallGrabSlowTimer - (float)delta, 0);




        _coyoteTimer = Mathf.Max(_coyoteTimer - (float)delta, 0);

        _ignoreGravityTime = Mathf.Max(_ignoreGravityTime - (float)delta, 0);

        _wallGrabJumpTimer += (float)delta;

        // make sure that we can't float some horizontal velocity in falling
        if (Mathf.Abs(vel.X) < SNAP_TO_ZERO_XSPEED && Mathf.Abs(vel.X) > 0.000001f && Mathf.Abs(HorizontalMovement) < 0.000001f) vel.X = 0;
        // Landing re-arms the wall climb and raises Grounded.
        if (!wasOnFloor && IsGrounded)
        {
            Grounded?.Invoke();
            _usedWallClimb = false;
        }

        // The wall jump window ends with the coyote timer.
        if (_coyoteTimer == 0) _wallGrabJump = false;

        // Caps falling speed at 768. Upward speed isn't capped.
        vel.Y = Mathf.Min(vel.Y, MAX_FALLING_SPEED);

        // Keeps last tick's velocity for the slide's landing conversion.
        _oldVelocity = Velocity;
        Velocity = vel;

        float final_floor_length = Mathf.Abs(vel.X);
        // Moving uphill, with input sign opposite to the ground normal's X sign, the snap distance
        // uses at most the dash's peak speed. For example, 152·(1/60) + 3.2 ≈ 5.73, never less
        // than 1.
        if (Mathf.Sign(GroundNormal.X) == -Mathf.Sign(Velocity.X))
            final_floor_length = Mathf.Min(_maxDashSpeed, Mathf.Abs(vel.X));
        FloorSnapLength = Mathf.Max(1, final_floor_length * (float)delta + 3.2f);
        MoveAndSlide();
    }

    /// <summary>
    /// Returns the normal vector pointing up along WallNormal.
    /// </summary>
    Vector2 GetUpWall()
    {
        // Rotates the wall normal a quarter turn. A vertical wall on either side gives (0,−1),
        // which is up in Godot's y-down space.
        return WallNormal.X > 0 ? new Vector2(WallNormal.Y, -WallNormal.X) : new Vector2(-WallNormal.Y, WallNormal.X);
    }

    /// <summary>
    /// Returns the vector along CeilingNormal in the ceiling touch direction.
    /// </summary>
    Vector2 GetAlongCeiling()
    {
        // For a ceiling normal (0,1), a positive direction gives (1,0). Zero or a negative
        // direction gives (−1,0).
        return CeilingTouchDirection > 0 ? new Vector2(CeilingNormal.Y, -CeilingNormal.X) : new Vector2(-CeilingNormal.Y, CeilingNormal.X);
    }

    /// <summary>
    /// Ends a drop-through early and restores collision mask 3.
    /// </summary>
    public void ForceStopOneWayFall()
    {
        _fallingThroughOneWays = false;
        CollisionMask = 3;
    }

    /// <summary>
    /// Checks the collisions from the last MoveAndSlide for one whose normal matches the floor
    /// normal and whose collider's layer bitmask is exactly 2.
    /// </summary>
    bool IsOnOneWay()
    {
        for (int i = 0; i < GetSlideCollisionCount(); i++)
        {
            KinematicCollision2D collision = GetSlideCollision(i);
            if (collision.GetNormal().IsEqualApprox(GetFloorNormal()))
            {
                if (PhysicsServer2D.BodyGetCollisionLayer(collision.GetColliderRid()) == 2) return true;
            }
        }
        return false;
    }
}
