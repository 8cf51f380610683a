// Stand-in for the Godot engine's C# API: tile sets and tile map layers.
// A used cell is a solid tile-size square (or a slope) on its tile's collision layer, unless its tile data,
// or the runtime tile data the layer gives it, had its collision polygon removed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class TileData : GodotObject
{
    readonly Dictionary<string, Variant> _customData = new();
    bool _collisionRemoved;

    public Color Modulate { get; set; } = new(1, 1, 1, 1);
    public Vector2I TextureOrigin { get; set; }

    /// <summary>
    /// The collision layer of the tile's polygon (0: none), whether it is one-way and whether it
    /// is a 45-degree slope falling to the right (solid below the diagonal from the cell's
    /// top-left to its bottom-right corner): the stand-in's form of the tile set's physics layers.
    /// </summary>
    public uint CollisionLayer { get; set; } = 1;
    public bool OneWay { get; set; }
    public bool Slope { get; set; }

    internal bool Solid => CollisionLayer != 0 && !_collisionRemoved;

    public Variant GetCustomData(string layerName) => _customData.GetValueOrDefault(layerName);
    public void SetCustomData(string layerName, Variant value) => _customData[layerName] = value;
    public void RemoveCollisionPolygon(int layerId, int polygonIndex) => _collisionRemoved = true;

    internal TileData Copy()
    {
        var copy = (TileData)MemberwiseClone();
        copy._collisionRemoved = false;
        return copy;
    }
}

public class TileSetSource : Resource
{
    public virtual bool HasTile(Vector2I atlasCoords) => false;
}

public class TileSetAtlasSource : TileSetSource
{
    readonly Dictionary<Vector2I, TileData> _tiles = new();

    public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) => _tiles[atlasCoords] = new TileData();
    public override bool HasTile(Vector2I atlasCoords) => _tiles.ContainsKey(atlasCoords);

    /// <summary>
    /// Flipped alternatives (the flip bits from 12 up) share the tile's data.
    /// </summary>
    public TileData GetTileData(Vector2I atlasCoords, int alternativeTile) => _tiles.GetValueOrDefault(atlasCoords);
}

public class TileSet : Resource
{
    readonly List<(int id, TileSetSource source)> _sources = new();

    public Vector2I TileSize { get; set; } = new(16, 16);

    public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
    {
        int id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : _sources.Count;
        _sources.Add((id, source));
        return id;
    }

    public int GetSourceCount() => _sources.Count;
    public int GetSourceId(int index) => _sources[index].id;
    public TileSetSource GetSource(int sourceId) => _sources.FirstOrDefault(s => s.id == sourceId).source;
}

public class TileMapLayer : Node2D
{
    readonly Dictionary<Vector2I, (int source, Vector2I atlas, int alternative)> _cells = new();
    readonly Dictionary<Vector2I, TileData> _runtime = new();

    public TileSet TileSet { get; set; }

    public virtual bool _UseTileDataRuntimeUpdate(Vector2I coords) => false;
    public virtual void _TileDataRuntimeUpdate(Vector2I coords, TileData tileData) { }

    public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
    {
        if (sourceId < 0)
        {
            _cells.Remove(coords);
        }
        else
        {
            _cells[coords] = (sourceId, atlasCoords ?? new Vector2I(0, 0), alternativeTile);
        }
    }

    public int GetCellSourceId(Vector2I coords) => _cells.TryGetValue(coords, out var cell) ? cell.source : -1;
    public int GetCellAlternativeTile(Vector2I coords) => _cells.TryGetValue(coords, out var cell) ? cell.alternative : -1;

    public TileData GetCellTileData(Vector2I coords) =>
        _cells.TryGetValue(coords, out var cell) ? (TileSet.GetSource(cell.source) as TileSetAtlasSource)?.GetTileData(cell.atlas, cell.alternative) : null;

    public Rect2I GetUsedRect()
    {
        if (_cells.Count == 0)
        {
            return new Rect2I();
        }
        int minX = _cells.Keys.Min(c => c.X), minY = _cells.Keys.Min(c => c.Y);
        int maxX = _cells.Keys.Max(c => c.X), maxY = _cells.Keys.Max(c => c.Y);
        return new Rect2I(new Vector2I(minX, minY), new Vector2I(maxX - minX + 1, maxY - minY + 1));
    }

    public Vector2I LocalToMap(Vector2 localPosition) => new(
        (int)MathF.Floor(localPosition.X / TileSet.TileSize.X), (int)MathF.Floor(localPosition.Y / TileSet.TileSize.Y));

    public Vector2 MapToLocal(Vector2I mapPosition) =>
        new Vector2((mapPosition.X + 0.5f) * TileSet.TileSize.X, (mapPosition.Y + 0.5f) * TileSet.TileSize.Y);

    /// <summary>
    /// Asks the layer again for the runtime data of the cells it updates at runtime.
    /// </summary>
    public void NotifyRuntimeTileDataUpdate()
    {
        _runtime.Clear();
        foreach (var coords in _cells.Keys.ToArray())
        {
            if (_UseTileDataRuntimeUpdate(coords) && GetCellTileData(coords) is { } data)
            {
                var copy = data.Copy();
                _TileDataRuntimeUpdate(coords, copy);
                _runtime[coords] = copy;
            }
        }
    }

    /// <summary>
    /// The tile data in use for the cell: the runtime copy while the layer updates the cell at
    /// runtime.
    /// </summary>
    public TileData GetEffectiveTileData(Vector2I coords) =>
        _runtime.TryGetValue(coords, out var data) && _UseTileDataRuntimeUpdate(coords) ? data : GetCellTileData(coords);

    internal IEnumerable<Solid> Solids(Rect2 region, uint mask)
    {
        if (TileSet == null || _cells.Count == 0)
        {
            yield break;
        }
        var origin = GlobalPosition;
        var size = (Vector2)TileSet.TileSize;
        var from = LocalToMap(region.Position - origin);
        var to = LocalToMap(region.End - origin);
        for (int y = from.Y; y <= to.Y; y++)
        {
            for (int x = from.X; x <= to.X; x++)
            {
                var coords = new Vector2I(x, y);
                if (!_cells.ContainsKey(coords) || GetEffectiveTileData(coords) is not { Solid: true } data || (data.CollisionLayer & mask) == 0)
                {
                    continue;
                }
                yield return new Solid
                {
                    Box = new Rect2(origin + new Vector2(x * size.X, y * size.Y), size),
                    Rid = new Rid((ulong)(x * 73856093 ^ y * 19349663), data.CollisionLayer),
                    OneWay = data.OneWay,
                    Slope = data.Slope,
                    Body = this
                };
            }
        }
    }
}
