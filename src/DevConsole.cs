/*
 * Runs a developer console that the backquote key shows or hides. A submitted line is split on
 * whitespace, and its first word picks a GameManager action. Every line is echoed to an on-screen
 * log. Submissions are also kept newest-first in a history list, which is loaded from the user
 * data file on ready, rewritten in full after each submission, and browsed with Up and Down.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace MailPlatformer.platformer;

public partial class DevConsole : Control
{
	private const string historyFileName = "user://console_history.txt";
	private const int MAX_LINES = 40;

	private List<string> _lines = [];
	private List<string> _lastInput = [];
	/// <summary>
	/// -1 means not browsing; Up moves toward older entries, which sit at higher indexes.
	/// </summary>
	private int _historyIndex = -1;
	private LineEdit _input;
	private Label _text;

	public static DevConsole Instance { get; private set; }

	public override void _Ready()
	{
		Instance = this;
		_input = GetNode<LineEdit>("%Input");
		_text = GetNode<Label>("%Text");

		_input.TextSubmitted += OnInputSubmitted;

		if (FileAccess.FileExists(historyFileName))
		{
			using (FileAccess f = FileAccess.Open(historyFileName, FileAccess.ModeFlags.Read))
			{
				while (f.GetPosition() < f.GetLength())
				{
					_lastInput.Add(f.GetLine());
				}
			}
		}
	}


	public override void _ExitTree()
	{
		Instance = null;
	}

	void OnInputSubmitted(string input)
	{
		string[] parse = input.Split();
		// Commands that take an argument read parse[1]; unrecognized words fall through and are
		// still logged.
		string command = parse[0];

		switch (command)
		{
			case "story":
			{
				GameManager.Instance.StoryUI.LoadStory(parse[1]);
				break;
			}
			case "ability":
			{
				GameManager.Instance.GivePlayerAbility(parse[1]);
				break;
			}
			case "day":
			{
				GameManager.Instance.DebugSetDay(int.Parse(parse[1]));
				break;
			}
			case "level":
			{
				GameManager.Instance.MovePlayerToLevel(parse[1]);
				break;
			}
			case "reload":
			{
				GameManager.Instance.Reload();
				break;
			}
			case "restart":
			{
				GameManager.Instance.Restart();
				break;
			}
		}

		_input.Text = string.Empty;
		_lines.Add(input);
		if (_lines.Count > MAX_LINES)
		{
			_lines.RemoveAt(0);
		}

		// Newest first, so index 0 is the latest entry; past 40 entries the oldest is dropped.
		_lastInput.Insert(0, input);
		if (_lastInput.Count > MAX_LINES)
		{
			_lastInput.RemoveAt(_lastInput.Count - 1);
		}

		// Write mode replaces the file, storing the trimmed list in order.
		using (FileAccess f = FileAccess.Open(historyFileName, FileAccess.ModeFlags.Write))
		{
			foreach (string line in _lastInput)
			{
				f.StoreLine(line);
			}
		}
		_text.Text = string.Join('\n', _lines);
		// Reset to -1 so Up goes to index 0, the command just submitted, as the field is cleared.
		_historyIndex = -1;
		Callable.From(_input.Edit).CallDeferred();
	}

	public override void _Input(InputEvent ev)
	{
		if (ev is InputEventKey keyEvent)
		{
			if (keyEvent.Keycode == Key.Quoteleft && keyEvent.Pressed)
			{
				ToggleOpen();
				AcceptEvent();
			}

			if (Visible)
			{
				if (keyEvent.Keycode == Key.Up && keyEvent.Pressed)
				{
					if (_historyIndex < _lastInput.Count - 1)
					{
						_historyIndex++;
						_input.Text = _lastInput[_historyIndex];
					}

					AcceptEvent();
				}
				else
				{
					if (keyEvent.Keycode == Key.Down && keyEvent.Pressed)
					{
						// Down stops at the newest entry rather than clearing the field.
						if (_historyIndex > 0)
						{
							_historyIndex--;
							_input.Text = _lastInput[_historyIndex];
						}

						AcceptEvent();
					}
				}
			}
		}
	}

	private void ToggleOpen()
	{
		Visible = !Visible;
		if (Visible) _input.GrabFocus();
	}
}
