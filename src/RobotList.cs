/*
 * Lists the robots in GameData and lets the player spawn a new one from inventory items that match
 * a robot type. Each time the panel becomes visible, it rebuilds both lists. Each row's jump and
 * follow events are re-sent as this panel's signals, and the panel then hides. Spawning needs
 * OnRobotSelect to have set spawnId first.
 */
using Godot;

public partial class RobotList : PanelContainer
{  
	[Signal]
	public delegate void OnRobotJumpToEventHandler(Robot robot);

	[Signal]
	public delegate void OnRobotFollowEventHandler(Robot robot);
	
	[Export]
	private VBoxContainer robotList;

	[Export] 
	private OptionButton selectableRobots;
	
	[Export]
	private Button spawnRobot;
	
	private PackedScene robotDisplayPrefab;
	private string spawnId = "";
	public override void _Ready()
	{
		robotDisplayPrefab = ResourceLoader.LoadRobotDisplay();
	}

	public override void _Notification(int id)
	{
		// Only the change to visible triggers a rebuild, so hiding the panel leaves the lists as
		// they are.
		if(id != NotificationVisibilityChanged || !Visible)
			return;
		
		ReloadRobots();
		ReloadSelectableRobots();
	}

	public void ReloadRobots()
	{
		ClearRobotList();
		
		foreach(Robot robot in GameData.robots)
			robotList.AddChild(CreateRobotDisplay(robot));
	}

	private void ClearRobotList()
	{
		foreach(Node child in robotList.GetChildren())
		{
			// Removing each row before QueueFree takes it out of the container at once, so the
			// rows added next don't sit beside rows still waiting to be freed.
			robotList.RemoveChild(child);
			child.QueueFree();
		}
	}

	private RobotDisplay CreateRobotDisplay(Robot robotObject)
	{
		RobotDisplay display = robotDisplayPrefab.Instantiate<RobotDisplay>();
		display.robot = robotObject;
		display.listItem.Text = robotObject.Name;
		display.OnRobotJumpTo += HandleRobotJumpTo;
		display.OnRobotFollow += HandleRobotFollow;
		return display;
	}

	private void HandleRobotJumpTo(Robot robot)
	{
		EmitSignal(SignalName.OnRobotJumpTo, robot);
		Visible = false;
	}

	private void HandleRobotFollow(Robot robot)
	{
		EmitSignal(SignalName.OnRobotFollow, robot);
		Visible = false;
	}

	public void ReloadSelectableRobots()
	{
		// The rebuilt list selects no robot type, so none is left to spawn.
		spawnId = "";
		selectableRobots.Clear();

		if(GameData.robots.Count >= GameData.maxRobotCount)
		{
			selectableRobots.AddItem("You can't have more robots currently!");
			selectableRobots.Disabled = true;
			spawnRobot.Disabled = true;
			return;
		}

		selectableRobots.Disabled = false;
		spawnRobot.Disabled = false;
		
		selectableRobots.AddItem("Select robot...");
		foreach(Item item in GameData.inventory.items)
		{
			if(!GameData.robotStats.RobotTypes.ContainsKey(item.data.Id))
				continue;
				
			selectableRobots.AddItem(item.data.GetReadableName());
		}
	}

	public void SpawnRobot()
	{
		// An empty spawnId means nothing was chosen since the last rebuild, so pressing spawn does
		// nothing.
		if(spawnId.Length <= 0)
			return;

		GameData.inventory.RemoveItem(spawnId, 1);
		
		Robot robot = ResourceLoader.LoadRobotPrefab().Instantiate<Robot>();
		robot.Position = GameData.map[0].tiles[0, 0].Position;
		robot.robotType = spawnId;
		GetNode("/root/Main/World").AddChild(robot);

		// The count is read before Add, so the first robot is named "Robot #0" and the second
		// "Robot #1".
		robot.Name = $"Robot #{GameData.robots.Count}";
		GameData.robots.Add(robot);

		spawnId = "";
		
		ReloadRobots();
		ReloadSelectableRobots();
	}

	public void OnRobotSelect(int index)
	{
		// Index 0 is the "Select robot..." entry, so choosing it keeps the previous spawnId.
		if(index == 0)
			return;

		spawnId = ItemData.GetIndex(selectableRobots.GetItemText(index)); 
	}
}
