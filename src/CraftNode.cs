/*
 * Crafts a chosen item a set number of times from the shared inventory. Execute is called
 * repeatedly with the frame delta. It first fails on a missing item, a non-positive amount or too
 * few ingredients. It then hands progress to the item's Craft method and maps that result onto a
 * node result, staying RUNNING until crafting reports FINISHED.
 */
using Godot;

public class CraftNode : ProgramNode
{
    public Item selectedItem;
    public int amount;

    public CraftNode()
    {
        DisplayText = "Craft";
        TooltipText = "Crafts the selected item the selected amount of times by consuming the required ingredients from the shared inventory.";
    }

    public override NodeResult Execute(Robot robot, double delta)
    {
        if (selectedItem == null)
        {
            lastExecutionMessage = "No Item selected";
            return NodeResult.FAILURE;
        }

        if (amount <= 0)
        {
            lastExecutionMessage = "Amount has to be at least 1";
            return NodeResult.FAILURE;
        }

        // Ingredients are checked for the units still to make, so a run never starts that could
        // not finish; units already crafted have used theirs.
        if (!GameData.inventory.CanCraft(selectedItem.data.Inputs, amount - selectedItem.amountCrafted))
        {
            lastExecutionMessage = "Not enough items to craft this";
            return NodeResult.FAILURE;
        }

        // Craft gets the total amount and the frame delta. Any result other than FAILED or
        // FINISHED keeps the node RUNNING, so Execute is expected again on a later frame.
        switch (selectedItem.Craft(amount, delta))
        {
            case CraftingResult.FAILED:
                lastExecutionMessage = "Not enough space to add item to inventory";
                return NodeResult.FAILURE;
            case CraftingResult.FINISHED:
                return NodeResult.SUCCESS;
            default:
                return NodeResult.RUNNING;
        }
    }

    public override ProgramNode Duplicate()
    {
        // Only the item and amount are set on the copy; nextNode, NegativeNode and
        // lastExecutionMessage start empty.
        return new CraftNode()
        {
            selectedItem = selectedItem,
            amount = amount
        };
    }

    public override string Save()
    {
        // A missing item is written as "Empty", e.g. "Name: Craft, Item: Empty, Amount: 3".
        return $"Name: {DisplayText}, Item: {(selectedItem == null ? "Empty" : selectedItem.data.Id)}, Amount: {amount}";
    }
}
