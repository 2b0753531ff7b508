/*
 * Creates an ExploreNode as the program node behind this display.
 */
using Godot;

public partial class ExploreNodeDisplay : NodeDisplay
{
	protected override ProgramNode CreateProgramNode()
	{
		return new ExploreNode();
	}
}
