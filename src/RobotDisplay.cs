/*
 * Shows one robot's program, heat and maintenance, refreshed each frame, and passes button clicks
 * on as signals carrying that robot; robot must be set before the first frame.
 */
using Godot;

public partial class RobotDisplay : PanelContainer
{
	[Export] public RichTextLabel listItem;
	[Export] public RichTextLabel currentScript;

	public Robot robot;

	[Signal] public delegate void OnRobotJumpToEventHandler(Robot robot);
	[Signal] public delegate void OnRobotFollowEventHandler(Robot robot);

	public override void _Process(double delta)
	{
		string statusText = GetStatusText();

		// Text is assigned only when it changes, so the label is not reset every frame.
		if (statusText != currentScript.Text)
			currentScript.Text = statusText;
	}

	private string GetStatusText()
	{
		string script = robot.currentProgram ?? "";

		// A missing program shows as empty; heat and maintenance round to whole numbers, e.g. 72.6
		// shows as 73.
		return $"{script} | Heat {robot.heat:0}% | Maintenance {robot.maintenance:0}%";
	}

	public void OnJumpToClicked()
	{
		EmitSignal(SignalName.OnRobotJumpTo, robot);
	}

	public void OnFollowToClicked()
	{
		EmitSignal(SignalName.OnRobotFollow, robot);
	}
}
