/*
 * Shows every research topic as a node in a GraphEdit and advances topics that are being
 * researched. Each topic's state comes from its own state and its prerequisite's state.
 * RecalculateResearchStates settles these states, and SetupGraph then rebuilds the whole graph
 * from them. A rebuild follows each start or finish. Node positions are saved by topic id across
 * rebuilds, and automatic arrangement runs only on the first build.
 */
using Godot;
using System.Collections.Generic;
using System.Text;

public partial class ResearchList : PanelContainer
{
	[Export] private GraphEdit researchGraph;

	private bool hasArrangedNodes = false;
	private Dictionary<string, Vector2> nodePositions = new Dictionary<string, Vector2>();
	private List<Research> currentResearch = new List<Research>();

	public override void _Ready()
	{
		// States are settled before collecting RESEARCHING topics so the graph and the list start
		// from consistent values.
		RecalculateResearchStates();

		// A topic restored from a save as RESEARCHING goes on from its elapsed time.
		foreach (Research research in GameData.availableResearch.Values)
		{
			if (research.state == ResearchState.RESEARCHING)
				currentResearch.Add(research);
		}

		if (Visible)
			SetupGraph();
	}

	public override void _Process(double delta)
	{
		if (currentResearch.Count <= 0)
			return;

		// Finished topics are gathered first and removed afterwards, because removing from
		// currentResearch while enumerating it would throw.
		List<Research> finishedResearch = new List<Research>();

		foreach (Research research in currentResearch)
		{
			ResearchResult result = research.Execute(delta);

			if (IsResearchFinished(research, result))
				finishedResearch.Add(research);
		}

		if (finishedResearch.Count <= 0)
			return;

		foreach (Research research in finishedResearch)
			currentResearch.Remove(research);

		// The graph is rebuilt only on frames where at least one topic finished.
		RecalculateResearchStates();
		SetupGraph();
	}

	private bool IsResearchFinished(Research research, ResearchResult result)
	{
		if (result == ResearchResult.FINISHED)
			return true;

		if (result != ResearchResult.FINISHED_PARENT)
			return false;

		// A FINISHED_PARENT result puts the topic back to AVAILABLE and still takes it off the
		// running list.
		research.state = ResearchState.AVAILABLE;
		return true;
	}

	public void SetupGraph()
	{
		// Positions must be read before ClearGraph frees the nodes; CreateResearchNode restores
		// them by node name, which is the topic id.
		RememberNodePositions();
		ClearGraph();

		CreateResearchNodes();
		CreateResearchConnections();

		if (!hasArrangedNodes)
		{
			researchGraph.ArrangeNodes();
			hasArrangedNodes = true;
		}
	}

	private void RememberNodePositions()
	{
		foreach (Node child in researchGraph.GetChildren())
		{
			if (child is not GraphNode graphNode)
				continue;

			nodePositions[graphNode.Name] = graphNode.PositionOffset;
		}
	}

	private void ClearGraph()
	{
		foreach (var connection in researchGraph.GetConnectionList())
		{
			researchGraph.DisconnectNode(
				connection["from_node"].AsStringName(),
				(int)connection["from_port"],
				connection["to_node"].AsStringName(),
				(int)connection["to_port"]
			);
		}

		foreach (Node child in researchGraph.GetChildren())
		{
			if (child is not GraphNode)
				continue;

			// Detaching immediately, not just queueing the free, lets a new node take the same
			// name in this frame instead of getting a generated one, so HasNode and the saved
			// positions still match by id.
			researchGraph.RemoveChild(child);
			child.QueueFree();
		}
	}

	private void CreateResearchNodes()
	{
		foreach (Research research in GameData.availableResearch.Values)
		{
			GraphNode researchNode = CreateResearchNode(
				research.data.Id,
				research.data.Texture,
				research.state
			);

			researchGraph.AddChild(researchNode);
		}
	}

	private void CreateResearchConnections()
	{
		foreach (Research research in GameData.availableResearch.Values)
		{
			string parentId = research.data.Research;
			string childId = research.data.Id;

			if (string.IsNullOrEmpty(parentId))
				continue;

			// HasNode works with the raw id because each GraphNode is named after its topic id;
			// links to parents without a node are skipped.
			if (!researchGraph.HasNode(parentId))
				continue;

			if (!researchGraph.HasNode(childId))
				continue;

			// Both ends use slot 0, the only slot CreateResearchNode enables.
			researchGraph.ConnectNode(parentId, 0, childId, 0);
		}
	}

	private GraphNode CreateResearchNode(string id, string texturePath, ResearchState state)
	{
		Research research = GameData.availableResearch[id];
		Texture2D texture = GD.Load<Texture2D>(texturePath);
		Color color = GetColorByState(state);
		// The tooltip's owned/required counts are captured now and refresh only when the graph is
		// rebuilt.
		string tooltip = GetResearchTooltip(research);

		TextureRect icon = new TextureRect
		{
			Texture = texture,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			CustomMinimumSize = new Vector2(64, 64),
			SelfModulate = color
		};

		Button researchButton = new Button
		{
			Text = GetResearchButtonText(research, state),
			Disabled = state != ResearchState.AVAILABLE || !research.CanStart(),
			TooltipText = tooltip
		};

		researchButton.Pressed += () => OnResearchPressed(id);

		GraphNode node = new GraphNode
		{
			Name = id,
			Title = Research.GetReadableName(id),
			SelfModulate = color,
			TooltipText = tooltip
		};

		if (nodePositions.ContainsKey(id))
			node.PositionOffset = nodePositions[id];

		node.SetSlot(
			0,
			true,
			0,
			Colors.White,
			true,
			0,
			Colors.White
		);

		node.AddChild(icon);
		node.AddChild(researchButton);

		return node;
	}

	private void OnResearchPressed(string id)
	{
		Research research = GameData.availableResearch[id];

		if (!research.CanStart())
			return;

		// Without this check a topic could be listed twice and advanced twice per frame.
		if (currentResearch.Contains(research))
			return;

		research.state = ResearchState.RESEARCHING;
		currentResearch.Add(research);

		RecalculateResearchStates();
		SetupGraph();
	}

	private string GetResearchButtonText(Research research, ResearchState state)
	{
		if (state == ResearchState.RESEARCHED)
			return "Done";

		if (state == ResearchState.RESEARCHING)
			return "Researching";

		if (state == ResearchState.LOCKED)
			return "Locked";

		if (!research.CanStart())
			return "Missing items";

		return "Research";
	}

	private string GetResearchTooltip(Research research)
	{
		StringBuilder text = new StringBuilder();

		text.AppendLine(Research.GetReadableName(research.data.Id));
		text.AppendLine();

		text.AppendLine("Costs:");

		if (research.data.Inputs.Count <= 0)
			text.AppendLine("- None");

		foreach (Ingredient input in research.data.Inputs)
		{
			text.Append("- ");
			text.Append(ItemData.GetReadableName(input.Item));
			text.Append(": ");
			text.Append(GameData.inventory.GetItemAmount(input.Item));
			text.Append("/");
			text.AppendLine(input.Amount.ToString());
		}

		text.AppendLine();
		text.Append("Time: ");
		// The "0" format rounds to a whole number, e.g. 12.6 shows as 13.
		text.AppendLine(research.data.CraftTime.ToString("0"));

		if (research.data.Effects == null || research.data.Effects.Count <= 0)
			return text.ToString();

		text.AppendLine();
		text.AppendLine("Effects:");

		foreach (ResearchEffect researchEffect in research.data.Effects)
		{
			text.Append("- ");
			text.AppendLine(researchEffect.GetDisplayText());
		}

		return text.ToString();
	}

	private void RecalculateResearchStates()
	{
		// Passes repeat until nothing changes, because one topic's new state can change its
		// children's state. Example: if a child is visited before its parent, which has no
		// prerequisite, the child stays LOCKED and the parent becomes RESEARCHED; the next pass
		// makes the child AVAILABLE.
		bool changed = true;

		while (changed)
		{
			changed = false;

			foreach (Research research in GameData.availableResearch.Values)
			{
				ResearchState updatedState = GetUpdatedResearchState(research);

				if (research.state == updatedState)
					continue;

				research.state = updatedState;
				changed = true;
			}
		}
	}

	private ResearchState GetUpdatedResearchState(Research research)
	{
		// RESEARCHED is checked first so it is never downgraded.
		if (research.state == ResearchState.RESEARCHED)
			return ResearchState.RESEARCHED;

		// A topic with no prerequisite id counts as RESEARCHED unless it is already RESEARCHING.
		if (research.data.Research.Length <= 0)
			return ResearchState.RESEARCHED;

		if (research.state == ResearchState.RESEARCHING)
			return ResearchState.RESEARCHING;

		// The prerequisite must be a key in availableResearch, or this lookup throws.
		if (GameData.availableResearch[research.data.Research].state == ResearchState.RESEARCHED)
			return ResearchState.AVAILABLE;

		return ResearchState.LOCKED;
	}

	private Color GetColorByState(ResearchState state)
	{
		switch (state)
		{
			case ResearchState.AVAILABLE:
				return Colors.White;
			case ResearchState.LOCKED:
				return new Color(0.6f, 0.6f, 0.6f, 0.5f);
			case ResearchState.RESEARCHED:
				return new Color(0.7f, 1f, 0.7f, 1f);
			case ResearchState.RESEARCHING:
				return new Color(0.3f, 1f, 0.3f, 1f);
		}

		// Red marks any state value not handled above.
		return Colors.Red;
	}
}
