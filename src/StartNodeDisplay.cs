/*
 * Display for the start node, which has no editable parameters.
 */
using Godot;

[GlobalClass]
public partial class StartNodeDisplay : NodeDisplay
{
    protected override ProgramNode CreateProgramNode()
    {
        return new StartNode();
    }
}
