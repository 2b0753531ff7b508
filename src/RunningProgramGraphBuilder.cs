/*
 * Rebuilds editor displays from a linked graph of program nodes by walking it depth-first from a
 * start node. Each node is turned into a NodeDisplay and handed to the addNode callback. Its next
 * and negative successors are then loaded and joined through connectNodes. One map from program
 * node to display is shared across a single Load call, so every node gets exactly one display even
 * when the graph merges or loops.
 */
using Godot;
using System;
using System.Collections.Generic;

public class RunningProgramGraphBuilder
{
    private readonly Dictionary<ProgramNode, PackedScene> dslNodes;
    private readonly Action<NodeDisplay> addNode;
    private readonly Action<StringName, int, StringName, int> connectNodes;

    public RunningProgramGraphBuilder(Dictionary<ProgramNode, PackedScene> dslNodes, Action<NodeDisplay> addNode, Action<StringName, int, StringName, int> connectNodes)
    {
        this.dslNodes = dslNodes;
        this.addNode = addNode;
        this.connectNodes = connectNodes;
    }

    public void Load(ProgramNode startNode)
    {
        Dictionary<ProgramNode, NodeDisplay> loadedNodes = new();
        LoadNode(startNode, loadedNodes);
    }

    /// <summary>
    /// Returns null for a missing node or one that NodeDisplay.Load cannot build. ConnectNode then
    /// skips that edge.
    /// </summary>
    private NodeDisplay LoadNode(ProgramNode programNode, Dictionary<ProgramNode, NodeDisplay> loadedNodes)
    {
        if (programNode == null)
        {
            return null;
        }
        if (loadedNodes.ContainsKey(programNode))
        {
            return loadedNodes[programNode];
        }
        NodeDisplay nodeDisplay = NodeDisplay.Load(programNode.DisplayText, programNode.Save(), dslNodes);
        if (nodeDisplay == null)
        {
            return null;
        }
        if (programNode.EditorNodeId != null && programNode.EditorNodeId.Length > 0)
        {
            nodeDisplay.Name = programNode.EditorNodeId;
        }
        addNode(nodeDisplay);
        loadedNodes.Add(programNode, nodeDisplay);

        // Output port 0 carries nextNode and port 1 carries NegativeNode. Both always enter the
        // target on port 0.
        ConnectNode(nodeDisplay, 0, programNode.nextNode, loadedNodes);
        ConnectNode(nodeDisplay, 1, programNode.NegativeNode, loadedNodes);

        return nodeDisplay;
    }

    private void ConnectNode(NodeDisplay fromDisplay, int fromPort, ProgramNode targetNode, Dictionary<ProgramNode, NodeDisplay> loadedNodes)
    {
        NodeDisplay targetDisplay = LoadNode(targetNode, loadedNodes);
        if (targetDisplay == null)
        {
            return;
        }
        connectNodes(fromDisplay.Name, fromPort, targetDisplay.Name, 0);
    }
}
