using Godot;
using System;

public partial class WorldSetup : Control
{
	[Export] private LineEdit seedInput;
	[Export] private RichTextLabel seedPreview;

	public override void _Ready()
	{
		UIStyle.Apply(this);
		UpdateSeedPreview();
	}

	public void OnSeedChanged(string text)
	{
		UpdateSeedPreview();
	}

	public void OnStartPressed()
	{
		GameData.seed = GetSelectedSeed();
		GameData.loadSaveOnStart = false;
		GameData.showTutorial = true;
		GetTree().ChangeSceneToFile("res://Scenes/Game.tscn");
	}

	public void OnBackPressed()
	{
		GetTree().ChangeSceneToFile("res://Scenes/MainMenu.tscn");
	}

	private int GetSelectedSeed()
	{
		var text = seedInput.Text.Trim();
		if (text.Length <= 0)
		{
			// The range is 1 to int.MaxValue-1, so a random seed is never zero or negative.
			return new Random().Next(1, int.MaxValue);
		}

		// If it's a number, use it. If it's not, then it's a text seed, and we'll convert it to a number using the CreateTextSeed function.
		int numericSeed;
		// Negative numbers are kept as typed, and "007" becomes 7.
		if (int.TryParse(text, out numericSeed))
		{
			return numericSeed;
		}

		return CreateTextSeed(text);
	}

	private int CreateTextSeed(string text)
	{
		var value = 17;
		foreach (var character in text)
		{
			// Arithmetic wraps on overflow, so long text still gives a number. Example: "a" gives
			// 17*31+97 = 624.
			value = (value * 31) + character;
		}

		// int.MinValue has no positive counterpart, so it becomes int.MaxValue.
		return value == int.MinValue ? int.MaxValue : Math.Abs(value);
	}

	private void UpdateSeedPreview()
	{
		// Empty input returns early because each GetSelectedSeed call would draw a new random
		// seed, so the preview could not match the one used at Start.
		if (seedInput.Text.Trim().Length <= 0)
		{
			seedPreview.Text = "No seed entered. B.O.B. will pick one from the ruins.";
			return;
		}

		seedPreview.Text = "Selected seed: " + GetSelectedSeed();
	}
}
