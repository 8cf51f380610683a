using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MailPlatformer.Util;

using Godot;
using Array = System.Array;


namespace MailPlatformer.platformer.Ldtk;

public partial class NLdtkLevelLayer : TileMapLayer, ILevelActivated
{
  private NLdtkLevel _level;
  private FallingTileHandler _fallingHandler;
  
  private static readonly Random rng = new Random();

  /// <summary>
  /// Initialize the falling or non-falling tiles in the given layer data.
  /// </summary>
  /// <param name="ldtkLayer">The LDTK information about the given layer.</param>
  /// <param name="defs">The LDTK definitions.</param>
  /// <param name="isFallingTileInit">>true to initialize the falling tiles, false to initialize non-falling tiles.</param>
  /// <returns>true if there were any falling tiles. </returns>
  public bool Initialize(LayerInstance ldtkLayer, Definitions defs, bool isFallingTileInit)
  {
    // First throws if the layer's definition UID or tileset UID is absent from the definitions.
    LayerDefinition ldtkLayerDef = defs.Layers.First(l => l.Uid == ldtkLayer.LayerDefUid);
    TilesetDefinition ldtkTilesetDef = defs.Tilesets.First(t => t.Uid == ldtkLayer.TilesetDefUid);
    
    
    if (isFallingTileInit)
    {
      // Initialize falling tiles.
      _fallingHandler = new FallingTileHandler();
      ProcessMode = ProcessModeEnum.Inherit;
    }
    else {
      ProcessMode = ProcessModeEnum.Disabled;
    }
    
    Name = ldtkLayer.Identifier;
    Modulate = new Color(1, 1, 1, (float)ldtkLayer.Opacity);
    Position = new Vector2(ldtkLayerDef.PxOffsetX, ldtkLayerDef.PxOffsetY);

    // Hand-painted "Tiles" layers store cells in GridTiles; auto-layers store them in
    // AutoLayerTiles.
    TileInstance[] tileInsts =
      ldtkLayer.Type == "Tiles" ? ldtkLayer.GridTiles : ldtkLayer.AutoLayerTiles;
    
    // Size in pixels of each cell in this Layer in the in-game resolution
    Vector2 gridSize = new Vector2(ldtkLayer.GridSize, ldtkLayer.GridSize);

    TileSet = GD.Load<TileSet>("res://level/tilesets/tileset.tres");

    int? tileSetSourceId = null;
    TileSetAtlasSource tileSetSource = null;
    
    // The atlas source is matched by its resource name against the editor tileset identifier, so
    // both must be named the same.
    for (int i = 0; i < TileSet.GetSourceCount(); i++) {
      int sourceId = TileSet.GetSourceId(i);
      TileSetSource source = TileSet.GetSource(sourceId);
      TileSetAtlasSource atlasSource = source as TileSetAtlasSource;
      if (ldtkTilesetDef.Identifier == atlasSource?.GetName()) {
        tileSetSource = atlasSource;
        tileSetSourceId = sourceId;
        break;
      }
    }
    
    // Throws before any cell is placed, so a missing source leaves the layer empty.
    if (tileSetSource == null || tileSetSourceId == null) {
      throw new InvalidOperationException($"Tile set source with name {ldtkTilesetDef.Identifier} not found in tileset {TileSet}");
    }
    
    bool fallingTiles = false;
    foreach (TileInstance tileInst in tileInsts)
    {
      Vector2 pxCoords = new Vector2(tileInst.Px[0], tileInst.Px[1]);
      Vector2 srcCoords = new Vector2(tileInst.Src[0], tileInst.Src[1]);
      
      /// To know the position of a grid cell, take its X&Y pixel coords (integers) and divide them by the
      /// [gridSize] value. It will give you cell coords in the LDtk grid that represents your Level on your screen.
      /// "pixels coords" are resolution-independent pixel coordinates, still stored in Integer to avoid any precision issue.
      /// They are relative to the Level "world" (so its top-left corner is always [0,0]).
      Vector2I gridCoords = PxToGrid(pxCoords, gridSize);
      
      // Source pixel coordinates are turned into atlas coordinates with the layer grid size, so
      // the atlas tile size must equal that grid size.
      Vector2I srcGridCoords = PxToGrid(srcCoords, gridSize);
      if (tileSetSource.HasTile(srcGridCoords)) {
        var data = (tileSetSource.GetTileData(srcGridCoords, 0).GetCustomData("CustomData")).AsString();
        bool falling = data == "falling";
        // Reports falling tiles even on the non-falling pass, telling the caller a second pass is
        // needed.
        fallingTiles |= falling;
        
        // Each pass places only its own kind of tile, so one layer ends up holding only falling or
        // only static tiles.
        if (falling == isFallingTileInit) {
          // On regular graphics and grids, flip mask can simply be:
          // 0 = nothing flipped; 1 = X flip; 2 = Y flip; 3 = X and Y flips
          SetCell(gridCoords, tileSetSourceId.Value, srcGridCoords, GetTileFlipMask((int)tileInst.F));
        }
      }
    }

    return fallingTiles;
  }

  /// <summary>
  /// Processing stays off until the player enters this level.
  /// </summary>
  public void LevelLoaded(NLdtkLevel level) {
    _level = level;
    _fallingHandler?.Initialize(this);
    ProcessMode = ProcessModeEnum.Disabled;
  }

  public void PlayerEnteredLevel(PlayerController player) {
    // Restores every crumbled tile before the level becomes active again.
    _fallingHandler?.ResetTiles();
    NotifyRuntimeTileDataUpdate();
    ProcessMode = ProcessModeEnum.Inherit;
  }

  public void PlayerExitedLevel() {
    ProcessMode = ProcessModeEnum.Disabled;
  }

  /**
   * Deactivates tiles the player has walked on.
   */
  public override void _Process(double delta)
  {
    if (_fallingHandler != null) {
      RectangleShape2D shape = (RectangleShape2D)_level.Player.Collider.Shape;
      // Probes 0.1 px below the player's origin so the cell underfoot is hit, not the cell the
      // player stands in.
      Vector2 feetPos = _level.Player.GlobalPosition + Vector2.Down * 0.1f;
      Vector2I tileCoords = LocalToMap(ToLocal(feetPos));
      _fallingHandler.SetTileFalling(tileCoords);

      // Also probes both edges of the collider, so a tile touched by only one foot still falls.
      Vector2 feetPosRight = _level.Player.GlobalPosition + Vector2.Right * shape.Size.X / 2 + Vector2.Down * 0.1f;
      Vector2I tileCoordsRight = LocalToMap(ToLocal(feetPosRight));
      _fallingHandler.SetTileFalling(tileCoordsRight);

      Vector2 feetPosLeft = _level.Player.GlobalPosition + Vector2.Left * shape.Size.X / 2 + Vector2.Down * 0.1f;
      Vector2I tileCoordsLeft = LocalToMap(ToLocal(feetPosLeft));
      _fallingHandler.SetTileFalling(tileCoordsLeft);
      
      _fallingHandler.UpdateFallingTiles(delta);
      
      // Runtime updates are re-requested only while some tile is changing, so idle frames skip the
      // per-cell callback.
      if (_fallingHandler.ChangingTiles.Count > 0) {
        NotifyRuntimeTileDataUpdate();
      }
    }
  }

  public override bool _UseTileDataRuntimeUpdate(Vector2I coords)
  {
    // Only changing tiles use the runtime callback; all others keep their static TileData.
    return _fallingHandler?.ChangingTiles.Contains(coords) ?? false;
  }

  public override void _TileDataRuntimeUpdate(Vector2I coords, TileData tileData)
  {
    FallingTileHandler.State tileState = _fallingHandler.GetTileState(coords);
    if (tileState == FallingTileHandler.State.Falling) {
      // rng.Next() % 2 - 1 gives -1 or 0, shaking the tile by up to one pixel each frame.
      tileData.TextureOrigin = new Vector2I(rng.Next() % 2 - 1, rng.Next() % 2 - 1);
    }
    else if (tileState == FallingTileHandler.State.Respawning) {
      float timer = _fallingHandler.GetTileTimer(coords);
      // In the first half the tile fades out and rises; with a 0.2 divisor interp reaches 1 at
      // timer 0.2.
      if (timer < 0.5f) {
        float interp = timer / 0.2f;
        tileData.Modulate = new Color(tileData.Modulate, 1 - interp);
        tileData.TextureOrigin = new Vector2I(0, -Mathf.RoundToInt(Easing.InQuad(interp) * 6f));
      }
      else {
        // In the second half interp runs from 0 at timer 0.8 to 1 at 1.0, fading the tile back in
        // and lowering it.
        float interp = (timer - 0.8f) / 0.2f;
        tileData.Modulate = new Color(tileData.Modulate, interp);
        tileData.TextureOrigin = new Vector2I(0, -Mathf.RoundToInt(Easing.InQuad(1 - interp) * 6f));
      }

      // Removes the collision polygon so the player cannot stand on a respawning tile.
      tileData.RemoveCollisionPolygon(0, 0);
    }
    else {
      if (tileState is FallingTileHandler.State.PreSpawned or FallingTileHandler.State.Spawned) {
        tileData.Modulate = new Color(tileData.Modulate, 1);
      }
    }
      
  }
  
  /// <summary>
  /// For example px (48, 32) on a 16 px grid with no padding or spacing gives cell (3, 2).
  /// </summary>
  private Vector2I PxToGrid(Vector2 pxCoords, Vector2 gridSize, Vector2 padding = new Vector2(), Vector2 spacing = new Vector2()) {
    return new Vector2I(
      Mathf.RoundToInt((pxCoords.X - padding.X) / (gridSize.X - spacing.X)),
      Mathf.RoundToInt((pxCoords.Y - padding.Y) / (gridSize.Y - spacing.Y))
    );
  }
  
  private int GetTileFlipMask(int index) {
    // The flip flags move into the alternative-tile bits from bit 12 up, e.g. 3 (X and Y) becomes
    // 12288.
    return index << 12;
  }
}
