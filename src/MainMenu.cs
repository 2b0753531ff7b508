/*
 * Menu button handlers that set the GameData start flags and then switch scenes.
 */
using Godot;

public partial class MainMenu : Control
{
	[Export]
	PanelContainer options;

	public override void _Ready()
	{
		UIStyle.Apply(this);
	}

	public void OnPlayPressed()
	{
		GameData.loadSaveOnStart = false;
		GetTree().ChangeSceneToFile("res://Scenes/WorldSetup.tscn");
	}

	public void OnLoadPressed()
	{
		// Without a save, Load does nothing.
		if (!SaveGameManager.SaveExists())
		{
			return;
		}
		GameData.loadSaveOnStart = true;
		GameData.showTutorial = false;
		GetTree().ChangeSceneToFile("res://Scenes/Game.tscn");
	}

	public void OnQuitPressed()
	{
		GetTree().Quit();
	}

	public void OnOptionsPressed()
	{
		// Options is an optional export; if it is unset, the button does nothing.
		if (options == null)
		{
			return;
		}
		options.Show();
	}
}
