using System.Text.Json;
using System.Text.Json.Serialization;

namespace MailPlatformer.platformer.Ldtk;

// The part of the LDtk project JSON (https://ldtk.io/json) that the importer reads; every other
// member of the file is skipped on deserialization.

/// <summary>
/// The root of an LDtk project file.
/// </summary>
public class LdtkWorld
{
  [JsonPropertyName("levels")]
  public Level[] Levels { get; set; }

  [JsonPropertyName("defs")]
  public Definitions Defs { get; set; }
}

public class Level
{
  [JsonPropertyName("identifier")]
  public string Identifier { get; set; }

  [JsonPropertyName("iid")]
  public string Iid { get; set; }

  /// <summary>World position of the level's top-left corner, in pixels.</summary>
  [JsonPropertyName("worldX")]
  public long WorldX { get; set; }

  [JsonPropertyName("worldY")]
  public long WorldY { get; set; }

  [JsonPropertyName("pxWid")]
  public long PxWid { get; set; }

  [JsonPropertyName("pxHei")]
  public long PxHei { get; set; }

  [JsonPropertyName("fieldInstances")]
  public FieldInstance[] FieldInstances { get; set; }

  /// <summary>Top-most layer first.</summary>
  [JsonPropertyName("layerInstances")]
  public LayerInstance[] LayerInstances { get; set; }

  [JsonPropertyName("__neighbours")]
  public NeighbourLevel[] Neighbours { get; set; }
}

public class NeighbourLevel
{
  [JsonPropertyName("levelIid")]
  public string LevelIid { get; set; }
}

public class Definitions
{
  [JsonPropertyName("layers")]
  public LayerDefinition[] Layers { get; set; }

  [JsonPropertyName("tilesets")]
  public TilesetDefinition[] Tilesets { get; set; }

  [JsonPropertyName("entities")]
  public EntityDefinition[] Entities { get; set; }
}

public class LayerDefinition
{
  [JsonPropertyName("uid")]
  public long Uid { get; set; }

  [JsonPropertyName("pxOffsetX")]
  public long PxOffsetX { get; set; }

  [JsonPropertyName("pxOffsetY")]
  public long PxOffsetY { get; set; }
}

public class TilesetDefinition
{
  [JsonPropertyName("uid")]
  public long Uid { get; set; }

  [JsonPropertyName("identifier")]
  public string Identifier { get; set; }
}

public class EntityDefinition
{
  [JsonPropertyName("uid")]
  public long Uid { get; set; }
}

public class LayerInstance
{
  [JsonPropertyName("__identifier")]
  public string Identifier { get; set; }

  /// <summary>"IntGrid", "Entities", "Tiles" or "AutoLayer".</summary>
  [JsonPropertyName("__type")]
  public string Type { get; set; }

  [JsonPropertyName("__gridSize")]
  public long GridSize { get; set; }

  [JsonPropertyName("__opacity")]
  public double Opacity { get; set; }

  /// <summary>Null for layers without a tileset, such as entity layers.</summary>
  [JsonPropertyName("__tilesetDefUid")]
  public long? TilesetDefUid { get; set; }

  [JsonPropertyName("layerDefUid")]
  public long LayerDefUid { get; set; }

  /// <summary>Tiles painted by hand ("Tiles" layers).</summary>
  [JsonPropertyName("gridTiles")]
  public TileInstance[] GridTiles { get; set; }

  /// <summary>Tiles placed by auto-layer rules ("IntGrid" and "AutoLayer" layers).</summary>
  [JsonPropertyName("autoLayerTiles")]
  public TileInstance[] AutoLayerTiles { get; set; }

  [JsonPropertyName("entityInstances")]
  public EntityInstance[] EntityInstances { get; set; }
}

public class TileInstance
{
  /// <summary>Level-local pixel position [x, y] of the tile's cell.</summary>
  [JsonPropertyName("px")]
  public long[] Px { get; set; }

  /// <summary>Pixel position [x, y] of the tile in the tileset image.</summary>
  [JsonPropertyName("src")]
  public long[] Src { get; set; }

  /// <summary>Flip bits: 0 none, 1 X, 2 Y, 3 both.</summary>
  [JsonPropertyName("f")]
  public long F { get; set; }
}

public class EntityInstance
{
  [JsonPropertyName("__identifier")]
  public string Identifier { get; set; }

  [JsonPropertyName("iid")]
  public string Iid { get; set; }

  [JsonPropertyName("defUid")]
  public long DefUid { get; set; }

  /// <summary>Level-local pixel position [x, y] of the entity's pivot.</summary>
  [JsonPropertyName("px")]
  public long[] Px { get; set; }

  [JsonPropertyName("width")]
  public long Width { get; set; }

  [JsonPropertyName("height")]
  public long Height { get; set; }

  [JsonPropertyName("fieldInstances")]
  public FieldInstance[] FieldInstances { get; set; }
}

public class FieldInstance
{
  [JsonPropertyName("__identifier")]
  public string Identifier { get; set; }

  /// <summary>"Int", "Float", "String", "Bool", "EntityRef", "LocalEnum.NAME" and so on.</summary>
  [JsonPropertyName("__type")]
  public string Type { get; set; }

  /// <summary>A JsonElement, or null when the file holds null.</summary>
  [JsonPropertyName("__value")]
  public object Value { get; set; }
}

/// <summary>
/// The value of an EntityRef field.
/// </summary>
public class ReferenceToAnEntityInstance
{
  [JsonPropertyName("entityIid")]
  public string EntityIid { get; set; }

  [JsonPropertyName("layerIid")]
  public string LayerIid { get; set; }

  [JsonPropertyName("levelIid")]
  public string LevelIid { get; set; }

  [JsonPropertyName("worldIid")]
  public string WorldIid { get; set; }
}

public static class Converter
{
  public static readonly JsonSerializerOptions Settings = new(JsonSerializerDefaults.General);
}
