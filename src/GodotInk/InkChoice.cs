/*
 * Wraps an Ink runtime choice in a Godot reference-counted object and exposes its text, paths,
 * index and tags read-only, with Get methods mirroring each property.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ink.Runtime;

namespace GodotInk;

[Tool, GlobalClass]
public partial class InkChoice : RefCounted
{
	private readonly Choice inner;
	public string Text => inner.text;
	public string PathStringOnChoice => inner.pathStringOnChoice;
	public string SourcePath => inner.sourcePath;
	public int Index => inner.index;
	/// <summary>
	/// A choice with no tags gives an empty list instead of null.
	/// </summary>
	public IReadOnlyList<string> Tags => inner.tags ?? [];

	private InkChoice() : this(new Choice()){}

	public InkChoice(Choice inner)
	{
		this.inner = inner;
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public string GetText() => Text;
	[EditorBrowsable(EditorBrowsableState.Never)]
	public string GetPathStringOnChoice() => PathStringOnChoice;
	[EditorBrowsable(EditorBrowsableState.Never)]
	public string GetSourcePath() => SourcePath;
	[EditorBrowsable(EditorBrowsableState.Never)]
	public int GetIndex() => Index;
	/// <summary>
	/// Each call copies the tags into a new Godot array, so changing that array leaves the choice
	/// untouched.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public Godot.Collections.Array<string> GetTags() => new(Tags);
}
