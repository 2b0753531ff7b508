// What Godot's C# source generator writes for the project's [Signal] delegates of RobotList and
// RobotDisplay: the signal events and the SignalName classes. The Godot build generates this
// itself; the host compiles src/ without that generator.
using Godot;

public partial class RobotList
{
	public new class SignalName : PanelContainer.SignalName
	{
		public static readonly StringName OnRobotJumpTo = "OnRobotJumpTo";
		public static readonly StringName OnRobotFollow = "OnRobotFollow";
	}

	public event OnRobotJumpToEventHandler OnRobotJumpTo;
	public event OnRobotFollowEventHandler OnRobotFollow;
}

public partial class RobotDisplay
{
	public new class SignalName : PanelContainer.SignalName
	{
		public static readonly StringName OnRobotJumpTo = "OnRobotJumpTo";
		public static readonly StringName OnRobotFollow = "OnRobotFollow";
	}

	public event OnRobotJumpToEventHandler OnRobotJumpTo;
	public event OnRobotFollowEventHandler OnRobotFollow;
}
