/*
 * Loop counter: each Execute counts one pass and returns SUCCESS toward the loop body until
 * amountExecuted reaches amount. At that point it resets the counter and returns CONDITIONFALSE
 * for the exit output. With amount 2, the first two calls see 0 and 1 and return SUCCESS; the
 * third sees 2, resets to 0 and exits. An amount of 0 or less exits on the first call.
 */
using Godot;
using System.Collections.Generic;

public class ForNode : ProgramNode
{
    public int amountExecuted;
    public int amount;

    public ForNode()
    {
        DisplayText = "For";
        TooltipText = "Repeats the connected branch (Top slot) for the configured amount of executions before continuing through the negative output. (Bottom slot)";
    }

    public override NodeResult Execute(Robot robot, double delta)
    {
        // The condition is read before the increment, so the check uses the count from earlier
        // calls only.
        bool condition = DetermineCondition();

        amountExecuted++;
        if (condition)
        {
            amountExecuted = 0;
        }

        if (condition)
        {
            return NodeResult.CONDITIONFALSE;
        }

        return NodeResult.SUCCESS;
    }

    private bool DetermineCondition()
    {
        return amountExecuted >= amount;
    }

    public override ProgramNode Duplicate()
    {
        return new ForNode()
        {
            amount = amount,
            amountExecuted = 0
        };
    }

    public override string Save()
    {
        return $"Name: {DisplayText}, AmountExecuted: {amountExecuted}, Amount: {amount}";
    }

    /// <summary>
    /// Port 0 goes to the loop body and any other port to the exit.
    /// </summary>
    public override void SetNextNode(List<Godot.Collections.Dictionary> connections, Dictionary<StringName, ProgramNode> availableNodes)
    {
        SetBranchNodes(connections, availableNodes);
    }
}
