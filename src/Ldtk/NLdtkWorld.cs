/*
 * Builds one level node for each level in the LDtk world file. Initialize frees any levels left
 * from an earlier call and deserializes the file through LoadWorld. It then instantiates and
 * initializes each level from the level scene. Only after every level has been added does it call
 * InitializeNeighbors, so each level can find the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using MailPlatformer.Util;

using Godot;

namespace MailPlatformer.platformer.Ldtk;

public partial class NLdtkWorld : Node2D
{
  public const string worldPath = "res://level/level.ldtk";
  private const string _levelScenePath = "res://scenes/ldtk/ldtk_level.tscn";
  private Node2D _ldtkWorld;

  public async Task Initialize() {
    if (levels.Count > 0) {
      foreach (NLdtkLevel lvl in levels) {
        RemoveChild(lvl);
        lvl.QueueFree();
      }
      // Clearing the list keeps the neighbor pass from reaching levels that were already freed.
      levels.Clear();
    }
    
    LdtkWorld ldtkWorld = await LoadWorld();
    PackedScene prefab = ResourceLoader.Load<PackedScene>(_levelScenePath);
    
    // Fully initialize all NLdtkLevels
    foreach (Level ldtkLevel in ldtkWorld.Levels) {
      NLdtkLevel level = prefab.Instantiate<NLdtkLevel>();
      AddChild(level, @internal: Node.InternalMode.Disabled);
      level.Initialize(ldtkLevel, ldtkWorld.Defs);
      levels.Add(level);
    }

    // Then feed all level2level neighbours to the different fields so they can interact with each other
    foreach (NLdtkLevel level in levels) {
      level.InitializeNeighbors(this);
    }
  }

  public async Task<LdtkWorld> LoadWorld()
  {
    
    await using var stream = new FileAccessStream(worldPath);
    LdtkWorld? world = JsonSerializer.Deserialize<LdtkWorld>(stream, Converter.Settings);
    // A JSON null document deserializes to null, and that case throws so callers always receive a
    // world.
    if (world == null) {
      throw new InvalidOperationException("Null world imported!");
    }

    return world;
  }

  public List<NLdtkLevel> levels = new();
}
