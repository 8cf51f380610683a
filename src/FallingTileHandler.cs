/*
 * Runs a timed fall-and-respawn cycle for the cells of a Godot TileMapLayer whose "CustomData"
 * value is "falling". Initialize must run first: it stores the layer and registers each such cell
 * as Spawned. SetTileFalling starts a fall, plays a sound at the cell and adds the cell to
 * ChangingTiles. UpdateFallingTiles, given the elapsed time, moves cells from Falling to
 * Respawning to PreSpawned to Spawned, and drops them from ChangingTiles at the last step.
 * GetTileState and GetTileTimer report each cell's progress.
 */
using System.Collections.Generic;
using Godot;

namespace MailPlatformer.platformer;

public class FallingTileHandler
{
	public enum State
	{
		None = 0,
		PreSpawned,
		Spawned,
		Falling,
		Respawning
	}

	private class FallingTileData
	{
		public State state;
		public float timer;
	}

	private readonly Dictionary<Vector2I, FallingTileData> _fallingTiles = new();

	public HashSet<Vector2I> ChangingTiles { get; private set; } = new();

	private TileMapLayer _layer;

	public const float RESPAWN_TIME = 3f;
	public const float FALL_TIME = 0.5f;

	public void ResetTiles()
	{
		foreach (var kvp in _fallingTiles)
		{
			// Any cell that is not Spawned goes back to PreSpawned, so the next update restores it
			// and removes it from ChangingTiles.
			if (kvp.Value.state != State.Spawned)
				kvp.Value.state = State.PreSpawned;
			kvp.Value.timer = 0;
		}
	}


	private const string _soundPath = "res://scenes/audio/falling_tile_sound.tscn";
	private static readonly PackedScene _soundScene = ResourceLoader.Load<PackedScene>(_soundPath);

	public void Initialize(TileMapLayer layer)
	{
		_layer = layer;

		var rect = layer.GetUsedRect();

		for (int y = rect.Position.Y; y < rect.Position.Y + rect.Size.Y; ++y)
		{
			for (int x = rect.Position.X; x < rect.Position.X + rect.Size.X; ++x)
			{
				var pos = new Vector2I(x, y);
				if (layer.GetCellSourceId(pos) == -1)
					continue;
				var data = layer.GetCellTileData(pos);
				if (data.GetCustomData("CustomData").As<string>() != "falling")
					continue;
				_fallingTiles.Add(pos, new FallingTileData { state = State.Spawned });
			}
		}
	}

	public void SetTileFalling(Vector2I tile)
	{
		// Only Spawned cells can start falling, so calls made during a fall or respawn do nothing.
		if (_fallingTiles.TryGetValue(tile, out var data) && data.state == State.Spawned)
		{
			data.state = State.Falling;
			data.timer = FALL_TIME;
			ChangingTiles.Add(tile);
			var soundScene = _soundScene.Instantiate<Node2D>();
			soundScene.Position = _layer.MapToLocal(tile);
			_layer.AddChild(soundScene);
		}
	}

	public State GetTileState(Vector2I tile)
	{
		if (!_fallingTiles.TryGetValue(tile, out var data))
			return State.None;
		return data.state;
	}

	public float GetTileTimer(Vector2I tile)
	{
		if (!_fallingTiles.TryGetValue(tile, out var data))
			return -1;
		// Returns the fraction of the phase's time left: with 0.25s left in a fall, 0.25 / 0.5
		// gives 0.5.
		if (data.state == State.Falling)
			return data.timer / FALL_TIME;
		if (data.state == State.Respawning)
			return data.timer / RESPAWN_TIME;
		return 1f;
	}

	public void UpdateFallingTiles(double delta)
	{
		foreach (var (key, value) in _fallingTiles)
		{
			if (value.state == State.Falling)
			{
				value.timer -= (float)delta;
				if (value.timer <= 0f)
				{
					value.state = State.Respawning;
					value.timer = RESPAWN_TIME;
				}
			}
			else if (value.state == State.Respawning)
			{
				value.timer -= (float)delta;
				if (value.timer <= 0f)
					value.state = State.PreSpawned;
			}
			else if (value.state == State.PreSpawned)
			{
				// PreSpawned lasts a single update call before the cell counts as settled again.
				value.state = State.Spawned;
				ChangingTiles.Remove(key);
			}
		}
	}
}
