/*
 * Maps a craft node's item and amount between a saved string, the UI controls and the CraftNode.
 * LoadContent reads the saved fields. SetupDisplay rebuilds the item dropdown and reselects the
 * current item. ReadParameters copies the controls back into the node. An entry's text before its
 * first colon, passed through ItemData.GetIndex, links each dropdown entry to an item key.
 */
using Godot;
using System;

public partial class CraftNodeDisplay : NodeDisplay
{
	protected override ProgramNode CreateProgramNode()
	{
		return new CraftNode();
	}
	protected override void LoadContent(NodeDisplay display, string content)
	{
		HBoxContainer valueContainer = GetValueContainer(display);

		string[] splitContent = content.Split(",");
		// Field 1 holds the item key after "Item:"; the value "empty", in any letter case, leaves
		// selectedItem unset.
		string itemId = splitContent[1].Replace("Item:", "").Trim();
		if (itemId.ToLower() != "empty")
		{
			if (display.node is CraftNode craftNode)
			{
				craftNode.selectedItem = new Item() { data = GameData.availableItems[itemId] };
			}
		}

		// Field 2 holds the amount; int.Parse throws if the text is not a whole number.
		string amount = splitContent[2].Replace("Amount:", "").Trim();
		valueContainer.GetNode<SpinBox>("./Amount").Value = int.Parse(amount);
	}
	public override void ReadParameters()
	{
		if (node is not CraftNode craftNode) { return; }
		
		HBoxContainer valueContainer = GetValueContainer();
		OptionButton itemOption = valueContainer.GetNode<OptionButton>("./Item");
		// The text before the first colon is taken as the item name, so entries are expected to
		// start with "<name>:".
		string itemName = itemOption.GetItemText(itemOption.GetSelectedId()).Split(":")[0];
		// If the name maps to no known key, the node keeps its previous selectedItem.
		if (GameData.availableItems.ContainsKey(ItemData.GetIndex(itemName)))
		{
			craftNode.selectedItem = new Item() { data = GameData.availableItems[ItemData.GetIndex(itemName)] };
		}

		craftNode.amount = (int)valueContainer.GetNode<SpinBox>("./Amount").Value;
	}
	public override void SetupDisplay()
	{
		if (node is not CraftNode craftNode) { return; }

		OptionButton itemOption = GetValueContainer().GetNode<OptionButton>("./Item");
		itemOption.Clear();
		itemOption.AddItem("Select item...");

		foreach (ItemData itemData in GameData.availableItems.Values)
		{
			// Only researched items with at least one input are offered, so items without recipe
			// inputs never appear.
			if (GameData.availableResearch[itemData.Research].state == ResearchState.RESEARCHED && itemData.Inputs.Count > 0)
			{
				itemOption.AddItem(itemData.GetCraftingDisplay());
			}
		}

		if (craftNode.selectedItem != null)
		{
			// Each entry's key comes from its text before the colon, and the first entry whose key
			// equals the node's item Id is selected.
			for (int i = 0; i < itemOption.ItemCount; i++)
			{
				if (ItemData.GetIndex(itemOption.GetItemText(i).Split(":")[0]) == craftNode.selectedItem.data.Id)
				{
					itemOption.Select(i);
					break;
				}
			}
		}
	}
}
