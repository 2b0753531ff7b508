/*
 * Harvests from the resource on the robot's current tile into the shared inventory, one unit per
 * completed extraction. Execute finds the tile from the robot position and checks that a resource
 * exists, can still be extracted and has inventory room. It then advances extraction by delta,
 * returning RUNNING until Extract reports completion. After that it plays the mining sound and
 * adds one Item.
 */
using Godot;

public class HarvestNode : ProgramNode
{
    public HarvestNode()
    {
        DisplayText = "Harvest";
        TooltipText = "Harvests one unit from the resource on the robot's current tile and adds the result to the shared inventory.";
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

        if (!tile.resource.CanExtract())
        {
            lastExecutionMessage = "Resource is depleted and not endless or you haven't unlocked it yet";
            // An unextractable resource ends the node as SUCCESS with a message, not as FAILURE.
            return NodeResult.SUCCESS;
        }

        // Nothing is extracted while the inventory has no room for the unit, so the resource
        // does not shrink for nothing.
        if (GameData.inventory.GetFreeCapacity(tile.resource.item.Id, tile.resource.item.StackSize) < 1)
        {
            lastExecutionMessage = "Not enough space";
            return NodeResult.FAILURE;
        }

        // Extract takes the frame delta; a false result keeps the node RUNNING so extraction
        // continues on the next call.
        if (!tile.resource.Extract(delta))
        {
            return NodeResult.RUNNING;
        }

        SoundManager.PlayMining();

        // The unit is added as a new Item wrapping the resource's item data.
        if (!GameData.inventory.AddItem(new Item() { data = tile.resource.item }, 1))
        {
            lastExecutionMessage = "Not enough space";
            return NodeResult.FAILURE;
        }

        lastExecutionMessage = "";
        return NodeResult.SUCCESS;
    }

    public override ProgramNode Duplicate()
    {
        return new HarvestNode();
    }

    public override string Save()
    {
        return "Name: " + DisplayText;
    }
}
