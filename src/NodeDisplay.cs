/*
 * Serves as the base for graph nodes that each edit one ProgramNode. Load builds a display from a
 * saved node name and content, and it creates the program node before LoadContent runs. _Ready,
 * which runs when the display enters the tree, keeps that node and then calls SetupDisplay.
 * Subclasses supply the node type and their field handling through the virtual methods.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class NodeDisplay : GraphNode
{
	public ProgramNode node;
	private bool isHighlighted = false;
	public override void _Ready()
	{
		// A node already set by Load is kept; otherwise the subclass creates one, and the base
		// class's null result skips setup.
		if (node == null)
		{
			node = CreateProgramNode();
		}
		if (node == null) { return; }
		SetupDisplay();
	}
	public static NodeDisplay Load(string nodeName, string content, Dictionary<ProgramNode, PackedScene> DSLNodes)
	{
		// Removes CRLF pairs and trims the ends; content that ends up empty yields no display.
		string processedContent = content.Replace("\r\n", "").Trim();
		if (processedContent.Length <= 0)
		{
			return null;
		}

		PackedScene nodePrefab = GetPrefab(nodeName.Trim().ToLower(), DSLNodes);
		if (nodePrefab == null)
		{
			return null;
		}

		NodeDisplay display = nodePrefab.Instantiate<NodeDisplay>();
		display.node = display.CreateProgramNode();

		display.LoadContent(display, processedContent);
		return display;
	}
	protected virtual ProgramNode CreateProgramNode()
	{
		return null;
	}
	protected virtual void LoadContent(NodeDisplay display, string content) {}
	public virtual void SetupDisplay() { }
	public virtual void ReadParameters() { }
	public void SetHighlighted(bool highlighted)
	{
		// Returns early when the state is unchanged, so the colour is only written on a real
		// change.
		if (isHighlighted == highlighted)
		{
			return;
		}

		isHighlighted = highlighted;
		SelfModulate = highlighted ? UIStyle.GetWarningColor() : Colors.White;
	}
	public HBoxContainer GetValueContainer()
	{
		return GetNode<HBoxContainer>("./Values");
	}
	protected HBoxContainer GetValueContainer(NodeDisplay display)
	{
		return display.GetValueContainer();
	}
	static PackedScene GetPrefab(string nodeName, Dictionary<ProgramNode, PackedScene> DSLNodes)
	{
		foreach (ProgramNode programNode in DSLNodes.Keys)
		{
			// Load lowercased the name, so matching is case-insensitive and the first matching key
			// wins; no match returns null.
			if (programNode.DisplayText.ToLower() == nodeName)
			{
				return DSLNodes[programNode];
			}
		}
		return null;
	}
}
