/*
 * Display for a sacrifice node, which has no editable parameters.
 */
using Godot;

[GlobalClass]
public partial class SacrificeNodeDisplay : NodeDisplay
{
    protected override ProgramNode CreateProgramNode()
    {
        return new SacrificeNode();
    }
}
