/*
 * Creates a MaintainNode as the program node behind this display.
 */
using Godot;

public partial class MaintainNodeDisplay : NodeDisplay
{
	protected override ProgramNode CreateProgramNode()
	{
		return new MaintainNode();
	}
}
