/*
 * Gives up the robot to make the resource on its tile endless. Execute fails when the tile holds
 * no resource or one that is already endless. Otherwise it calls MakeEndless, removes the robot
 * from GameData.robots and queues its Godot node for deletion, returning SUCCESS in the same call.
 */
using Godot;
using System.Collections.Generic;

public class SacrificeNode : ProgramNode
{
    public SacrificeNode()
    {
        DisplayText = "Sacrifice";
        TooltipText = "Sacrifices the robot on its current tile to turn that tile's resource into an endless resource.";
    }

    public override NodeResult Execute(Robot robot, double delta)
    {
        Vector3I currentTile = Pathfinding.GetClosestStartPoint(robot.Position);
        Tile tile = GameData.map[currentTile.Y].tiles[currentTile.X, currentTile.Z];

        if (!tile.containsResource || tile.resource == null)
        {
            lastExecutionMessage = "No resource on this tile";
            return NodeResult.FAILURE;
        }

        if (tile.resource.IsEndless())
        {
            lastExecutionMessage = "Resource is already endless";
            return NodeResult.FAILURE;
        }

        // The resource is changed before the robot is removed; QueueFree defers deletion to the
        // end of the frame, so the robot object stays usable until then.
        tile.resource.MakeEndless();

        GameData.robots.Remove(robot);
        robot.QueueFree();
        lastExecutionMessage = "";

        return NodeResult.SUCCESS;
    }

    public override ProgramNode Duplicate()
    {
        return new SacrificeNode();
    }

    public override string Save()
    {
        return "Name: " + DisplayText;
    }
}
