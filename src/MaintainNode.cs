/*
 * Spends one gear of the robot's own type from the shared inventory to restore a fixed 10 points
 * of maintenance. The gear id comes from GetGearId. Execute finishes in a single call, with
 * SUCCESS or with FAILURE naming the missing gear.
 */
using Godot;
using System;

public class MaintainNode : ProgramNode
{
    private const float MaintenancePerGear = 10f;

    public MaintainNode()
    {
        DisplayText = "Maintain";
        TooltipText = "Repairs the robot by consuming one matching gear and restoring a small amount of maintenance.";
    }

    public override NodeResult Execute(Robot robot, double delta)
    {
        string gearId = GetGearId(robot);
        // Removal comes first, so Maintain runs only once the gear was actually taken.
        if (!GameData.inventory.TryRemoveItem(gearId, 1))
        {
            lastExecutionMessage = "Missing " + ItemData.GetReadableName(gearId);
            return NodeResult.FAILURE;
        }

        robot.Maintain(MaintenancePerGear);
        lastExecutionMessage = "";
        return NodeResult.SUCCESS;
    }

    public override ProgramNode Duplicate()
    {
        return new MaintainNode();
    }

    public override string Save()
    {
        return "Name: " + DisplayText;
    }

    public static string GetGearId(Robot robot)
    {
        // A null robot falls back to the stone type. Every "_robot" in the type becomes "_gear",
        // e.g. "stone_robot" gives "stone_gear".
        string robotType = robot == null ? "stone_robot" : robot.robotType;
        return robotType.Replace("_robot", "_gear");
    }
}
