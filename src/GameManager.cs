/*
 * Runs the platformer session as a single scene-wide manager. On ready it looks up its UI and
 * world nodes, binds three ink story functions and starts the game. Starting awaits world
 * initialization, picks a spawn, creates the player and enters the level that contains it.
 * Restart, game over, reload and day end all move the player and then call EnterCurrentLevel,
 * which hands off to PlayerEnteredLevel. Checkpoints come from a delayed task that waits until the
 * player is grounded, and game over returns the player to the last one. Player stays null until
 * StartGame's awaited initialization finishes.
 */
using Godot;
using MailPlatformer.story;
using System;
using MailPlatformer.ink;
using MailPlatformer.platformer.Ldtk;
using System.Linq;
using MailPlatformer.platformer.Entities;
using System.Threading.Tasks;
using System.IO;

namespace MailPlatformer.platformer;

[ScriptPath("res://src/platformer/GameManager.cs")]
public partial class GameManager : Node
{
    /// <summary>
    /// Name of the level that is searched first for a spawn when the game starts.
    /// </summary>
    const string SPAWN_LEVEL_NAME = "MainSpawn";
    const string PLAYER_SCENE_PATH = "res://scenes/entities/player.tscn";

    // Public statics
    public static GameManager Instance { get; private set; }

    // Public members
    public StoryUI StoryUI { get; private set; }
    public Camera Camera { get; private set; }
    public PlayerController Player { get; private set; }
    public Godot.Control InteractPrompt {get; private set;}
    public NLdtkLevel CurrentLevel { get; private set; }
    /// <summary>
    /// Taken from the starting spawn when its day is zero or more, and incremented by EndTheDay,
    /// which also writes it to the story's "day" variable.
    /// </summary>
    public int Day { get; private set; }

    /// <summary>
    /// Raised from PlayerEnteredLevel after the level has been told the player arrived.
    /// </summary>
    public event Action<NLdtkLevel> NewLevelEntered;
    
    // Private members
    NLdtkWorld _world;
    Control _fullscreenFade;
    /// <summary>
    /// The last spawn flagged primary in the world; EndTheDay sends the player here.
    /// </summary>
    PlayerSpawn _primaryPlayerSpawn;
    Control _introContainer;
    /// <summary>
    /// Where OnGameOver puts the player back; Checkpoint writes it and EndTheDay resets it to zero.
    /// </summary>
    Vector2 _checkpointPosition;

    /// <summary>
    /// Created only when running from the editor, so it stays null in exported builds.
    /// </summary>
    FileSystemWatcher _levelWatcher;

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _Ready()
    {
        StoryUI = GetNode<StoryUI>("%Story");
        Camera = GetNode<Camera>("%Camera");
        InteractPrompt = GetNode<Control>("%InteractPrompt");
        _fullscreenFade = GetNode<Control>("%FullscreenFade");
        _introContainer = GetNode<Control>("%IntroContainer");
        _world = GetNode<NLdtkWorld>("Platformer/World");

        // Watch for level file changes
        if (OS.HasFeature("editor")) {
            // The world file is watched through its directory plus a file-name filter;
            // GetDirectoryName gives null for a root path, which throws here.
            var levelPath = ProjectSettings.GlobalizePath(NLdtkWorld.worldPath);
            _levelWatcher = new();
            _levelWatcher.Path = Path.GetDirectoryName(levelPath) ?? throw new InvalidOperationException();
            _levelWatcher.Filter = Path.GetFileName(levelPath);
            // Only write-time changes raise events, so saving the level file triggers a reload.
            _levelWatcher.NotifyFilter = NotifyFilters.LastWrite;
            _levelWatcher.Changed += OnLevelChanged;
            _levelWatcher.EnableRaisingEvents = true;
            GD.Print($"Watching for level changes at {_levelWatcher.Path}/{_levelWatcher.Filter}");
        }

        StoryUI.Initialize();
        // Ink calls these by name, so the names must match the external function declarations in
        // the story.
        StoryUI.Story.BindExternalFunction<string>("give_ability", GivePlayerAbility);
        StoryUI.Story.BindExternalFunction("end_day", EndTheDay);
        StoryUI.Story.BindExternalFunction<string>("open_door", OpenDoor);

        // StartGame is async void, so _Ready returns before the world has finished initializing.
        StartGame();
    }

    public override void _ExitTree()
    {
        Instance = null;
    }

    async void StartGame() {
        await _world.Initialize();
        // GetSpawnInLevel throws if no level has this name, and returns null if that level has no
        // enabled spawn.
        var initialSpawn = GetSpawnInLevel(SPAWN_LEVEL_NAME);
        if (initialSpawn == null) {
            throw new InvalidOperationException("No spawn in MainSpawn!");
        }
        // Every primary spawn is visited; if there are several, an error is printed and the last
        // one found is kept.
        foreach (var primarySpawn in _world.GetChildrenRecursive<PlayerSpawn>().Where(candidate => candidate.isPrimary)) {
            if (_primaryPlayerSpawn != null) {
                GD.PrintErr("Two primary spawns detected!");
            }
            _primaryPlayerSpawn = primarySpawn;
        }
        if (initialSpawn == null) {
            initialSpawn = _primaryPlayerSpawn;
        }
        if (initialSpawn == null) {
            GD.PrintErr("No player spawn found!");
            return;
        }

        

        // Get player
        var playerScene = GD.Load<PackedScene>(PLAYER_SCENE_PATH);
        Player = playerScene.Instantiate<PlayerController>();
        // Vector2.Up is (0, -1) in Godot, so the player appears one unit above the spawn point.
        Player.GlobalPosition = initialSpawn.GlobalPosition + Vector2.Up;
        Player.CanDash = true;
        // Starting abilities come from the chosen spawn's flags, while dash and slide are always
        // granted.
        Player.CanWallCling = initialSpawn.canWallCling;
        Player.CanWallClimb = initialSpawn.canWallCling;
        Player.CanWallJump = initialSpawn.canWallCling;
        Player.CanAirDash = initialSpawn.canAirAction;
        Player.CanAirJump = initialSpawn.canAirAction;
        Player.CanSlide = true;
        Player.CanGrabCeiling = initialSpawn.canSlide;
        Player.CanAttack = initialSpawn.canAttack;
        // A negative day on the spawn leaves Day at its current value.
        if (initialSpawn.day >= 0) {
            Day = initialSpawn.day;
        }

        var platformer = GetNode("Platformer");
        platformer.AddChild(Player);
        // Index 1 makes the player the second child of Platformer, which fixes its place in draw
        // and processing order.
        platformer.MoveChild(Player, 1);
        Camera.SetPlayer(Player);
        EnterCurrentLevel();
    }

    public void MovePlayerToLevel(string levelName) {
        var spawn = GetSpawnInLevel(levelName) ?? throw new InvalidOperationException($"No spawn found in level {levelName}!");
        Player.GlobalPosition = spawn.GlobalPosition + Vector2.Up;
        EnterCurrentLevel();
    }

    PlayerSpawn GetSpawnInLevel(string levelName) {
        NLdtkLevel level = null;
        // The loop does not stop at the first match, so if two levels share a name the last one is
        // used.
        foreach (var candidate in _world.levels) {
            if (candidate.LevelName == levelName) {
                level = candidate;
            }
        }
        if (level == null) {
            throw new InvalidOperationException($"Level with name {levelName} not found!");
        }
        PlayerSpawn targetSpawn = null;
        foreach (var candidate in level.GetChildrenRecursive<PlayerSpawn>()) {
            if (!candidate.enabled) {
                continue;
            }
            // The strict comparison means that among enabled spawns with equal top priority the
            // first one found wins.
            if (targetSpawn == null || targetSpawn.priority < candidate.priority) {
                targetSpawn = candidate;
            }
        }
        return targetSpawn;
    }

    void EnterCurrentLevel() {
        foreach (var level in _world.levels) {
            // Levels are checked in world order and the first one containing the player becomes
            // current.
            if (level.Contains(Player)) {
                PlayerEnteredLevel(level);
                return;
            }
        }
        throw new InvalidOperationException("Player spawned not in a level!");
    }

    public void DebugSetDay(int day) {
        // Each flag is only ever turned on. For example, day 3 grants dash, the three wall
        // abilities, air dash and air jump, and leaves slide, ceiling grab and attack unchanged.
        Player.CanDash = day >= 1 || Player.CanDash;
        Player.CanWallCling = day >= 2 || Player.CanWallCling;
        Player.CanWallClimb = day >= 2 || Player.CanWallClimb;
        Player.CanWallJump = day >= 2 || Player.CanWallJump;
        Player.CanAirDash = day >= 3 || Player.CanAirDash;
        Player.CanAirJump = day >= 3 || Player.CanAirJump;
        Player.CanSlide = day >= 4 || Player.CanSlide;
        Player.CanGrabCeiling = day >= 4 || Player.CanGrabCeiling;
        Player.CanAttack = day >= 5 || Player.CanAttack;
        Day = day;

        // The old story value is read only for the log line.
        var prevDay = StoryUI.Story.FetchVariable<int>("day");
        StoryUI.Story.StoreVariable("day", day);
        GD.Print($"Day changed: {prevDay}->{StoryUI.Story.FetchVariable<int>("day")}");
    }

    /// <summary>
    /// Called from ink with one of the names below; an unknown name is logged and changes nothing.
    /// </summary>
    public void GivePlayerAbility(string ability) {
        if (ability == "dash") {
            Player.CanDash = true;
            return;
        }
        if (ability == "wall_cling") {
            Player.CanWallCling = true;
            return;
        }
        if (ability == "wall_climb") {
            Player.CanWallClimb = true;
            return;
        }
        if (ability == "wall_jump") {
            Player.CanWallJump = true;
            return;
        }
        if (ability == "air_jump") {
            Player.CanAirJump = true;
            return;
        }
        if (ability == "air_dash") {
            Player.CanAirDash = true;
            return;
        }
        if (ability == "slide") {
            Player.CanSlide = true;
            return;
        }
        if (ability == "ceiling_slide") {
            Player.CanGrabCeiling = true;
            return;
        }
        if (ability == "attack") {
            Player.CanAttack = true;
            return;
        }
        GD.PrintErr($"Tried to unlock ability {ability} but it doesn't map to any known ability!");
    }

    void OnLevelChanged(object sender, FileSystemEventArgs e) {
        GD.Print("Level changed! Reloading");
        // FileSystemWatcher raises Changed on a worker thread, so the reload is deferred to run on
        // the main thread.
        Callable.From(Reload).CallDeferred();
    }

    public async void Reload() {
        // The player is marked not alive while the world rebuilds, then re-enters whichever level
        // now contains its position.
        Player.SetIsAlive(false);
        await _world.Initialize();
        EnterCurrentLevel();
        Player.SetIsAlive(true);
    }

    public async void Restart() {
        Player.SetIsAlive(false);
        // With delay the fade lasts 0.6 seconds (a 0.2 wait, a 0.2 fade to black and a 0.2 wait),
        // so the move happens behind a black screen.
        await FadeOut(true);
        // Re-runs spawn selection for the current level instead of using the checkpoint.
        MovePlayerToLevel(CurrentLevel.LevelName);
        Player.SetIsAlive(true);
        await FadeIn();
    }

    async void EndTheDay() {
        await FadeOut(true);
        Day = Day + 1;
        StoryUI.Story.StoreVariable("day", Day);
        // Set again by the delayed checkpoint scheduled below once the player has landed near the
        // primary spawn.
        _checkpointPosition = Vector2.Zero;
        Player.GlobalPosition = _primaryPlayerSpawn.GlobalPosition;
        EnterCurrentLevel();
        DoCheckpointAfterDelay();
        await FadeIn();
    }

    void OpenDoor(string doorIid) {
        foreach (var level in _world.levels) {
            foreach (var entity in level.Entities) {
                // Only entities whose node is a Door are compared by LDtk instance id, and the
                // first match in world order is opened.
                if (entity.node is Door door && entity.ldtkEntity.Iid == doorIid) {
                    door.Open();
                    return;
                }
            }
        }
        GD.PushError($"Tried to open door {doorIid} but we couldn't find it in any level!");
    }

    /// <summary>
    /// Fades the full-screen overlay to opaque by tweening its self-modulate alpha; delay adds a
    /// 0.2 second pause before and after the fade.
    /// </summary>
    async Task FadeOut(bool delay) {
        var tween = CreateTween();
        if (delay) {
            tween.TweenInterval(0.2f);
        }
        tween.TweenProperty(_fullscreenFade, "self_modulate:a", 1f, 0.2f);
        if (delay) {
            tween.TweenInterval(0.2f);
        }
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    async Task FadeIn() {
        var tween = CreateTween();
        tween.TweenProperty(_fullscreenFade, "self_modulate:a", 0f, 0.2f);
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    public async void OnGameOver() {
        // Ignores repeated game-over calls while a respawn is under way, because the player stays
        // not alive until the fade ends.
        if (!Player.IsAlive) {
            return;
        }
        Player.SetIsAlive(false);
        await FadeOut(true);
        // Sends the player back to the last checkpoint rather than to a spawn, then finds the
        // level that contains that position.
        Player.GlobalPosition = _checkpointPosition;
        EnterCurrentLevel();
        Player.SetIsAlive(true);
        await FadeIn();
    }

    public void PlayerEnteredLevel(NLdtkLevel level) {
        // The previous level is told first and CurrentLevel switches after, so the level callback
        // and NewLevelEntered listeners see the new level as current.
        CurrentLevel?.PlayerExitedLevel();
        CurrentLevel = level;
        // Every level entry schedules a checkpoint, so a game over restarts from where the player
        // first stood on ground in this level.
        DoCheckpointAfterDelay();
        CurrentLevel?.PlayerEnteredLevel(Player);
        Player.ForceStopOneWayFall();
        NewLevelEntered?.Invoke(level);
        GD.Print("Entered level: " + CurrentLevel?.LevelName);
    }

    async void DoCheckpointAfterDelay() {
        // The 0.1 second timer runs even while the game is paused and ignores the time scale, so
        // it counts real time.
        await ToSignal(GetTree().CreateTimer(0.1f, true, false, true), SceneTreeTimer.SignalName.Timeout);
        await DoCheckpointAfterGrounded();
    }

    async Task DoCheckpointAfterGrounded() {
        if (!Player.IsGrounded) {
            // Each waiting call adds its own handler, which removes itself on the first Grounded
            // event, so all pending checkpoints fire on the same landing.
            var tcs = new TaskCompletionSource();
            void OnGroundCallback() {
                tcs.SetResult();
                Player.Grounded -= OnGroundCallback;
            }
            Player.Grounded += OnGroundCallback;
            await tcs.Task;
        }
        Checkpoint();
    }

    /// <summary>
    /// Takes a checkpoint without the initial delay, as soon as the player is grounded.
    /// </summary>
    public async void DoCheckpoint() {
        await DoCheckpointAfterGrounded();
    }

    public async void DoIntro() {
        _introContainer.Visible = true;
        _introContainer.Modulate = _introContainer.Modulate with { A=0 };
        var titleLabel = _introContainer.GetNode<Label>("Label");
        titleLabel.Modulate = titleLabel.Modulate with { A=0 };
        Tween tween;
        // Fade in
        tween = CreateTween();
        tween.TweenProperty(_introContainer, "modulate:a", 1f, 0.3f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.InOut);
        // At the same time, and over the same 0.3 seconds, game time slows from 1 to 0.03.
        tween.Parallel().TweenMethod(Callable.From<float>(SetTimeScale), 1f, 0.03f, 0.3f);
        tween.SetIgnoreTimeScale(); // If we don't do this, the tween doesn't stop after the time shift!
        await ToSignal(tween, Tween.SignalName.Finished);
        // Pan on black briefly
        float timer = 0;
        while (timer < 0.6f) {
            // GetProcessDeltaTime is scaled by Engine.TimeScale, so dividing by the scale gives
            // real seconds: at 0.03, a 60 fps frame reports about 0.0005, which becomes about
            // 0.0167.
            timer += (float)(GetProcessDeltaTime() / Engine.TimeScale);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // Show text
        tween = CreateTween();
        tween.TweenProperty(titleLabel, "modulate:a", 1f, 0.5f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.InOut);
        tween.SetIgnoreTimeScale();
        await ToSignal(tween, Tween.SignalName.Finished);
        // Wait
        timer = 0;
        while (timer < 3.5f) {
            timer += (float)(GetProcessDeltaTime() / Engine.TimeScale);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // Transition back to game
        tween = CreateTween();
        tween.TweenProperty(titleLabel, "modulate:a", 0f, 0.5f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.InOut);
        tween.Parallel().TweenProperty(_introContainer, "modulate:a", 1f, 0.5f).SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.In);
        // The time scale ramps back from 0.03 to 1 alongside the title fade, over 0.5 seconds.
        tween.Parallel().TweenMethod(Callable.From<float>(SetTimeScale), 0.03f, 1f, 0.5f).SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.In);
        tween.SetIgnoreTimeScale();
        await ToSignal(tween, Tween.SignalName.Finished);
        _introContainer.Visible = false;
        Engine.TimeScale = 1;
    }

    void SetTimeScale(float timeScale) {
        Engine.TimeScale = timeScale;
    }

    void Checkpoint() {
        _checkpointPosition = Player.GlobalPosition;
    }
}
