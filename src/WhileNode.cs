/*
 * Guards a loop by checking an inventory condition on every visit. Execute checks that an item and
 * comparator are set, then compares the item's inventory count with amount. True returns SUCCESS
 * toward the main output and false returns CONDITIONFALSE toward the negative output. Unlike
 * ForNode it keeps no counter, so the loop ends only when inventory changes flip the comparison.
 * SetNextNode sends port 0 to nextNode and other ports to NegativeNode.
 */
using Godot;
using System.Collections.Generic;

public class WhileNode : ProgramNode
{
    public Item selectedItem;
    public int amount;
    public string comparator;

    public WhileNode()
    {
        DisplayText = "While";
        TooltipText = "Repeats the connected branch (Top slot) while the configured inventory condition remains true, then continues through the negative output. (Bottom slot)";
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

        // The configuration checks come first, so a half-configured node fails instead of
        // branching.
        if (!DetermineCondition())
        {
            return NodeResult.CONDITIONFALSE;
        }

        return NodeResult.SUCCESS;
    }

    private bool DetermineCondition()
    {
        int currentItemAmount = GameData.inventory.GetItemAmount(selectedItem.data.Id);
        // Comparators match as exact text, and unmatched text falls back to equality. With 0 items
        // and amount 10, "is less than" stays true, repeating the branch, until 10 are in the
        // inventory.
        switch (comparator)
        {
            case "is bigger than":
                {
                    return currentItemAmount > amount;
                }
            case "is less than":
                {
                    return currentItemAmount < amount;
                }
            case "is not":
                {
                    return currentItemAmount != amount;
                }
            case "is less than or equal to":
                {
                    return currentItemAmount <= amount;
                }
            case "is bigger than or equal to":
                {
                    return currentItemAmount >= amount;
                }
            default:
                {
                    return currentItemAmount == amount;
                }
        }
    }

    public override ProgramNode Duplicate()
    {
        // Item, amount and comparator are copied; nextNode and NegativeNode are not.
        return new WhileNode()
        {
            selectedItem = selectedItem,
            amount = amount,
            comparator = comparator
        };
    }

    public override string Save()
    {
        // A null comparator interpolates as empty text, e.g. "Name: While, Item: Empty,
        // Comparator: , Amount: 0".
        return $"Name: {DisplayText}, Item: {(selectedItem == null ? "Empty" : selectedItem.data.Id)}, Comparator: {comparator}, Amount: {amount}";
    }

    public override void SetNextNode(List<Godot.Collections.Dictionary> connections, Dictionary<StringName, ProgramNode> availableNodes)
    {
        SetBranchNodes(connections, availableNodes);
    }
}
