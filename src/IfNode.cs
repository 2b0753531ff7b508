/*
 * Makes one inventory comparison and chooses between two outputs. Execute fails without an item or
 * comparator. Otherwise it compares the inventory count for the item's Id with amount, using the
 * selected comparator text: true returns SUCCESS and false returns CONDITIONFALSE. SetNextNode
 * sends port 0 to nextNode and any other port to NegativeNode. The node keeps no state between
 * calls.
 */
using Godot;
using System.Collections.Generic;

public class IfNode : ProgramNode
{
    public Item selectedItem;
    public int amount;
    public string comparator;

    public IfNode()
    {
        DisplayText = "If";
        TooltipText = "Checks an inventory condition once. If the condition is true, execution follows the main output (Top slot); otherwise it follows the negative output. (Bottom slot)";
    }

    public override NodeResult Execute(Robot robot, double delta)
    {
        if (selectedItem == null)
        {
            lastExecutionMessage = "No Item selected";
            return NodeResult.FAILURE;
        }

        if (comparator == null)
        {
            lastExecutionMessage = "No comparator selected";
            return NodeResult.FAILURE;
        }

        if (!DetermineCondition())
        {
            return NodeResult.CONDITIONFALSE;
        }

        return NodeResult.SUCCESS;
    }

    private bool DetermineCondition()
    {
        int currentItemAmount = GameData.inventory.GetItemAmount(selectedItem.data.Id);
        // Comparators match as exact text, and any unlisted string falls back to equality. With 5
        // items and amount 3, "is bigger than" gives true, "is less than or equal to" gives false
        // and unknown text gives false.
        switch (comparator)
        {
            case "is bigger than": return currentItemAmount > amount;
            case "is less than": return currentItemAmount < amount;
            case "is not": return currentItemAmount != amount;
            case "is less than or equal to": return currentItemAmount <= amount;
            case "is bigger than or equal to": return currentItemAmount >= amount;
            default: return currentItemAmount == amount;
        }
    }

    public override ProgramNode Duplicate()
    {
        // Item, amount and comparator are copied; nextNode and NegativeNode are not.
        return new IfNode()
        {
            selectedItem = selectedItem,
            amount = amount,
            comparator = comparator
        };
    }

    public override string Save()
    {
        // A null comparator interpolates as empty text, e.g. "Name: If, Item: Empty, Comparator: ,
        // Amount: 0".
        return $"Name: {DisplayText}, Item: {(selectedItem == null ? "Empty" : selectedItem.data.Id)}, Comparator: {comparator}, Amount: {amount}";
    }

    public override void SetNextNode(List<Godot.Collections.Dictionary> connections, Dictionary<StringName, ProgramNode> availableNodes)
    {
        SetBranchNodes(connections, availableNodes);
    }
}
