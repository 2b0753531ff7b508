// The host's scene builders: for every res:// scene that src/ loads, the node tree the scene file
// would hold, with the [Export] fields filled and the signals connected to the scripts' handlers,
// as the Godot editor sets them up. The art (Tiles.glb, Decorations.glb) is missing, so those
// scenes hold blank meshes with placeholder points.
using System;
using Godot;

public static class Scenes
{
	public static void Register()
	{
		GD.RegisterScene("res://Scenes/TestRunner.tscn", () => new TestRunner { Name = "TestRunner" });
		GD.RegisterScene("res://Scenes/MainMenu.tscn", BuildMainMenu);
		GD.RegisterScene("res://Scenes/WorldSetup.tscn", BuildWorldSetup);
		GD.RegisterScene("res://Scenes/Game.tscn", BuildGame);
		GD.RegisterScene("res://Prefabs/Layer.tscn", () => new Layer { Name = "Layer" });
		GD.RegisterScene("res://Prefabs/Robot/Robot.tscn", BuildRobot);
		GD.RegisterScene("res://Prefabs/Robot/RobotDisplay.tscn", BuildRobotDisplay);
		GD.RegisterScene("res://Prefabs/Crafting/ItemDisplay.tscn", BuildItemDisplay);
		GD.RegisterScene("res://Assets/Objects/Tiles.glb", BuildTiles);
		GD.RegisterScene("res://Assets/Objects/Decorations.glb", BuildDecorations);
		RegisterNode<StartNodeDisplay>("Start", values => { });
		RegisterNode<MoveNodeDisplay>("Move", values =>
		{
			Add<SpinBox>(values, "CoordinateX");
			Add<SpinBox>(values, "CoordinateY");
			Add<SpinBox>(values, "CoordinateZ");
		});
		RegisterNode<HarvestNodeDisplay>("Harvest", values => { });
		RegisterNode<CraftNodeDisplay>("Craft", values =>
		{
			Add<OptionButton>(values, "Item");
			Add<SpinBox>(values, "Amount");
		});
		RegisterNode<ExploreNodeDisplay>("Explore", values => { });
		RegisterNode<IfNodeDisplay>("If", AddConditionValues);
		RegisterNode<ForNodeDisplay>("For", values => Add<SpinBox>(values, "Amount"));
		RegisterNode<WhileNodeDisplay>("While", AddConditionValues);
		RegisterNode<MaintainNodeDisplay>("Maintain", values => { });
		RegisterNode<SacrificeNodeDisplay>("Sacrifice", values => { });
	}

	private static T Add<T>(Node parent, string name) where T : Node, new()
	{
		T node = new T { Name = name };
		parent.AddChild(node);
		return node;
	}

	private static T AddHidden<T>(Node parent, string name) where T : CanvasItem, new()
	{
		T node = Add<T>(parent, name);
		node.Visible = false;
		return node;
	}

	private static Button AddButton(Node parent, string name, Action pressed)
	{
		Button button = Add<Button>(parent, name);
		button.Text = name;
		button.Pressed += pressed;
		return button;
	}

	private static void RegisterNode<T>(string displayText, Action<HBoxContainer> addValues) where T : NodeDisplay, new()
	{
		GD.RegisterScene($"res://Prefabs/DSL/{displayText}Node.tscn", () =>
		{
			T display = new T { Name = displayText + "Node", Title = displayText };
			addValues(Add<HBoxContainer>(display, "Values"));
			return display;
		});
	}

	private static void AddConditionValues(HBoxContainer values)
	{
		Add<OptionButton>(values, "Item");
		OptionButton comparator = Add<OptionButton>(values, "Comparator");
		foreach (string text in new[] { "is equal to", "is bigger than", "is less than", "is not", "is less than or equal to", "is bigger than or equal to" })
			comparator.AddItem(text);
		comparator.Select(-1);
		Add<SpinBox>(values, "Amount");
	}

	private static Node BuildMainMenu()
	{
		MainMenu menu = new MainMenu { Name = "MainMenu" };
		AddButton(menu, "Play", menu.OnPlayPressed);
		AddButton(menu, "Load", menu.OnLoadPressed);
		AddButton(menu, "OptionsButton", menu.OnOptionsPressed).Text = "Options";
		AddButton(menu, "Quit", menu.OnQuitPressed);
		OptionsMenu options = AddOptions(menu);
		menu.Set("options", options);
		return menu;
	}

	private static OptionsMenu AddOptions(Node parent)
	{
		OptionsMenu options = AddHidden<OptionsMenu>(parent, "Options");
		OptionButton screenMode = Add<OptionButton>(options, "ScreenMode");
		HSlider volume = Add<HSlider>(options, "Volume");
		ColorPickerButton lightColor = Add<ColorPickerButton>(options, "LightColor");
		screenMode.ItemSelected += index => options.OnScreenModeSelected((int)index);
		volume.ValueChanged += options.OnSoundVolumeChanged;
		lightColor.ColorChanged += options.OnLightColorChanged;
		AddButton(options, "Close", options.CloseOptions);
		options.Set("screenMode", screenMode);
		options.Set("soundVolume", volume);
		options.Set("lightColor", lightColor);
		return options;
	}

	private static Node BuildWorldSetup()
	{
		WorldSetup setup = new WorldSetup { Name = "WorldSetup" };
		LineEdit seedInput = Add<LineEdit>(setup, "SeedInput");
		seedInput.TextChanged += setup.OnSeedChanged;
		setup.Set("seedInput", seedInput);
		setup.Set("seedPreview", Add<RichTextLabel>(setup, "SeedPreview"));
		AddButton(setup, "Start", setup.OnStartPressed);
		AddButton(setup, "Back", setup.OnBackPressed);
		return setup;
	}

	private static Node BuildGame()
	{
		Node main = new Node { Name = "Main" };
		Add<World>(main, "World");
		Camera3d camera = Add<Camera3d>(main, "Camera");
		// The camera looks down at the ruin along its follow offset, 10 up and 4 back: atan(10/4).
		camera.RotationDegrees = new Vector3(-Mathf.RadToDeg(MathF.Atan(10f / 4f)), 0, 0);
		SoundManager sound = Add<SoundManager>(main, "SoundManager");
		sound.Set("buttonSound", Add<AudioStreamPlayer>(sound, "ButtonSound"));
		sound.Set("miningSound", Add<AudioStreamPlayer>(sound, "MiningSound"));
		Add<SteamworksHandler>(main, "Steam");

		UIHandler ui = Add<UIHandler>(main, "UI");
		HBoxContainer topBar = Add<HBoxContainer>(ui, "TopBar");
		ui.Set("FPS", Add<RichTextLabel>(topBar, "FPS"));
		ui.Set("energyLabel", Add<RichTextLabel>(topBar, "Energy"));
		ui.Set("waterLabel", Add<RichTextLabel>(topBar, "Thirst"));
		ui.Set("hungerLabel", Add<RichTextLabel>(topBar, "Hunger"));
		ui.Set("survivalStatus", Add<RichTextLabel>(topBar, "Status"));
		ui.Set("currentLayer", Add<RichTextLabel>(topBar, "Layer"));
		ui.Set("deepestLayer", Add<RichTextLabel>(topBar, "GateDepth"));
		ui.Set("robotAlarm", Add<TextureRect>(topBar, "RobotAlarm"));
		ui.Set("unlockLayer", AddButton(topBar, "UnlockLayer", ui.UnlockLayer));
		AddButton(topBar, "MapButton", ui.HandleMapButton);
		AddButton(topBar, "RobotsButton", ui.HandleRobotListButton);
		AddButton(topBar, "InventoryButton", ui.HandleInventoryButton);
		AddButton(topBar, "ResearchButton", ui.HandleResearchButton);
		AddButton(topBar, "MenuButton", ui.HandleMenuButton);

		Control content = Add<Control>(ui, "Content");
		ui.Set("uiContent", content);
		ui.Set("codingWindow", AddCodingWindow(content));
		ui.Set("robotList", AddRobotList(content));
		Map map = AddHidden<Map>(content, "Map");
		map.Set("grid", Add<GridContainer>(map, "Grid"));
		ui.Set("map", map);
		InventoryDisplay inventory = AddHidden<InventoryDisplay>(content, "Inventory");
		inventory.Set("itemList", Add<VBoxContainer>(inventory, "Items"));
		inventory.Set("inventorySpace", Add<RichTextLabel>(inventory, "Space"));
		ui.Set("inventory", inventory);
		ResearchList research = AddHidden<ResearchList>(content, "Research");
		research.Set("researchGraph", Add<GraphEdit>(research, "Graph"));
		ui.Set("researchList", research);

		PanelContainer menu = AddHidden<PanelContainer>(ui, "Menu");
		AddButton(menu, "Resume", ui.HandleMenu);
		AddButton(menu, "Options", ui.ShowOptions);
		AddButton(menu, "Save", ui.SaveGame);
		AddButton(menu, "Load", ui.LoadGame);
		AddButton(menu, "Exit", ui.ExitGame);
		ui.Set("menu", menu);
		ui.Set("options", AddOptions(ui));

		PanelContainer gameOver = AddHidden<PanelContainer>(ui, "GameOver");
		VBoxContainer gameOverBox = Add<VBoxContainer>(gameOver, "VBoxContainer");
		// Opening the last gate shows the panel with this text; a loss writes its own.
		Add<RichTextLabel>(gameOverBox, "Content").Text = "[font_size=32]You opened the last gate and escaped the ruin!\r";
		AddButton(gameOverBox, "Back", ui.ExitGame);
		AddButton(gameOverBox, "Close", ui.HideGameOver);
		ui.Set("gameOver", gameOver);
		ui.Set("mainCam", camera);

		TutorialBubble tutorial = Add<TutorialBubble>(ui, "Tutorial");
		tutorial.Set("speakerLabel", Add<RichTextLabel>(tutorial, "Speaker"));
		tutorial.Set("contentLabel", Add<RichTextLabel>(tutorial, "Content"));
		tutorial.Set("progressLabel", Add<RichTextLabel>(tutorial, "Progress"));
		tutorial.Set("nextButton", Add<Button>(tutorial, "Next"));
		Button skip = Add<Button>(tutorial, "Skip");
		skip.Text = "Skip";
		tutorial.Set("skipButton", skip);
		return main;
	}

	private static CodingWindow AddCodingWindow(Node parent)
	{
		CodingWindow window = AddHidden<CodingWindow>(parent, "CodingWindow");
		window.Set("codeBlocks", Add<VBoxContainer>(window, "Blocks"));
		GraphEdit editor = Add<GraphEdit>(window, "Editor");
		editor.ConnectionRequest += (from, fromPort, to, toPort) => window.OnNodeConnect(from, (int)fromPort, to, (int)toPort);
		editor.DisconnectionRequest += (from, fromPort, to, toPort) => window.OnNodeDisconnect(from, (int)fromPort, to, (int)toPort);
		editor.NodeSelected += node => window.OnNodeSelect(node as NodeDisplay);
		editor.NodeDeselected += node => window.OnNodeDeselect(node as NodeDisplay);
		window.Set("editorWindow", editor);
		OptionButton scripts = Add<OptionButton>(window, "Scripts");
		scripts.ItemSelected += index => window.LoadProgram((int)index);
		window.Set("availableScripts", scripts);
		window.Set("scriptName", Add<LineEdit>(window, "ScriptName"));
		window.Set("nameInput", Add<LineEdit>(window, "RobotName"));
		AddButton(window, "SaveName", window.SaveRobotName);
		AddButton(window, "Run", window.CompileProgram);
		AddButton(window, "SaveScript", window.SaveProgram);
		AddButton(window, "DeleteScript", window.DeleteProgram);
		AddButton(window, "Clear", window.ClearWindow);
		AddButton(window, "Close", window.CloseWindow);
		CheckBox showOnMap = Add<CheckBox>(window, "ShowOnMap");
		showOnMap.ButtonPressed = true;
		showOnMap.Toggled += window.OnMapToggled;
		NodeTooltip tooltip = AddHidden<NodeTooltip>(window, "Tooltip");
		tooltip.Set("title", Add<RichTextLabel>(tooltip, "Title"));
		tooltip.Set("image", Add<TextureRect>(tooltip, "Image"));
		tooltip.Set("description", Add<RichTextLabel>(tooltip, "Description"));
		window.Set("nodeTooltip", tooltip);
		return window;
	}

	private static RobotList AddRobotList(Node parent)
	{
		RobotList list = AddHidden<RobotList>(parent, "RobotList");
		list.Set("robotList", Add<VBoxContainer>(list, "Robots"));
		OptionButton types = Add<OptionButton>(list, "RobotTypes");
		types.ItemSelected += index => list.OnRobotSelect((int)index);
		list.Set("selectableRobots", types);
		list.Set("spawnRobot", AddButton(list, "Spawn", list.SpawnRobot));
		return list;
	}

	private static Node BuildRobot()
	{
		Robot robot = new Robot { Name = "Robot" };
		Add<MeshInstance3D>(robot, "Body").Mesh = new ArrayMesh();
		return robot;
	}

	private static Node BuildRobotDisplay()
	{
		RobotDisplay display = new RobotDisplay { Name = "RobotDisplay" };
		display.Set("listItem", Add<RichTextLabel>(display, "Name"));
		display.Set("currentScript", Add<RichTextLabel>(display, "Status"));
		AddButton(display, "JumpTo", display.OnJumpToClicked);
		AddButton(display, "Follow", display.OnFollowToClicked);
		return display;
	}

	private static Node BuildItemDisplay()
	{
		ItemDisplay display = new ItemDisplay { Name = "ItemDisplay" };
		display.Set("texture", Add<TextureRect>(display, "Icon"));
		display.Set("text", Add<RichTextLabel>(display, "Name"));
		display.Set("amount", Add<RichTextLabel>(display, "Amount"));
		return display;
	}

	private static Node BuildTiles()
	{
		Node3D tiles = new Node3D { Name = "Tiles" };
		foreach (string key in WFC.tileConnections.Keys)
		{
			MeshInstance3D tile = Add<MeshInstance3D>(tiles, key);
			tile.Mesh = new ArrayMesh();
			Add<Node3D>(tile, "Resource_1").Position = new Vector3(1.5f, 0, 1.5f);
			Add<Node3D>(tile, "Rubble_1").Position = new Vector3(-1.5f, 0, 1.5f);
			if (key != "junction" && key != "gate")
				Add<Node3D>(tile, "Light_1").Position = new Vector3(0, 2.5f, -2.5f);
		}
		return tiles;
	}

	private static Node BuildDecorations()
	{
		Node3D decorations = new Node3D { Name = "Decorations" };
		foreach (string name in new[] { "Light", "Resource", "Rubble" })
			Add<MeshInstance3D>(decorations, name).Mesh = new ArrayMesh();
		return decorations;
	}
}
