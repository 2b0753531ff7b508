/*
 * Keeps a move node's target position in step with three coordinate SpinBoxes named CoordinateX,
 * CoordinateY and CoordinateZ. LoadContent fills the boxes and the node from saved text,
 * ReadParameters copies the box values back into the node, and SetupDisplay sets each box's upper
 * limit.
 */
using Godot;
using System;

[GlobalClass]
public partial class MoveNodeDisplay : NodeDisplay
{
    protected override ProgramNode CreateProgramNode()
    {
        return new MoveNode();
    }

    protected override void LoadContent(NodeDisplay display, string content)
    {
        Node container = GetValueContainer(display);
        // The second comma-separated field must look like "Position:(x|y|z)". For example
        // "Position:(3|1|4)" is stripped to "3|1|4" and gives x=3, y=1, z=4. A missing field or a
        // non-integer part throws.
        string[] parts = content.Split(",");
        string pos = parts[1].Replace("Position:", "").Replace("(", "").Replace(")", "").Trim();
        int x = int.Parse(pos.Split("|")[0]);
        int y = int.Parse(pos.Split("|")[1]);
        int z = int.Parse(pos.Split("|")[2]);
        container.GetNode<SpinBox>("./CoordinateX").Value = x;
        container.GetNode<SpinBox>("./CoordinateY").Value = y;
        container.GetNode<SpinBox>("./CoordinateZ").Value = z;
        // The boxes are filled whatever the node type, but the target is only set on a MoveNode.
        if (display.node is MoveNode moveNode)
        {
            moveNode.targetPosition = new Vector3I(x, y, z);
        }
    }

    public override void ReadParameters()
    {
        if (node is not MoveNode moveNode)
        {
            return;
        }
        Node container = GetValueContainer();
        // The casts cut off any fractional SpinBox value.
        int x = (int) container.GetNode<SpinBox>("./CoordinateX").Value;
        int y = (int) container.GetNode<SpinBox>("./CoordinateY").Value;
        int z = (int) container.GetNode<SpinBox>("./CoordinateZ").Value;
        moveNode.targetPosition = new Vector3I(x, y, z);
    }

    public override void SetupDisplay()
    {
        Node container = GetValueContainer();
        // X and Z share the layer size as their limit, while Y uses the ruin size.
        container.GetNode<SpinBox>("./CoordinateX").MaxValue = GameData.layerSize;
        container.GetNode<SpinBox>("./CoordinateY").MaxValue = GameData.ruinSize;
        container.GetNode<SpinBox>("./CoordinateZ").MaxValue = GameData.layerSize;
    }
}
