/*
 * Turns a node graph shown in a Godot GraphEdit into JSON text and rebuilds it from that text.
 * Load parses the text, builds each saved block with NodeDisplay.Load, hands it to the addNode
 * callback and then replays the saved links through connectNodes, finding both ends by saved Id.
 * Save walks the editor's children and its connection list and writes both into one dictionary.
 * Blocks and links are added only through the caller's callbacks, and every block is added before
 * any link is replayed.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;

public class ScriptGraphSerializer
{
    /// <summary>
    /// Read only by Save, to collect the blocks and the links between them.
    /// </summary>
    private readonly GraphEdit editorWindow;
    private readonly System.Collections.Generic.Dictionary<ProgramNode, PackedScene> dslNodes;
    private readonly Action<NodeDisplay> addNode;
    /// <summary>
    /// Takes the from-node name, from port, to-node name and to port, in the order
    /// ConnectLoadedNodes passes them.
    /// </summary>
    private readonly Action<StringName, int, StringName, int> connectNodes;

    public ScriptGraphSerializer(
        GraphEdit editorWindow,
        System.Collections.Generic.Dictionary<ProgramNode, PackedScene> dslNodes,
        Action<NodeDisplay> addNode,
        Action<StringName, int, StringName, int> connectNodes)
    {
        this.editorWindow = editorWindow;
        this.dslNodes = dslNodes;
        this.addNode = addNode;
        this.connectNodes = connectNodes;
    }

    public void Load(string scriptContent)
    {
        // Unparsable text, or JSON whose top value is not an object, returns here before any block
        // is added, leaving the graph as it was.
        Variant jsonData = Json.ParseString(scriptContent);
        if (jsonData.VariantType != Variant.Type.Dictionary)
        {
            return;
        }

        Dictionary scriptData = jsonData.AsGodotDictionary();
        if (!scriptData.ContainsKey("Nodes"))
        {
            return;
        }

        // The loaded nodes are kept by their saved Id for the links made afterwards.
        System.Collections.Generic.Dictionary<string, NodeDisplay> loadedNodes =
            new System.Collections.Generic.Dictionary<string, NodeDisplay>();

        Godot.Collections.Array nodesData = scriptData["Nodes"].AsGodotArray();
        for (int i = 0; i < nodesData.Count; i++)
        {
            Godot.Collections.Dictionary nodeData = nodesData[i].AsGodotDictionary();
            NodeDisplay nodeDisplay = LoadNode(nodeData);
            if (nodeDisplay == null)
            {
                continue;
            }

            // Links are replayed only after the loop, so a link can name a block listed later in
            // the Nodes array.
            addNode(nodeDisplay);
            RegisterLoadedNode(nodeData, nodeDisplay, loadedNodes);
        }

        LoadConnections(scriptData, loadedNodes);
    }

    public string Save()
    {
        Godot.Collections.Array<Godot.Collections.Dictionary> nodesData = BuildSavedNodes();
        // With no blocks the result is an empty string, which Load treats as not being a
        // dictionary and ignores.
        if (nodesData.Count <= 0)
        {
            return "";
        }

        var saveData = new Godot.Collections.Dictionary
        {
            { "Nodes", nodesData },
            { "Connections", BuildSavedConnections() }
        };

        // Sorting the keys gives the same text for the same graph; the empty indent keeps it on
        // one line.
        return Json.Stringify(saveData, indent: "", sortKeys: true, fullPrecision: false);
    }

    private NodeDisplay LoadNode(Dictionary nodeData)
    {
        // An entry missing Type or Content is dropped and never registered, so links to it are
        // skipped as well.
        if (!nodeData.ContainsKey("Type"))
        {
            return null;
        }
        if (!nodeData.ContainsKey("Content"))
        {
            return null;
        }

        string nodeType = nodeData["Type"].AsString();
        string nodeContent = nodeData["Content"].AsString();

        // The block is built from its saved type and content.
        NodeDisplay node = NodeDisplay.Load(nodeType, nodeContent, dslNodes);
        if (node == null)
        {
            return null;
        }

        // Without an Id the block keeps whatever Name NodeDisplay.Load gave it.
        if (nodeData.ContainsKey("Id"))
        {
            node.Name = nodeData["Id"].AsString();
        }

        if (nodeData.ContainsKey("PositionX") && nodeData.ContainsKey("PositionY"))
        {
            // JSON numbers come back as doubles and are narrowed to float for the Vector2; the
            // position is set only when both coordinates are present.
            float x = (float)nodeData["PositionX"].AsDouble();
            float y = (float)nodeData["PositionY"].AsDouble();
            node.PositionOffset = new Vector2(x, y);
        }

        return node;
    }

    private void RegisterLoadedNode(
        Dictionary nodeData,
        NodeDisplay nodeDisplay,
        System.Collections.Generic.Dictionary<string, NodeDisplay> loadedNodes)
    {
        // The Id the node was saved with serves as the key.
        string nodeId = nodeDisplay.Name.ToString();
        // The key is the saved Id when there is one, otherwise the block's Name.
        if (nodeData.ContainsKey("Id"))
        {
            nodeId = nodeData["Id"].AsString();
        }
        // On a duplicate Id the first block keeps the key, and later links go to it.
        if (!loadedNodes.ContainsKey(nodeId))
        {
            loadedNodes.Add(nodeId, nodeDisplay);
        }
    }

    private void LoadConnections(
        Dictionary scriptData,
        System.Collections.Generic.Dictionary<string, NodeDisplay> loadedNodes)
    {
        if (!scriptData.ContainsKey("Connections"))
        {
            return;
        }

        Godot.Collections.Array connectionsData = scriptData["Connections"].AsGodotArray();
        for (int i = 0; i < connectionsData.Count; i++)
        {
            Dictionary savedConnection = connectionsData[i].AsGodotDictionary();
            if (!IsConnectionDataValid(savedConnection))
            {
                continue;
            }

            ScriptConnection connection = CreateConnection(savedConnection);
            ConnectLoadedNodes(connection, loadedNodes);
        }
    }

    private bool IsConnectionDataValid(Dictionary savedConnection)
    {
        // Only the presence of the four keys is checked, not the types of their values.
        return savedConnection.ContainsKey("From")
            && savedConnection.ContainsKey("To")
            && savedConnection.ContainsKey("FromPort")
            && savedConnection.ContainsKey("ToPort");
    }

    private ScriptConnection CreateConnection(Dictionary savedConnection)
    {
        return new ScriptConnection
        {
            FromNodeId = savedConnection["From"].AsString(),
            FromPort = savedConnection["FromPort"].AsInt32(),
            ToNodeId = savedConnection["To"].AsString(),
            ToPort = savedConnection["ToPort"].AsInt32()
        };
    }

    private void ConnectLoadedNodes(
        ScriptConnection connection,
        System.Collections.Generic.Dictionary<string, NodeDisplay> loadedNodes)
    {
        // A link whose end was not loaded is dropped without error.
        if (!loadedNodes.ContainsKey(connection.FromNodeId))
        {
            return;
        }
        if (!loadedNodes.ContainsKey(connection.ToNodeId))
        {
            return;
        }

        NodeDisplay fromNode = loadedNodes[connection.FromNodeId];
        NodeDisplay toNode = loadedNodes[connection.ToNodeId];
        // The stored block's current Name is passed, so the link still reaches it if that Name
        // differs from the saved Id.
        connectNodes(fromNode.Name, connection.FromPort, toNode.Name, connection.ToPort);
    }

    private Godot.Collections.Array<Godot.Collections.Dictionary> BuildSavedNodes()
    {
        Godot.Collections.Array<Godot.Collections.Dictionary> nodesData =
            new Godot.Collections.Array<Godot.Collections.Dictionary>();
        for (int i = 0; i < editorWindow.GetChildCount(); i++)
        {
            // Children that are not NodeDisplay, such as other controls in the editor, are
            // skipped.
            NodeDisplay node = editorWindow.GetChild(i) as NodeDisplay;
            if (node == null)
            {
                continue;
            }

            // The values in the block's controls are written back to node.node before saving.
            node.ReadParameters();

            Godot.Collections.Dictionary nodeData = new Godot.Collections.Dictionary();
            nodeData["Id"] = node.Name.ToString();
            // The lowercased display text is the Type that Load hands back to NodeDisplay.Load.
            nodeData["Type"] = node.node.DisplayText.ToLower();
            nodeData["Content"] = node.node.Save();
            nodeData["PositionX"] = node.PositionOffset.X;
            nodeData["PositionY"] = node.PositionOffset.Y;
            nodesData.Add(nodeData);
        }

        return nodesData;
    }

    private Godot.Collections.Array<Godot.Collections.Dictionary> BuildSavedConnections()
    {
        Godot.Collections.Array<Godot.Collections.Dictionary> scriptConnections =
            new Godot.Collections.Array<Godot.Collections.Dictionary>();
        foreach (Godot.Collections.Dictionary connection in editorWindow.GetConnectionList())
        {
            Godot.Collections.Dictionary savedConnection = new Godot.Collections.Dictionary();
            // The nodes are saved by their Name, not as node objects.
            savedConnection["From"] = connection["from_node"].AsStringName().ToString();
            // Ports are stored as plain ints, matching the AsInt32 reads in CreateConnection.
            savedConnection["FromPort"] = (int)connection["from_port"];
            savedConnection["To"] = connection["to_node"].AsStringName().ToString();
            savedConnection["ToPort"] = (int)connection["to_port"];
            scriptConnections.Add(savedConnection);
        }

        return scriptConnections;
    }
}
