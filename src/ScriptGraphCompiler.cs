/*
 * Turns the node graph in a GraphEdit into an ordered list of runtime program nodes. BuildProgram
 * first requires exactly one start display. It then builds a lookup of runtime copies keyed by
 * display name, after each display has written its UI values into its node. Finally it walks
 * outgoing connections depth-first from the start. The lookup must exist before the walk, which
 * reads it and lets each node link its successors through SetNextNode.
 */
using Godot;
using System.Collections.Generic;

/// <summary>
/// Plain record of one edge: source node id and port, target node id and port.
/// </summary>
public class ScriptConnection
{
    public string FromNodeId;
    public int FromPort;
    public string ToNodeId;
    public int ToPort;
}

public class ScriptGraphCompiler
{
    private readonly GraphEdit editorWindow;
    private Dictionary<StringName, ProgramNode> runtimeNodes;

    public ScriptGraphCompiler(GraphEdit editorWindow)
    {
        this.editorWindow = editorWindow;
    }

    public List<ProgramNode> BuildProgram(out string errorMessage)
    {
        // On success errorMessage stays empty. On failure an empty list comes back with the
        // message set.
        errorMessage = "";
        NodeDisplay startNode = FindStartNode();
        if (startNode == null)
        {
            errorMessage = "(FAILED) Script needs exactly one Start node";
            return new();
        }
        BuildRuntimeNodeLookup();
        return BuildScriptOrder(startNode, new(), new());
    }

    private void BuildRuntimeNodeLookup()
    {
        runtimeNodes = new();

        for (int i = 0; i < editorWindow.GetChildCount(); i++)
        {
            if (editorWindow.GetChild(i) is not NodeDisplay display)
            {
                continue;
            }
            display.ReadParameters();
            // Each entry is a runtime duplicate, so running the program works on copies rather
            // than on the editor's nodes.
            runtimeNodes.Add(display.Name, display.node.DuplicateForRuntime(display.Name.ToString()));
        }
    }

    private List<ProgramNode> BuildScriptOrder(NodeDisplay node, List<ProgramNode> program, HashSet<StringName> visitedNodes)
    {
        // Visited names stop loops and repeats. Nodes not reachable from the start never appear in
        // the result.
        if (node == null || visitedNodes.Contains(node.Name) || !runtimeNodes.ContainsKey(node.Name))
        {
            return program;
        }

        visitedNodes.Add(node.Name);
        ProgramNode programNode = runtimeNodes[node.Name];
        // Nodes are added in visit order, so the start comes first and each branch is finished
        // before the next connection is followed.
        program.Add(programNode);

        List<Godot.Collections.Dictionary> outgoingConnections = GetOutgoingConnections(node);
        if (outgoingConnections.Count <= 0)
        {
            return program;
        }

        programNode.SetNextNode(outgoingConnections, runtimeNodes);
        foreach (Godot.Collections.Dictionary connection in outgoingConnections)
        {
            // A connection whose target is not a NodeDisplay gives null, which the next call
            // returns on straight away.
            NodeDisplay displayNode = editorWindow.GetNodeOrNull<NodeDisplay>(new NodePath(connection["to_node"].AsStringName()));
            program = BuildScriptOrder(displayNode, program, visitedNodes);
        }
        return program;
    }

    private List<Godot.Collections.Dictionary> GetOutgoingConnections(NodeDisplay node)
    {
        List<Godot.Collections.Dictionary> connections = new();
        Godot.Collections.Array<Godot.Collections.Dictionary> editorConnections = editorWindow.GetConnectionListFromNode(node.Name);
        for (int i = 0; i < editorConnections.Count; i++)
        {
            // Only connections that leave this node are kept. Ones arriving at it are dropped.
            if (editorConnections[i]["from_node"].AsStringName() != node.Name)
            {
                continue;
            }
            connections.Add(editorConnections[i]);
        }
        return connections;
    }

    private NodeDisplay FindStartNode()
    {
        NodeDisplay start = null;

        for (int i = 0; i < editorWindow.GetChildCount(); i++)
        {
            if (editorWindow.GetChild(i) is not NodeDisplay display)
            {
                continue;
            }
            if (display.node is not StartNode)
            {
                continue;
            }
            if (start != null)
            {
                return null;
            }
            start = display;
        }

        return start;
    }
}
