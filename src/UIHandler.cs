/*
 * Refreshes the HUD every frame (FPS, survival and layer readouts, robot alarm, game-over checks),
 * then, unless a text field has focus, turns input actions into panel toggles. Panels under
 * uiContent are exclusive: OpenUIElement flips one and hides its siblings, and the pause flag
 * follows whether menu or options is showing. Robot list events either move the camera and open
 * the coding window, or make the camera follow a robot. Each of those two events is acted on once
 * until the robot list is toggled again. Game over appears on death, when no robot can be
 * recovered, or when the last gate opens.
 */
using Godot;
using System;
using System.Linq;

public partial class UIHandler : Control
{
    [Export]
    CodingWindow codingWindow;
    [Export]
    RobotList robotList;
    [Export]
    Camera3d mainCam;
    [Export]
    Map map;
    [Export]
    RichTextLabel FPS;
    [Export]
    PanelContainer options;
    [Export]
    Control uiContent;
    [Export]
    PanelContainer menu;
    [Export]
    PanelContainer inventory;
    [Export]
    ResearchList researchList;
    [Export]
    TextureRect robotAlarm;
    [Export]
    RichTextLabel energyLabel;
    [Export]
    RichTextLabel waterLabel;
    [Export]
    RichTextLabel hungerLabel;
    [Export]
    RichTextLabel survivalStatus;
    [Export]
    RichTextLabel currentLayer;
    [Export]
    RichTextLabel deepestLayer;
    [Export]
    Button unlockLayer;
    [Export]
    PanelContainer gameOver;
    /// <summary>
    /// Each flag makes its robot list event act only once; HandleRobotListButton clears both.
    /// </summary>
    bool receivedRobotJumpSignal = false;
    bool receivedRobotFollowSignal = false;

    public override void _Ready()
    {
        UIStyle.Apply(this);
        robotList.OnRobotJumpTo += OnRobotJumpTo;
        robotList.OnRobotFollow += OnRobotFollow;
    }

    public override void _ExitTree()
    {
        // Mirrors the subscriptions in _Ready so the robot list keeps no delegates to this node
        // after it leaves the tree.
        robotList.OnRobotJumpTo -= OnRobotJumpTo;
        robotList.OnRobotFollow -= OnRobotFollow;
    }

    public override void _Process(double delta)
    {
        // Readouts are refreshed before the focus check, so they keep updating while the player
        // types.
        DisplayStats();
        DisplayRobotAlarm();

        // Stops keys typed into a LineEdit or TextEdit from also firing panel hotkeys.
        if (IsTextInputFocused()) return;

        if (Input.IsActionJustPressed("map"))
        {
            HandleMapButton();
        }
        if (Input.IsActionJustPressed("menu"))
        {
            HandleMenuButton();
        }
        if (Input.IsActionJustPressed("robot_list"))
        {
            HandleRobotListButton();
        }
        if (Input.IsActionJustPressed("inventory"))
        {
            HandleInventoryButton();
        }
        if (Input.IsActionJustPressed("research"))
        {
            HandleResearchButton();
        }
    }

    bool IsTextInputFocused()
    {
        Control focusedControl = GetViewport().GuiGetFocusOwner();
        return focusedControl is LineEdit || focusedControl is TextEdit;
    }

    public void HandleMenuButton()
    {
        // Every panel handler returns early once the player is dead, so nothing opens over the
        // death screen.
        if (GameData.survival.isDead) return;
        OpenUIElement(menu);
        // Pause is set after OpenUIElement because HideUIElements clears it for any element other
        // than menu or options.
        if (menu.Visible || options.Visible)
        {
            GameData.isPaused = true;
        }
        else
        {
            GameData.isPaused = false;
        }
    }

    public void HandleMenu()
    {
        HandleMenuButton();
    }

    public void ShowOptions()
    {
        if (GameData.survival.isDead) return;
        // The menu is hidden first so options takes its place; pause then mirrors whether options
        // ended up visible.
        menu.Hide();
        OpenUIElement(options);
        GameData.isPaused = options.Visible;
    }

    public void HandleMapButton()
    {
        if (GameData.survival.isDead) return;
        OpenUIElement(map);
        // The map is redrawn only when this toggle opened it, not when it closed it.
        if (map.Visible)
        {
            map.ShowMap();
        }
    }

    public void HandleRobotListButton()
    {
        if (GameData.survival.isDead) return;
        // Re-arms the jump and follow handlers for the next choice made in the list.
        receivedRobotFollowSignal = false;
        receivedRobotJumpSignal = false;
        OpenUIElement(robotList);
    }

    public void HandleInventoryButton()
    {
        if (GameData.survival.isDead) return;
        OpenUIElement(inventory);
    }

    public void HandleResearchButton()
    {
        if (GameData.survival.isDead) return;
        OpenUIElement(researchList);
        if (researchList.Visible)
            researchList.SetupGraph();
    }

    public void ExitGame()
    {
        GetTree().ChangeSceneToFile("res://Scenes/MainMenu.tscn");
    }

    public void SaveGame()
    {
        SaveGameManager.SaveGame();
    }

    public void LoadGame()
    {
        // Does nothing without a save; the flag tells the freshly loaded game scene to read the
        // save.
        if (!SaveGameManager.SaveExists()) return;
        GameData.loadSaveOnStart = true;
        GetTree().ChangeSceneToFile("res://Scenes/Game.tscn");
    }

    public void OpenUIElement(Control element)
    {
        SoundManager.PlayButton();
        // Toggling means pressing the same action twice closes the panel.
        element.Visible = !element.Visible;
        HideUIElements(element);
    }

    void HideUIElements(Control element)
    {
        foreach(PanelContainer el in uiContent.GetChildren())
        {
            if (el != element)
            {
                el.Visible = false;
            }
        }
        // Opening or closing any panel other than menu or options unpauses the game.
        if (element != menu && element != options)
        {
            GameData.isPaused = false;
        }
    }

    void OnRobotJumpTo(Robot robot)
    {
        if (receivedRobotJumpSignal) return;
        receivedRobotJumpSignal = true;
        // The camera keeps its height and sits 3 units along +Z from the robot; a robot at (5, 0,
        // 10) with the camera at height 8 gives (5, 8, 13).
        mainCam.Position = new Vector3(robot.Position.X, mainCam.Position.Y, robot.Position.Z + 3);
        codingWindow.SetRobot(robot);
        OpenUIElement(codingWindow);
    }

    void OnRobotFollow(Robot robot)
    {
        if (receivedRobotFollowSignal) return;
        receivedRobotFollowSignal = true;
        mainCam.Follow(robot);
    }

    public void UnlockLayer()
    {
        if (GameData.inventory.CanCraft(GameData.map[GameData.lowestLayer].gateIngredients, 1))
        {
            // Captured before the increment so OpenGate gets the layer that was paid for: with
            // lowestLayer 2, the ingredients are removed, lowestLayer becomes 3 and OpenGate(2)
            // runs.
            int openedLayer = GameData.lowestLayer;
            foreach(Ingredient ingredient in GameData.map[GameData.lowestLayer].gateIngredients)
            {
                GameData.inventory.RemoveItem(ingredient.Item, ingredient.Amount);
            }
            GameData.lowestLayer++;
            // The gate is opened only if a World node exists at that path.
            World world = GetNodeOrNull<World>("/root/Main/World");
            if (world != null)
            {
                world.OpenGate(openedLayer);
            }
            // Opening the final gate ends the run with the gameOver panel.
            if (GameData.lowestLayer == GameData.ruinSize)
            {
                gameOver.Show();
            }
        }
    }

    public void DisplayStats()
    {
        FPS.Text = Engine.GetFramesPerSecond().ToString() + " FPS";
        DisplaySurvivalStats();
        DisplayWorldStats();
        DisplayLoseCondition();
    }

    void DisplayRobotAlarm()
    {
        // Messages are joined with "\r"; if none exist the alarm icon is hidden.
        string text = "";
        if (GameData.survival.isDead)
        {
            text += GameData.survival.currentStatus + "\r";
        }
        foreach(Robot robot in GameData.robots)
        {
            if (robot.currentMessage.Length > 0)
            {
                text += $"{robot.Name}: {robot.currentMessage}\r";
            }
        }
        robotAlarm.Visible = text.Length > 0;
        robotAlarm.TooltipText = text;
    }

    void DisplaySurvivalStats()
    {
        energyLabel.Text = $"Energy: {GameData.survival.energy:0}/{GameData.survival.maxEnergy:0}";
        waterLabel.Text = $"Thirst: {GameData.survival.thirst:0}/{GameData.survival.maxThirst:0}";
        hungerLabel.Text = $"Hunger: {GameData.survival.hunger:0}/{GameData.survival.maxHunger:0}";
        survivalStatus.Text = GameData.survival.currentStatus;
        // The status turns the warning colour whenever its text contains "critical".
        survivalStatus.Modulate = GameData.survival.currentStatus.Contains("critical")
            ? UIStyle.GetWarningColor()
            : Colors.White;
        if (GameData.survival.isDead)
        {
            ShowGameOver();
        }
    }

    void DisplayWorldStats()
    {
        // currentLayer is shown one-based; with currentLayer 0 and ruinSize 5 this reads "Layer:
        // 1/5".
        currentLayer.Text = $"Layer: {(GameData.currentLayer + 1)}/{GameData.ruinSize}";
        deepestLayer.Text = $"Gate depth: {GameData.lowestLayer}";
        // Once every gate is open, the button is hidden and the method returns before
        // map[lowestLayer] is read.
        if (GameData.lowestLayer == GameData.ruinSize)
        {
            unlockLayer.Visible = false;
            return;
        }
        unlockLayer.TooltipText = "Gate requirements:\r" + GameData.map[GameData.lowestLayer].DisplayGateIngredients();
        // Uses the same single-set ingredient check as UnlockLayer, so the button is enabled only
        // when unlocking would succeed.
        unlockLayer.Disabled = !GameData.inventory.CanCraft(GameData.map[GameData.lowestLayer].gateIngredients, 1);
    }

    void DisplayLoseCondition()
    {
        if (GameData.HasNoRobotRecovery())
        {
            ShowGameOver("No robots remain and no robot can be spawned from inventory.");
        }
    }

    public void ShowGameOver()
    {
        ShowGameOver("You died!\rReason: " + GameData.survival.deathReason + "\rBetter luck next time.");
    }

    public void ShowGameOver(string message)
    {
        // The first message wins. If death and the no-robot condition occur in the same frame, the
        // death text shows, because DisplaySurvivalStats runs before DisplayLoseCondition.
        if (gameOver.Visible) return;
        ((RichTextLabel)gameOver.GetNode("./VBoxContainer/Content")).Text = "[font_size=32]" + message + "\r";
        gameOver.Show();
    }

    public void HideGameOver()
    {
        // While a game-over condition still holds, the per-frame checks in DisplayStats show the
        // panel again on the next frame.
        gameOver.Hide();
    }
}
