/*
 * Creates a HarvestNode as the program node behind this display.
 */
using Godot;

public partial class HarvestNodeDisplay : NodeDisplay
{
	protected override ProgramNode CreateProgramNode()
	{
		return new HarvestNode();
	}
}
