/*
 * Base type for the script nodes a robot runs. Execute is called each frame with a delta and
 * reports SUCCESS, FAILURE, RUNNING or CONDITIONFALSE. nextNode and NegativeNode link nodes into a
 * graph; SetNextNode fills them from Godot connection dictionaries, looking up each "to_node" name
 * in availableNodes. DuplicateForRuntime copies a node through the subclass's Duplicate and tags
 * the copy with its editor id.
 */
using Godot;
using System;
using System.Collections.Generic;

public enum NodeResult
{
    SUCCESS,
    FAILURE,
    RUNNING,
    /// <summary>
    /// Returned by the branching nodes when their check is false.
    /// </summary>
    CONDITIONFALSE
}

public abstract class ProgramNode
{
    public ProgramNode nextNode;
    public ProgramNode NegativeNode;
    public string EditorNodeId;
    public string DisplayText;
    public string TooltipText;
    public string lastExecutionMessage;

    public abstract NodeResult Execute(Robot robot, double delta);

    /// <summary>
    /// The editor id is set after Duplicate, so subclasses don't need to handle it themselves.
    /// </summary>
    public ProgramNode DuplicateForRuntime(string editorNodeId)
    {
        ProgramNode duplicate = Duplicate();
        duplicate.EditorNodeId = editorNodeId;
        return duplicate;
    }

    public abstract ProgramNode Duplicate();

    public abstract string Save();

    public virtual void SetNextNode(List<Godot.Collections.Dictionary> connections, Dictionary<StringName, ProgramNode> availableNodes)
    {
        nextNode = null;
        // With several connections only the first is used; with none, nextNode stays null.
        if (connections.Count <= 0) return;

        nextNode = GetConnectedNode(connections[0], availableNodes);
    }

    protected void SetBranchNodes(List<Godot.Collections.Dictionary> connections, Dictionary<StringName, ProgramNode> availableNodes)
    {
        nextNode = null;
        NegativeNode = null;

        foreach (Godot.Collections.Dictionary connection in connections)
        {
            ProgramNode connectedNode = GetConnectedNode(connection, availableNodes);
            // "from_port" 0 is the main output and any other port goes to NegativeNode; when two
            // connections share a port, the later one in the list wins.
            if ((int)connection["from_port"] == 0)
            {
                nextNode = connectedNode;
            }
            else
            {
                NegativeNode = connectedNode;
            }
        }
    }

    protected ProgramNode GetConnectedNode(Godot.Collections.Dictionary connection, Dictionary<StringName, ProgramNode> availableNodes)
    {
        StringName target = connection["to_node"].AsStringName();
        // A target name missing from availableNodes gives a null link instead of a
        // KeyNotFoundException from the indexer.
        if (!availableNodes.ContainsKey(target))
        {
            return null;
        }

        return availableNodes[target];
    }
}
