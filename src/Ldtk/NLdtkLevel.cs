/*
 * Builds a Godot node tree for one LDtk level from deserialized level data and definitions, then
 * tracks whether the player is inside it. Initialize places the level, creates a layer scene for
 * each tile layer (plus an outline copy when the layer asks for one) and turns entities into
 * scenes. It then links entity references by iid and notifies ILevelActivated children.
 * InitializeNeighbors must run only after every level in the world exists, because it looks levels
 * up by Id. The level starts with processing disabled; PlayerEnteredLevel enables it, _Process
 * reports a neighbor once the player leaves the bounds, and PlayerExitedLevel disables it again.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MailPlatformer.platformer.Entities;

namespace MailPlatformer.platformer.Ldtk;

public partial class NLdtkLevel : Node2D
{
	// Level identifier
	public string LevelName { get; private set; }
	// Level iid
	public string Id { get; private set; }
	
	/// <summary>
	/// Pixel size taken from PxWid and PxHei; Contains pairs it with Position to form the level's
	/// bounds.
	/// </summary>
	public Vector2I Size { get; private set; }
	
	/// <summary>
	/// Non-null only between PlayerEnteredLevel and PlayerExitedLevel; _Process does nothing while
	/// it is null.
	/// </summary>
	public PlayerController Player { get; private set; }

	public List<NLdtkLevelLayer> Layers { get; private set; } = new();
	public List<Interactable> Interactables { get; private set; } = new();
	public List<NLdtkLevel> Neighbors { get; private set; } = new();
	/// <summary>
	/// Pairs each imported scene node with its LDtk instance so ResolveEntityRefs can find a node
	/// by the instance's iid.
	/// </summary>
	public List<Entity> Entities = new();
	
	public List<ILevelActivated> LevelActivatedNodes { get; private set; } = new();
	
	public override void _Ready()
	{
		// Levels stay idle until the player enters; PlayerEnteredLevel switches the mode to
		// Inherit.
		ProcessMode = ProcessModeEnum.Disabled;
	}

	/// <summary>
	/// Kept so InitializeNeighbors can read the neighbour list after construction.
	/// </summary>
	private Level _level;
	
	public string background;
	
	public void Initialize(Level level, Definitions defs)
	{
		_level = level;
		
		Position = new Vector2(level.WorldX, level.WorldY);
		Size = new Vector2I((int)level.PxWid, (int)level.PxHei);
		Id = level.Iid;
		LevelName = level.Identifier;
		// First throws if there is no "bg" field, and the cast throws if Value is not a
		// JsonElement. GetString returns null for a JSON null, which leads to the explicit
		// exception.
		background = ((JsonElement)level.FieldInstances.First(fi => fi.Identifier == "bg").Value).GetString() ?? throw new InvalidOperationException("No background set for level " + LevelName + "!");
		
		Name = "LdtkLevel_" + LevelName;
		
		// One packed scene is instantiated for every tile layer and outline copy.
		var packedLayer = ResourceLoader.Load<PackedScene>("res://scenes/ldtk/ldtk_level_layer.tscn");
		
		// IntGrid are tile layers
		foreach (var layer in level.LayerInstances)
		{
			if (layer.Type is "IntGrid" or "Tiles" or "AutoLayer")
			{
				var layerInstance = packedLayer.Instantiate<NLdtkLevelLayer>();
				AddChild(layerInstance);
				// The bool returned here decides whether a second copy of the same layer is built
				// with true as the third argument; the copy is added after the base layer.
				var doOutlineLayer = layerInstance.Initialize(layer, defs, false);
				Layers.Add(layerInstance);

				if (doOutlineLayer)
				{
					var outlineLayer = packedLayer.Instantiate<NLdtkLevelLayer>();
					AddChild(outlineLayer);
					outlineLayer.Initialize(layer, defs, true);
					Layers.Add(outlineLayer);
				}
			}
			else if (layer.Type == "Entities")
			{
				foreach (var entity in layer.EntityInstances)
				{
					// Entities become direct children of the level, in the order their layers and
					// instances appear.
					ImportEntity(entity, defs);
				}
			}
			else
			{
				GD.Print($"Unhandled layer type {layer.Type} in level {level.Identifier}!");
			}
		}
		
		// Runs only after every layer is imported, because a reference may point to an entity that
		// appears later. References resolve only within this level's Entities.
		ResolveEntityRefs();

		// Collected after import so the search covers both layer nodes and entity scenes;
		// LevelLoaded is then called once per collected node.
		Interactables = this.GetChildrenRecursive<Interactable>();
		LevelActivatedNodes = this.GetChildrenRecursive<ILevelActivated>();
		foreach (var node in LevelActivatedNodes)
		{
			node.LevelLoaded(this);
		}
	}

	public void InitializeNeighbors(NLdtkWorld world)
	{
		foreach (var neighbor in _level.Neighbours)
		{
			string neighborId = neighbor.LevelIid;
			// First throws if the neighbour iid is not among world.levels, so every level must be
			// built before this call.
			var neighborLevel = world.levels.First(l => l.Id == neighborId);
			
			Neighbors.Add(neighborLevel);
		}
	}

	public void ImportEntity(EntityInstance ldtkEntity, Definitions defs)
	{
		_ = defs.Entities.First(e => e.Uid == ldtkEntity.DefUid);

		// The dictionary is the shared static cache, so its values must be read before the next
		// ParseFields call clears it.
		var fields = ParseFields(ldtkEntity.FieldInstances);

		Node2D entity = null;
		if (ldtkEntity.Identifier == "PlayerSpawn")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/player_spawn.tscn");
			PlayerSpawn playerSpawn = scene.Instantiate<PlayerSpawn>();
			// These casts unbox, so the stored type must match exactly. A missing key throws
			// KeyNotFoundException, and a null field value throws when it is unboxed to bool or
			// int.
			playerSpawn.enabled = (bool)fields["enabled"];
			playerSpawn.priority = (int)fields["priority"];
			playerSpawn.isPrimary = (bool)fields["is_primary"];
			playerSpawn.canDash = (bool)fields["can_dash"];
			playerSpawn.canWallCling = (bool)fields["can_wallcling"];
			playerSpawn.canWallJump = (bool)fields["can_walljump"];
			playerSpawn.canAirAction = (bool)fields["can_airaction"];
			playerSpawn.canSlide = (bool)fields["can_slide"];
			playerSpawn.canAttack = (bool)fields["can_attack"];
				
			entity = playerSpawn;
		}
		else if (ldtkEntity.Identifier == "NPC")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/npc.tscn");
			NPC npc = scene.Instantiate<NPC>();
			npc.Name = (string)fields["name"];
			
			entity = npc;
		}
		else if (ldtkEntity.Identifier == "Anomaly")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/anomaly.tscn");
			Anomaly anom = scene.Instantiate<Anomaly>();
			anom.firstPathTravelTime = (float)fields["travel_time"];
			anom.firstPathDelay = (float)fields["delay"];
			// A null reference passes through this cast unchanged; ResolveEntityRefs turns a
			// non-null reference into a node.
			anom.firstPathRef = (ReferenceToAnEntityInstance)fields["first_path"];
			anom.easing = (EaseTrans)fields["easing"];
			
			entity = anom;
		}
		else if (ldtkEntity.Identifier == "PathMarker")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/path_marker.tscn");
			PathMarker marker = scene.Instantiate<PathMarker>();
			marker.travelTime = (float)fields["travel_time"];
			marker.delay = (float)fields["delay"];
			marker.nextRef = (ReferenceToAnEntityInstance)fields["next"];
			
			entity = marker;
		}
		else if (ldtkEntity.Identifier == "Checkpoint")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/checkpoint.tscn");
			Checkpoint checkpoint = scene.Instantiate<Checkpoint>();
			checkpoint.size = new Vector2(ldtkEntity.Width, ldtkEntity.Height);
			
			entity = checkpoint;
		}
		else if (ldtkEntity.Identifier == "Door")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/door.tscn");
			Door door = scene.Instantiate<Door>();
			
			entity = door;
		}
		else if (ldtkEntity.Identifier.StartsWith("Crusher"))
		{
			PackedScene scene;
			Crusher crusher;
			if (ldtkEntity.Identifier == "Crusher")
			{
				scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/crusher.tscn");
				crusher = scene.Instantiate<Crusher>();
				crusher.crusherDirection = Vector2.Up;
			}
			else if (ldtkEntity.Identifier == "CrusherL")
			{
				scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/crusher_l.tscn");
				crusher = scene.Instantiate<Crusher>();
				crusher.crusherDirection = Vector2.Left;
			}
			else if (ldtkEntity.Identifier == "CrusherR")
			{
				scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/crusher_r.tscn");
				crusher = scene.Instantiate<Crusher>();
				crusher.crusherDirection = Vector2.Right;
			}
			else
			{
				throw new InvalidOperationException("Bad crusher type");
			}
			
			entity = crusher;
		}
		else if (ldtkEntity.Identifier == "CameraZone")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/camera_zone.tscn");
			CameraZone cameraZone = scene.Instantiate<CameraZone>();
			cameraZone.targetRef = (ReferenceToAnEntityInstance)fields["zone_target"];
			cameraZone.size = new Vector2(ldtkEntity.Width, ldtkEntity.Height);
			
			entity = cameraZone;
		}
		else if (ldtkEntity.Identifier == "CameraZoneTarget")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/camera_zone_target.tscn");
			CameraZoneTarget target = scene.Instantiate<CameraZoneTarget>();
			target.zoom = (float)fields["zoom"];
			
			entity = target;
		}
		else if (ldtkEntity.Identifier == "IntroZone")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/intro_zone.tscn");
			var introZone = scene.Instantiate<IntroZone>();
			introZone.size = new Vector2(ldtkEntity.Width, ldtkEntity.Height);
			
			entity = introZone;
		}
		else if (ldtkEntity.Identifier == "Note")
		{
			var scene = ResourceLoader.Load<PackedScene>("res://scenes/entities/note.tscn");
			Node2D note = scene.Instantiate<Node2D>();
			var label = note.GetNode<Label>("Label");
			label.Text = (string)fields["text"];
			
			entity = note;
		}
		else
		{
			// Unknown identifiers are logged and skipped, so entity stays null and nothing is
			// added.
			GD.PrintErr("Unable to resolve entity with identifier " + ldtkEntity.Identifier);
		}

		if (entity != null)
		{
			AddChild(entity);
			// Px holds the pixel position inside the level, and the entity is a child of the
			// level, so it becomes the local position: Px [16, 48] places the node at (16, 48)
			// from the level's origin.
			entity.Position = new Vector2(ldtkEntity.Px[0], ldtkEntity.Px[1]);
			
			Entities.Add(new Entity {node = entity, ldtkEntity = ldtkEntity});	
		}
	}

	public struct Entity
	{
		public EntityInstance ldtkEntity;
		public Node node;
	}
	
	private void ResolveEntityRefs()
	{
		foreach (var entity in Entities)
		{
			if (entity.node is Anomaly anom)
			{
				if (anom.firstPathRef != null)
				{
					// First throws if the iid is not in this level, and the cast throws if the
					// target is not a PathMarker.
					var pathEnt = Entities.First(e => e.ldtkEntity.Iid == anom.firstPathRef.EntityIid);
					anom.firstPath = (PathMarker)pathEnt.node;
				}
			}
			else if (entity.node is PathMarker path)
			{
				if (path.nextRef != null)
				{
					var pathEnt = Entities.First(e => e.ldtkEntity.Iid == path.nextRef.EntityIid);

					// A next reference may point to either another marker or an anomaly; a target
					// of any other type leaves both fields unset.
					if (pathEnt.node is PathMarker marker)
					{
						path.next = marker;
					}
					else if (pathEnt.node is Anomaly nextAnomaly)
					{
						path.nextAnomaly = nextAnomaly;
					}
				}
			}
			else if (entity.node is CameraZone camz)
			{
				if (camz.targetRef != null)
				{
					var targEnt = Entities.First(e => e.ldtkEntity.Iid == camz.targetRef.EntityIid);
					camz.target = (CameraZoneTarget)targEnt.node;
				}
			}
		}
	}

	public void PlayerEnteredLevel(PlayerController player)
	{
		Player = player;
		// Inherit lets the level and its children follow the parent's process mode again.
		ProcessMode = ProcessModeEnum.Inherit;

		foreach (var node in LevelActivatedNodes)
		{
			// Each node's exception is logged separately, so one failing node does not stop the
			// rest from being notified.
			try
			{
				node.PlayerEnteredLevel(player);
			}
			catch (Exception ex)
			{
				GD.PrintErr($"Exception entering level on node {node}: {ex}");
			}
		}
	}


	/// <summary>
	/// Static, so one dictionary is shared by every level and cleared on each ParseFields call.
	/// </summary>
	private static Dictionary<string, object> _cachedFields = new();
	private Dictionary<string, object> ParseFields(FieldInstance[] fields)
	{
		_cachedFields.Clear();

		foreach (var field in fields)
		{
			if (field.Value is JsonElement json)
			{
				object val = null;

				switch (field.Type)
				{
					case "Int":
						val = json.GetInt32();
						break;
					case "Float":
						// Stored as a boxed float so that (float)fields[...] unboxes: JSON 1.5
						// becomes 1.5f, and a boxed double would fail that cast.
						val = (float)json.GetDouble();
						break;
					case "String":
						val = json.GetString();
						break;
					case "Bool":
						val = json.GetBoolean();
						break;
					case "EntityRef":
						// Deserialized from the field's JSON object; ResolveEntityRefs later
						// matches its EntityIid against the imported instances.
						val = JsonSerializer.Deserialize<ReferenceToAnEntityInstance>(json);
						break;
					case "LocalEnum.Easing":
						// The LDtk enum value arrives as a string, for example "Linear", and
						// GetEasing maps it to a Tween ease and transition pair.
						val = GetEasing(json.GetString());
						break;
					default:
						throw new ArgumentOutOfRangeException($"Unhandled entity field of type {field.Type}, JsonElement: {json}");
				}

				_cachedFields[field.Identifier] = val;
			}
			else if (field.Value == null)
			{
				// The key is still stored, so a consumer reading it gets null instead of
				// KeyNotFoundException.
				_cachedFields[field.Identifier] = null;
			}
			else
			{
				throw new InvalidOperationException(
					$"Unhandled entity field of type {field.Type}, C# type: {field.Value?.GetType()}");
			}
		}
	
		return _cachedFields;
	}

	EaseTrans GetEasing(string str)
	{
		// Both values use InOut easing and differ only in the transition; any other string throws.
		return str switch
		{
			"EaseInOut" => new EaseTrans(Tween.EaseType.InOut, Tween.TransitionType.Sine),
			"Linear" => new EaseTrans(Tween.EaseType.InOut, Tween.TransitionType.Linear),
			_ => throw new ArgumentOutOfRangeException("Unhandled easing enum of value " + str)
		};
	}

	public bool Contains(Node2D node)
	{
		float plrX = node.GlobalPosition.X;
		// Both edges are exclusive, and the node's global position is compared against the level's
		// Position. With Position.X 0 and Size.X 320, X of 0 or 320 is outside and X of 160 is
		// inside.
		if (plrX >= Position.X + Size.X || plrX <= Position.X) return false;

		float plrY = node.GlobalPosition.Y;
		if (plrY >= Position.Y + Size.Y || plrY <= Position.Y) return false;

		return true;
	}
	
	public override void _Process(double delta)
	{
		// Nothing happens while the player is absent or inside. Otherwise the first neighbour that
		// contains the player is reported. If none does, for example when the player stands
		// exactly on a shared edge, the check repeats next frame.
		if (Player == null || Contains(Player))
			return;
		
		foreach (var other in Neighbors)
		{
			if (other.Contains(Player))
			{
				GameManager.Instance.PlayerEnteredLevel(other);
				break;
			}
		}
	}

	/// <summary>
	/// Called when the player leaves the level. This should remove all references, disable input, stop audio, and stop all processing.
	/// </summary>
	public void PlayerExitedLevel()
	{
		// Clearing Player makes _Process return at once. Disabling processing also stops children
		// that inherit their process mode.
		Player = null;
		ProcessMode = ProcessModeEnum.Disabled;

		foreach (var node in LevelActivatedNodes)
		{
			node.PlayerExitedLevel();
		}
	}
}
