/*
 * Restores a loop node's progress and repeat count from a saved string, and copies the SpinBox
 * count back into the ForNode.
 */
using Godot;
using System;

public partial class ForNodeDisplay : NodeDisplay
{
	protected override ProgramNode CreateProgramNode()
	{
		return new ForNode();
	}
	protected override void LoadContent(NodeDisplay display, string content)
	{
		HBoxContainer valueContainer = GetValueContainer(display);

		string[] splitContent = content.Split(",");
		// Field 1 sets the executed count directly on the node, while field 2 reaches only the
		// SpinBox until ReadParameters copies it.
		string amountExecuted = splitContent[1].Replace("AmountExecuted:", "").Trim();
		if (display.node is ForNode loopNode)
		{
			loopNode.amountExecuted = int.Parse(amountExecuted);
		}

		string amount = splitContent[2].Replace("Amount:", "").Trim();
		valueContainer.GetNode<SpinBox>("./Amount").Value = int.Parse(amount);
	}
	public override void ReadParameters()
	{
		if (node is not ForNode loopNode) { return; }
		
		loopNode.amount = (int)GetValueContainer().GetNode<SpinBox>("./Amount").Value;
	}
}
