/*
 * Edits a robot's program as a Godot node graph. A palette button for each DSL node template adds
 * a node display to the GraphEdit, which holds the blocks and their links. When the panel becomes
 * visible it refills the script list and rebuilds the graph from the robot's program. Each frame
 * it highlights the display whose name matches the robot's current node. Compile, save, load and
 * delete hand the graph to the compiler, the serializer and FileHandler, and SetRobot must be
 * called first because the robot-dependent actions return early while no robot is set.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class CodingWindow : PanelContainer
{

    /// <summary>
    /// Set only by SetRobot; while it is null, the load, compile, rename, map and highlight paths
    /// do nothing.
    /// </summary>
    private Robot robot;

    [Export]
    private VBoxContainer codeBlocks;
    [Export]
    private GraphEdit editorWindow;
    [Export]
    private OptionButton availableScripts;
    [Export]
    private LineEdit scriptName;
    [Export]
    private LineEdit nameInput;
    [Export]
    private NodeTooltip nodeTooltip;

    /// <summary>
    /// Maps each template to the scene instantiated for it, and is shared with the palette, the
    /// serializer and the running-graph builder.
    /// </summary>
    public Dictionary<ProgramNode, PackedScene> DSLNodes;
    /// <summary>
    /// Set and cleared by OnNodeSelect and OnNodeDeselect; it is the block the delete_node action
    /// removes.
    /// </summary>
    public NodeDisplay selectedNode;
    /// <summary>
    /// The one display currently marked as the robot's running node, kept so it can be unmarked
    /// when execution moves on.
    /// </summary>
    public NodeDisplay highlightedNode;

    public override void _Ready()
    {
        // Must be filled before GenerateCodingBlocks, which iterates over its keys.
        DSLNodes = ResourceLoader.LoadDSLNodes();
        GenerateCodingBlocks();
    }

    public override void _Notification(int id)
    {
        // Only the change to visible triggers a reload, so hiding the panel leaves the graph
        // alone.
        if (id == NotificationVisibilityChanged && Visible)
        {
            LoadWindow();
        }
    }

    public override void _Process(double delta)
    {
        if (Input.IsActionJustPressed("delete_node"))
        {
            Control focused = GetViewport().GuiGetFocusOwner();

            // The delete key is ignored while a text field has focus, so editing a name or script
            // field cannot remove a block.
            if (focused is LineEdit || focused is TextEdit)
            {
                return;
            }

            if (selectedNode == null)
            {
                return;
            }

            // The block's links go first, as in ClearWindow, since the graph keeps them otherwise.
            foreach (Godot.Collections.Dictionary connection in editorWindow.GetConnectionList())
            {
                if (connection["from_node"].AsStringName() == selectedNode.Name || connection["to_node"].AsStringName() == selectedNode.Name)
                {
                    editorWindow.DisconnectNode(connection["from_node"].AsStringName(), (int)connection["from_port"], connection["to_node"].AsStringName(), (int)connection["to_port"]);
                }
            }

            // A deleted block that is highlighted is forgotten too, so no freed block is touched.
            if (highlightedNode == selectedNode)
            {
                highlightedNode = null;
            }

            // Removing the block from the graph at once, rather than relying on QueueFree alone,
            // keeps it out of GetChildren lookups for the rest of this frame.
            editorWindow.RemoveChild(selectedNode);
            selectedNode.QueueFree();
            selectedNode = null;
        }

        // Highlight tracking runs only while the panel is shown and a robot is attached.
        if (robot != null && Visible)
        {
            UpdateCurrentNode();
        }
    }

    private void UpdateCurrentNode()
    {
        // With no running node, any old highlight is cleared.
        if (robot.currentNode == null)
        {
            ClearHighlightedNode();
            return;
        }

        if (highlightedNode != null)
        {
            // If the highlighted display is still the running node, the scan over all graph
            // children is skipped.
            if (IsCurrentRuntimeNode(highlightedNode))
            {
                return;
            }

            ClearHighlightedNode();
        }

        foreach (Node child in editorWindow.GetChildren())
        {
            if (child is NodeDisplay nodeDisplay && IsCurrentRuntimeNode(nodeDisplay))
            {
                nodeDisplay.SetHighlighted(true);
                highlightedNode = nodeDisplay;
                return;
            }
        }
    }

    private bool IsCurrentRuntimeNode(NodeDisplay nodeDisplay)
    {
        // Matching is by the display's node Name against EditorNodeId, so a runtime node with a
        // null or empty id never highlights anything.
        return robot.currentNode.EditorNodeId != null && robot.currentNode.EditorNodeId.Length > 0 && nodeDisplay.Name.ToString() == robot.currentNode.EditorNodeId;
    }

    private void ClearHighlightedNode()
    {
        if (highlightedNode == null)
        {
            return;
        }

        highlightedNode.SetHighlighted(false);
        highlightedNode = null;
    }

    public void OnMapToggled(bool toggledOn)
    {
        if (robot == null)
        {
            return;
        }

        robot.showOnMap = toggledOn;
    }

    public void OnNodeSelect(NodeDisplay node)
    {
        selectedNode = node;
    }

    public void OnNodeDeselect(NodeDisplay node)
    {
        selectedNode = null;
    }

    private void LoadWindow()
    {
        if (robot == null)
        {
            return;
        }

        // Options are refreshed first, then the old graph is cleared, so the running program is
        // drawn onto an empty editor.
        nameInput.Text = robot.Name;
        SetupScriptOptions();
        ClearWindow();
        LoadTemporaryProgram();
    }

    private void SetupScriptOptions()
    {
        availableScripts.Clear();
        // Entry 0 is a placeholder: LoadProgram ignores index 0 and below, and DeleteProgram
        // treats only a selected id above 0 as a saved script.
        availableScripts.AddItem("Select script to load...");

        List<string> programNames = FileHandler.LoadProgramNames();

        // string.CompareTo gives a culture-sensitive alphabetical order.
        programNames.Sort((a, b) => a.CompareTo(b));

        foreach (string name in programNames)
        {
            availableScripts.AddItem(name);
        }

    }

    public void SaveRobotName()
    {
        if (robot == null)
        {
            return;
        }

        robot.Name = nameInput.Text;
    }

    public void CloseWindow()
    {
        Hide();
    }


    public void GenerateCodingBlocks()
    {
        foreach (ProgramNode nodeTemplate in DSLNodes.Keys)
        {
            Button nodeListButton = new Button
            {
                Name = nodeTemplate.DisplayText,
                Text = nodeTemplate.DisplayText
            };
            // Each loop iteration captures its own nodeTemplate, so every button adds and
            // describes its own block.
            nodeListButton.Pressed += () => AddEditorNode(nodeTemplate);
            nodeListButton.MouseEntered += () => nodeTooltip.ShowTooltip(nodeTemplate.DisplayText, nodeTemplate.TooltipText, nodeListButton);
            nodeListButton.MouseExited += () => nodeTooltip.HideTooltip();
            codeBlocks.AddChild(nodeListButton);
        }
    }


    private void AddEditorNode(ProgramNode node)
    {
        NodeDisplay instance = DSLNodes[node].Instantiate<NodeDisplay>();
        // PositionOffset is in graph coordinates, and subtracting half the size centres the block.
        // With ScrollOffset (100,0), Size (800,600) and Zoom 2, the centre is (500,300)/2 =
        // (250,150).
        instance.PositionOffset = GetVisibleGraphCenter() - instance.Size / 2;
        editorWindow.AddChild(instance);
    }

    private Vector2 GetVisibleGraphCenter()
    {
        return (editorWindow.ScrollOffset + editorWindow.Size / 2) / editorWindow.Zoom;
    }

    public void ClearWindow()
    {
        // The highlight is dropped and links are removed before the blocks are freed, so no
        // reference or connection points at a freed block.
        ClearHighlightedNode();
        DisconnectAllNodes();
        RemoveEditorNodes();
        scriptName.Text = "";
    }

    private void DisconnectAllNodes()
    {
        foreach (Godot.Collections.Dictionary connection in editorWindow.GetConnectionList())
        {
            editorWindow.DisconnectNode(connection["from_node"].AsStringName(), (int)connection["from_port"], connection["to_node"].AsStringName(), (int)connection["to_port"]);
        }

    }

    private void RemoveEditorNodes()
    {
        foreach (Node child in editorWindow.GetChildren())
        {
            // Only GraphNode children are removed; other children of the GraphEdit stay.
            if (child is GraphNode)
            {
                editorWindow.RemoveChild(child);
                child.QueueFree();
            }
        }
    }

    public void CompileProgram()
    {
        if (robot == null)
        {
            return;
        }

        ScriptGraphCompiler compiler = new ScriptGraphCompiler(editorWindow);
        List<ProgramNode> program = compiler.BuildProgram(out string error);

        // A compile error stops the robot with the message and leaves currentProgram unchanged. An
        // empty program without error sets up nothing but still records the script name.
        if (error.Length > 0)
        {
            robot.StopExecution(error);
            return;
        }
        else if (program.Count > 0)
        {
            robot.SetupExecution(program);
        }

        robot.currentProgram = GetCurrentScriptName();
    }

	private string GetCurrentScriptName()
	{
        if (scriptName.Text.Length > 0)
			return scriptName.Text;
		// Unnamed scripts fall back to a name built from the item count, which includes the
		// placeholder: three saved scripts give "Script4".
		return $"Script{availableScripts.ItemCount}";
	}


    public void SetRobot(Robot robot)
    {
        this.robot = robot;
    }

    public void LoadProgram(int index)
    {
        if (index <= 0)
        {
            return;
        }

        ClearWindow();
        // The dropdown's item text is used as the file name, and the same text becomes the
        // editor's script name afterwards.
        string json = FileHandler.LoadProgram(availableScripts.GetItemText(index));
        ScriptGraphSerializer graphSerializer = CreateSerializer();
        graphSerializer.Load(json);
        scriptName.Text = availableScripts.GetItemText(index);
        // The dropdown goes back to the placeholder, and the loaded name lives on in scriptName.
        availableScripts.Select(0);
    }

    private void AddLoadedNode(NodeDisplay nodeDisplay)
    {
        editorWindow.AddChild(nodeDisplay);
    }

    public void LoadTemporaryProgram()
    {
        if (robot == null)
        {
            return;
        }

        // The start node is preferred so the whole program is drawn; the current node is used only
        // when there is no start node.
        ProgramNode currentNode = robot.programStartNode ?? robot.currentNode;
        if (currentNode == null)
        {
            return;
        }

        RunningProgramGraphBuilder builder = new RunningProgramGraphBuilder(
            DSLNodes,
            node => AddLoadedNode(node),
            (from, fromPort, to, toPort) => ConnectNodes(from, fromPort, to, toPort)
        );
        builder.Load(currentNode);
        // Calling UpdateCurrentNode here highlights the running node without waiting for the next
        // frame.
        scriptName.Text = robot.currentProgram ?? "";
        UpdateCurrentNode();
    }


    public void DeleteProgram()
    {
        string programName = scriptName.Text;

        // Items added without an explicit id get their index as id, so the id can be passed to
        // GetItemText.
        int programId = availableScripts.GetSelectedId();
        if (programId > 0)
        {
            programName = availableScripts.GetItemText(programId);
        }

        if (programName.Length <= 0)
        {
            return;
        }

        // If the file deletion fails, the editor and the list are left as they were.
        if (!FileHandler.DeleteProgram(programName))
        {
            return;
        }

        ClearWindow();
        SetupScriptOptions();
    }

    public void SaveProgram()
    {
        ScriptGraphSerializer graphSerializer = CreateSerializer();
        string json = graphSerializer.Save();

        // An empty result from the serializer means nothing is written.
        if (json.Length <= 0)
        {
            return;
        }

        FileHandler.SaveProgram(GetCurrentScriptName(), json);
        SetupScriptOptions();
    }

    public void OnNodeConnect(StringName from, int fromPort, StringName to, int toPort)
    {
        // A link from a block to itself is rejected.
        if (to == from)
        {
            return;
        }

        ConnectNodes(from, fromPort, to, toPort);
    }

    private void ConnectNodes(StringName from, int fromPort, StringName to, int toPort)
    {
        // Each output port holds at most one link. Further links from an occupied output are
        // dropped silently, including those made while loading, while an input port can take many.
        if (HasOutputConnection(from, fromPort))
        {
            return;
        }

        editorWindow.ConnectNode(from, fromPort, to, toPort);
    }

    private bool HasOutputConnection(StringName from, int fromPort)
    {
        foreach (Godot.Collections.Dictionary connection in editorWindow.GetConnectionList())
        {
            if (connection["from_node"].AsStringName() == from && (int)connection["from_port"] == fromPort)
            {
                return true;
            }
        }

        return false;
    }

    private ScriptGraphSerializer CreateSerializer()
    {
        // The serializer gets the same add and connect callbacks, so loaded graphs follow the
        // one-link-per-output rule.
        return new ScriptGraphSerializer(editorWindow, DSLNodes, node => AddLoadedNode(node), (from, fromPort, to, toPort) => ConnectNodes(from, fromPort, to, toPort));
    }

    public void OnNodeDisconnect(StringName from, int fromPort, StringName to, int toPort)
    {
        editorWindow.DisconnectNode(from, fromPort, to, toPort);
    }
}
