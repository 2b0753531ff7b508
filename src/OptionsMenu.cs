/*
 * Loads saved settings from GameData into the screen-mode list, volume slider and light colour
 * picker, then applies them at once. Each later change is written back to GameData and applied
 * right away through DisplayServer, SoundManager or LightHandler. Screen mode is stored as an
 * index, so the item order in SetupScreenModes must match the cases in ApplyScreenMode.
 */
using Godot;


public partial class OptionsMenu : PanelContainer
{
	/// <summary>
	/// Used by CenterPanel both as the minimum size and to work out the centring offsets.
	/// </summary>
	private readonly Vector2 panelSize = new Vector2(420, 260);
	[Export] private OptionButton screenMode;
	[Export] private HSlider soundVolume;
	[Export] private ColorPickerButton lightColor;

	public override void _Ready()
	{
		CenterPanel();
		// Must run before the Select below, since it clears the list and selects item 2; the saved
		// index then replaces that default.
		SetupScreenModes();

		screenMode.Select(GameData.screenMode);
		// The slider works in 0–100, while GameData stores 0–1; for example, 0.75 shows as 75.
		soundVolume.Value = GameData.soundVolume * 100;
		lightColor.Color = GameData.lightColor;

		// Apply saved settings
		ApplyScreenMode(GameData.screenMode);
		SoundManager.SetMasterVolume(GameData.soundVolume);
	}

	private void SetupScreenModes()
	{
		screenMode.Clear();

		screenMode.AddItem("Fullscreen");
		screenMode.AddItem("Windowed");
		screenMode.AddItem("Windowed Fullscreen");

		screenMode.Select(2); // Default: Windowed Fullscreen
	}

	public void OnScreenModeSelected(int index)
	{
		GameData.screenMode = index;
		ApplyScreenMode(index);
	}

	private void ApplyScreenMode(int index)
	{
		switch (index)
		{
			case 0: // Fullscreen
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.ExclusiveFullscreen);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
				break;

			case 1: // Windowed
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
				break;

			case 2: // Windowed Fullscreen (borderless)
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, true);
				break;

			// Any index outside 0–2 falls back to plain windowed.
			default:
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
				break;
		}
	}

	public void OnSoundVolumeChanged(double value)
	{
		// Converts back to 0–1; for example, a slider value of 40 stores 0.4.
		GameData.soundVolume = (float)value / 100;
		SoundManager.SetMasterVolume(GameData.soundVolume);
	}

	public void OnLightColorChanged(Color color)
	{
		GameData.lightColor = color;
		LightHandler.RedrawLights(color);
	}

	public void CloseOptions()
	{
		Hide();
		// Closing the panel also clears the shared pause flag.
		GameData.isPaused = false;
	}

	// ---------------------------------------------------------
	// Centering Utility
	// ---------------------------------------------------------

	private void CenterPanel()
	{
		CustomMinimumSize = panelSize;

		SetAnchorsPreset(LayoutPreset.Center);
		// Centre anchors plus offsets of half the size each way (−210..210 across, −130..130 down)
		// keep the panel centred.
		OffsetLeft   = -panelSize.X / 2;
		OffsetTop    = -panelSize.Y / 2;
		OffsetRight  =  panelSize.X / 2;
		OffsetBottom =  panelSize.Y / 2;
	}
}
