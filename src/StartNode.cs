/*
 * Entry marker of a script: Execute has no effect and always returns SUCCESS, and with no
 * settings, Duplicate and Save carry only its type.
 */
using Godot;

public class StartNode : ProgramNode
{
    public StartNode()
    {
        DisplayText = "Start";
        TooltipText = "Marks where the robot begins executing the script. Every valid script needs exactly one Start node.";
    }

    public override NodeResult Execute(Robot robot, double delta)
    {
        return NodeResult.SUCCESS;
    }

    public override ProgramNode Duplicate()
    {
        return new StartNode();
    }

    public override string Save()
    {
        return "Name: " + DisplayText;
    }
}
