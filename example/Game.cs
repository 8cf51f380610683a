using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Godot;
using GodotInk;
using MailPlatformer.platformer;
using MailPlatformer.platformer.Entities;
using MailPlatformer.platformer.Ldtk;
using MailPlatformer.platformer.Visual;
using MailPlatformer.story;

namespace MailPlatformer.example;

/// <summary>
/// The engine's part: builds the main scene as Godot would load it, registers the scenes and
/// resources the game loads, and steps frames on the host's commands.
/// </summary>
public class Game
{
    public const uint GroundLayer = 1, OneWayLayer = 2, HazardLayer = 4, PlayerLayer = 16;

    public SceneTree Tree { get; }
    public GameManager Manager { get; }

    public Game(bool editor = false, string userDir = null)
    {
        ProjectSettings.ResourceRoot = FindRoot();
        ProjectSettings.UserRoot = userDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MailPlatformer");
        OS.EnabledFeatures.Clear();
        if (editor)
        {
            OS.EnabledFeatures.Add("editor");
        }
        SynchronizationContext.SetSynchronizationContext(new MainLoopSynchronizationContext());
        Tree = new SceneTree();
        RegisterResources();
        Manager = Scene("res://scenes/main.tscn", MainScene).Instantiate<GameManager>();
        Tree.Root.AddChild(Manager);
    }

    static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "level", "level.ldtk")))
            {
                return dir.FullName;
            }
        }
        return Directory.GetCurrentDirectory();
    }

    static PackedScene Scene(string path, Func<Node> factory)
    {
        var scene = new PackedScene(factory);
        scene.TakeOverPath(path);
        return scene;
    }

    static T Named<T>(T node, string name, params Node[] children) where T : Node
    {
        node.Name = name;
        foreach (var child in children)
        {
            node.AddChild(child);
        }
        return node;
    }

    static CollisionShape2D Box(string name, Vector2 size, Vector2 position = default) =>
        Named(new CollisionShape2D { Shape = new RectangleShape2D { Size = size }, Position = position }, name);

    static SpriteFrames Frames(params (string name, int frames, bool loop)[] animations)
    {
        var spriteFrames = new SpriteFrames();
        foreach (var (name, frames, loop) in animations)
        {
            spriteFrames.AddAnimation(name);
            spriteFrames.SetAnimationSpeed(name, 12);
            spriteFrames.SetAnimationLoop(name, loop);
            for (int i = 0; i < frames; i++)
            {
                spriteFrames.AddFrame(name, new PlaceholderTexture2D());
            }
        }
        return spriteFrames;
    }

    static Node MainScene()
    {
        var fade = Named(new Control(), "FullscreenFade");
        fade.SelfModulate = fade.SelfModulate with { A = 0 };
        return Named(new GameManager(), "GameManager",
            Named(new Node2D(), "Platformer", Named(new NLdtkWorld(), "World")),
            Named(new Camera { Zoom = new Vector2(2, 2) }, "Camera", Named(new BackgroundController(), "BackgroundController")),
            ResourceLoader.Load<PackedScene>("res://scenes/story/story_ui.tscn").Instantiate<StoryUI>(),
            Named(new Control { Visible = false }, "InteractPrompt"),
            fade,
            Named(new Control { Visible = false }, "IntroContainer", Named(new Label { Text = "MAIL PLATFORMER" }, "Label")),
            Named(new DevConsole { Visible = false }, "DevConsole", Named(new LineEdit(), "Input"), Named(new Label(), "Text")));
    }

    static Node StoryScene()
    {
        var backstop = Named(new Control { Material = new ShaderMaterial() }, "Backstop");
        var content = Named(new MarginContainer(), "ContentContainer",
            Named(new VBoxContainer(), "VBoxContainer", Named(new Control(), "BottomSpacer")));
        content.AddThemeConstantOverride("margin_top", 8);
        content.AddThemeConstantOverride("margin_bottom", 8);
        return Named(new StoryUI { Size = new Vector2(640, 360), Visible = false }, "Story", backstop,
            Named(new Control { Size = new Vector2(300, 360) }, "StoryContainer",
                Named(new ScrollContainer { Size = new Vector2(300, 360) }, "ScrollContainer", content)));
    }

    static void RegisterResources()
    {
        var dashCurve = new Curve();
        dashCurve.AddPoint(new Vector2(0, 1));
        dashCurve.AddPoint(new Vector2(0.6f, 1));
        dashCurve.AddPoint(new Vector2(1, 0.2f));
        dashCurve.TakeOverPath("res://scenes/entities/dash_curve.tres");

        var playerFrames = Frames(("idle", 4, true), ("run", 12, true), ("jump_n", 3, false), ("jump_f", 3, false),
            ("jump_b", 3, false), ("fall_n", 2, true), ("fall_f", 2, true), ("fall_b", 2, true), ("land", 3, false),
            ("skid", 2, true), ("skid_to_idle", 3, false), ("dash", 3, false), ("wallgrab", 1, true), ("wallrun", 4, true),
            ("wallhug", 1, true), ("roofgrab", 1, true), ("slide", 2, true), ("die", 6, false));
        Scene("res://scenes/entities/player.tscn", () => Named(
            new PlayerController { dashCurve = dashCurve, CollisionLayer = PlayerLayer, CollisionMask = GroundLayer | OneWayLayer },
            "Player",
            Box("Collider", new Vector2(8, 14), new Vector2(0, -7)),
            Named(new PlayerInteractor { Position = new Vector2(0, -7) }, "Interactor"),
            Named(new Node2D { Position = new Vector2(0, -8) }, "CameraFocus"),
            Named(new PlayerAnimator { SpriteFrames = playerFrames }, "Sprite"),
            Named(new PlayerHurtArea { CollisionLayer = 0, CollisionMask = HazardLayer }, "HurtArea", Box("Collider", new Vector2(6, 12), new Vector2(0, -7))),
            Named(new PlayerAudio(), "Audio", Named(new AudioStreamPlayer(), "jump"), Named(new AudioStreamPlayer(), "dash"),
                Named(new AudioStreamPlayer(), "step"), Named(new AudioStreamPlayer(), "jump_land"), Named(new AudioStreamPlayer(), "loss"))));

        Zone<Checkpoint>("checkpoint");
        Zone<CameraZone>("camera_zone");
        Zone<IntroZone>("intro_zone");
        Scene("res://scenes/entities/player_spawn.tscn", () => new PlayerSpawn());
        Scene("res://scenes/entities/path_marker.tscn", () => new PathMarker());
        Scene("res://scenes/entities/camera_zone_target.tscn", () => new CameraZoneTarget());
        Scene("res://scenes/entities/npc.tscn", () => Named(new NPC(), "NPC",
            Named(new Marker2D { Position = new Vector2(0, -24) }, "PromptMarker"), Named(new AnimatedSprite2D(), "Sprite")));
        Scene("res://scenes/entities/anomaly.tscn", () => Named(new Anomaly(), "Anomaly",
            Named(new Area2D { CollisionLayer = HazardLayer, CollisionMask = 0 }, "Hazard", Box("Shape", new Vector2(12, 12)))));
        Scene("res://scenes/entities/door.tscn", () => Named(new Door(), "Door",
            Named(new StaticBody2D { CollisionLayer = GroundLayer }, "Body", Box("Shape", new Vector2(16, 208), new Vector2(0, -104))),
            Named(new Sprite2D(), "Sprite")));
        foreach (var (file, suffix) in new[] { ("crusher", "u"), ("crusher_l", "l"), ("crusher_r", "r") })
        {
            var crusherFrames = Frames(("idle_" + suffix, 1, true), ("activate_" + suffix, 4, false), ("deactivate_" + suffix, 4, false));
            Scene($"res://scenes/entities/{file}.tscn", () => Named(new Crusher(), "Crusher",
                Named(new Area2D { CollisionLayer = 0, CollisionMask = PlayerLayer }, "ActivationArea", Box("Shape", new Vector2(16, 8), new Vector2(0, -4))),
                Named(new AnimatedSprite2D { SpriteFrames = crusherFrames }, "AnimatedSprite2D")));
        }
        Scene("res://scenes/entities/note.tscn", () => Named(new Node2D(), "Note", Named(new Label(), "Label")));
        Scene("res://scenes/ldtk/ldtk_level.tscn", () => new NLdtkLevel());
        Scene("res://scenes/ldtk/ldtk_level_layer.tscn", () => new NLdtkLevelLayer());
        Scene("res://scenes/audio/falling_tile_sound.tscn", () =>
        {
            var sound = Named(new AudioStreamPlayer(), "Sound");
            sound.Play();
            return Named(new Expire { time = 1 }, "FallingTileSound", sound);
        });

        Scene("res://scenes/story/story_ui.tscn", StoryScene);
        var effect = new FadeOverTimeTextEffect { FadeOutTime = 0.5f };
        Scene("res://scenes/story/StoryText.tscn", () => new StoryText { Effect = effect, Size = new Vector2(280, 48) });
        Scene("res://scenes/story/StoryChoice.tscn", () => new StoryChoice { Size = new Vector2(280, 24) });
        Scene("res://scenes/story/StorySeparator.tscn", () => new Control { Size = new Vector2(280, 8) });
        new InkStory().TakeOverPath("res://ink/story.ink");

        using var level = JsonDocument.Parse(File.ReadAllText(ProjectSettings.GlobalizePath(NLdtkWorld.worldPath)));
        var backgrounds = level.RootElement.GetProperty("levels").EnumerateArray()
            .SelectMany(l => l.GetProperty("fieldInstances").EnumerateArray())
            .Where(f => f.GetProperty("__identifier").GetString() == "bg" && f.GetProperty("__value").ValueKind == JsonValueKind.String)
            .Select(f => f.GetProperty("__value").GetString()).Distinct();
        foreach (var bg in backgrounds)
        {
            Scene($"res://scenes/background/{bg}.tscn", () => Named(new ParallaxController(), bg,
                Named(new Sprite2D { Texture = new PlaceholderTexture2D { Size = new Vector2(320, 180) }, Material = new ShaderMaterial() }, "Far"),
                Named(new Sprite2D { Texture = new PlaceholderTexture2D { Size = new Vector2(160, 90) }, Material = new ShaderMaterial() }, "Near")));
        }

        var atlas = new TileSetAtlasSource { ResourceName = level.RootElement.GetProperty("defs").GetProperty("tilesets")[0].GetProperty("identifier").GetString() };
        for (int x = 0; x < 5; x++)
        {
            atlas.CreateTile(new Vector2I(x, 0));
        }
        atlas.GetTileData(new Vector2I(1, 0), 0).SetCustomData("CustomData", "falling");
        atlas.GetTileData(new Vector2I(2, 0), 0).CollisionLayer = OneWayLayer;
        atlas.GetTileData(new Vector2I(2, 0), 0).OneWay = true;
        atlas.GetTileData(new Vector2I(3, 0), 0).CollisionLayer = HazardLayer;
        atlas.GetTileData(new Vector2I(4, 0), 0).Slope = true;
        var tileSet = new TileSet();
        tileSet.AddSource(atlas);
        tileSet.TakeOverPath("res://level/tilesets/tileset.tres");
    }

    static void Zone<T>(string file) where T : Area2D, new() =>
        Scene($"res://scenes/entities/{file}.tscn", () => Named(new T { CollisionLayer = 0, CollisionMask = PlayerLayer }, typeof(T).Name, Box("Shape", Vector2.One)));

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Tree.Step();
        }
    }

    public void Action(string action, bool pressed) => Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = pressed });

    public void Key(Key key)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = false });
        Frames(1);
    }

    public void Type(string text)
    {
        if (Tree.Root.GuiGetFocusOwner() is LineEdit edit && edit.IsVisibleInTree())
        {
            edit.Text = text;
            edit.EmitSignal(LineEdit.SignalName.TextSubmitted, text);
            Frames(1);
        }
        else
        {
            Console.WriteLine("[host] no text field has focus");
        }
    }

    public void Click(string text)
    {
        var choice = Manager.StoryUI.GetChildrenRecursive<Button>().FirstOrDefault(b => b.Text == text && b.IsVisibleInTree());
        if (choice == null)
        {
            Console.WriteLine($"[host] no choice \"{text}\" shown");
            return;
        }
        choice.EmitSignal(Button.SignalName.Pressed);
        Frames(1);
    }

    public void Mouse()
    {
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
        Frames(1);
    }

    /// <summary>
    /// What a player would see.
    /// </summary>
    public string Show()
    {
        var text = new StringBuilder();
        var player = Manager.Player;
        if (player != null)
        {
            string[] states = [player.IsAlive ? "alive" : "dead", player.IsGrounded ? "grounded" : "airborne",
                player.IsJumping ? "jumping" : "", player.IsDashing ? "dashing" : "", player.IsGrabbingWall ? "wall-grab" : "",
                player.IsWallClimbing ? "wall-climb" : "", player.IsGrabbingCeiling ? "ceiling-grab" : "", player.IsSliding ? "sliding" : ""];
            text.AppendLine($"player: pos {player.GlobalPosition} vel {player.Velocity} {string.Join(' ', states.Where(s => s != ""))}");
            string[] abilities = [player.CanDash ? "dash" : "", player.CanWallCling ? "wall_cling" : "", player.CanWallClimb ? "wall_climb" : "",
                player.CanWallJump ? "wall_jump" : "", player.CanAirJump ? "air_jump" : "", player.CanAirDash ? "air_dash" : "",
                player.CanSlide ? "slide" : "", player.CanGrabCeiling ? "ceiling_slide" : "", player.CanAttack ? "attack" : ""];
            text.AppendLine($"abilities: {string.Join(' ', abilities.Where(s => s != ""))}");
            var sprite = player.GetNode<AnimatedSprite2D>("Sprite");
            text.AppendLine($"animation: {sprite.Animation} frame {sprite.Frame}{(sprite.FlipH ? " flipped" : "")}");
            var sounds = player.GetNode("Audio").GetChildren().OfType<AudioStreamPlayer>().Where(a => a.Playing).Select(a => a.Name.ToString());
            text.AppendLine($"sounds played: {string.Join(' ', sounds)}");
        }
        text.AppendLine($"level: {Manager.CurrentLevel?.LevelName} day: {Manager.Day} time scale: {Engine.TimeScale:0.##}");
        text.AppendLine($"camera: pos {Manager.Camera.GlobalPosition} zoom {Manager.Camera.Zoom}");
        var background = Manager.Camera.GetNode("BackgroundController").GetChildren().OfType<CanvasItem>().FirstOrDefault(b => b.Visible);
        var layers = background?.GetChildren().OfType<Sprite2D>().Select(s => $"{s.Name} scale {s.Scale}");
        text.AppendLine($"background: {background?.Name} ({string.Join(", ", layers ?? [])})");
        var story = Manager.StoryUI;
        if (story.Visible)
        {
            foreach (var passage in story.GetChildrenRecursive<StoryText>().Where(t => !t.IsFreed))
            {
                int shown = passage.VisibleCharacters < 0 ? passage.Text.Length : Math.Min(passage.VisibleCharacters, passage.Text.Length);
                text.AppendLine($"story: \"{passage.Text[..shown].Trim()}\"");
            }
            foreach (var choice in story.GetChildrenRecursive<StoryChoice>().Where(c => !c.IsFreed))
            {
                text.AppendLine($"choice: [{choice.Text}]");
            }
        }
        var prompt = Manager.InteractPrompt;
        text.AppendLine($"interact prompt: {(prompt.Visible ? "shown at " + prompt.GlobalPosition : "hidden")}");
        var fade = Manager.GetNode<Control>("FullscreenFade");
        text.AppendLine($"fade: {fade.SelfModulate.A:0.##}");
        var intro = Manager.GetNode<Control>("IntroContainer");
        if (intro.Visible)
        {
            text.AppendLine($"intro: \"{intro.GetNode<Label>("Label").Text}\" alpha {intro.GetNode<Label>("Label").Modulate.A:0.##}");
        }
        var console = DevConsole.Instance;
        if (console.Visible)
        {
            text.AppendLine($"console: input \"{console.GetNode<LineEdit>("Input").Text}\"");
            text.AppendLine(console.GetNode<Label>("Text").Text);
        }
        foreach (var note in Manager.CurrentLevel?.GetChildren().Where(n => n.Name == "Note") ?? [])
        {
            text.AppendLine($"note at {((Node2D)note).GlobalPosition}: \"{note.GetNode<Label>("Label").Text}\"");
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Runs one command line: frames N, press/release ACTION, key KEY, type TEXT, click TEXT,
    /// mouse or show.
    /// </summary>
    public void Run(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        string argument = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "frames": Frames(int.Parse(argument)); break;
            case "press": Action(argument, true); Frames(1); break;
            case "release": Action(argument, false); Frames(1); break;
            case "key": Key(Enum.Parse<Key>(argument)); break;
            case "type": Type(argument); break;
            case "click": Click(argument); break;
            case "mouse": Mouse(); break;
            case "show": Console.WriteLine(Show()); break;
            case "": break;
            default: Console.WriteLine($"[host] unknown command: {line}"); break;
        }
    }
}
