/*
 * Binds a conditional node's item, comparator and amount to its UI. LoadContent reads three
 * labelled fields from a comma-separated save string. SetupDisplay fills the item dropdown with
 * every researched item, then reselects the stored item and comparator. ReadParameters writes the
 * dropdown and spin box choices back to the IfNode.
 */
using Godot;
using System;

public partial class IfNodeDisplay : NodeDisplay
{
	protected override ProgramNode CreateProgramNode()
	{
		return new IfNode();
	}
	protected override void LoadContent(NodeDisplay display, string content)
	{
		HBoxContainer valueContainer = GetValueContainer(display);

		string[] splitContent = content.Split(",");
		string itemId = splitContent[1].Replace("Item:", "").Trim();
		// Fields 1 to 3 hold the item key, the comparator text and the amount, each after its
		// label.
		string comparator = splitContent[2].Replace("Comparator:", "").Trim();
		// When the item is "empty", the comparator is not applied either, so both keep their
		// defaults; the amount still loads.
		if (itemId.ToLower() != "empty")
		{
			if (display.node is IfNode ifNode)
			{
				ifNode.selectedItem = new Item() { data = GameData.availableItems[itemId] };
				ifNode.comparator = comparator;
			}
		}

		string amount = splitContent[3].Replace("Amount:", "").Trim();
		valueContainer.GetNode<SpinBox>("./Amount").Value = int.Parse(amount);
	}
	public override void ReadParameters()
	{
		if (node is not IfNode ifNode) { return; }
		HBoxContainer valueContainer = GetValueContainer();

		OptionButton itemOption = valueContainer.GetNode<OptionButton>("./Item");
		// The item name is the text before the first colon of the selected entry.
		string itemName = itemOption.GetItemText(itemOption.GetSelectedId()).Split(":")[0];
		// A name that maps to no known key leaves the previous selectedItem in place.
		if (GameData.availableItems.ContainsKey(ItemData.GetIndex(itemName)))
		{
			ifNode.selectedItem = new Item() { data = GameData.availableItems[ItemData.GetIndex(itemName)] };
		}
		
		ifNode.amount = (int)valueContainer.GetNode<SpinBox>("./Amount").Value;

		OptionButton comparatorOption = valueContainer.GetNode<OptionButton>("./Comparator");
		// With no comparator selected, the node keeps its existing comparator, while the amount
		// above has already been written.
		if (comparatorOption.GetSelectedId() == -1)
		{
			return;
		}
		string comparator = comparatorOption.GetItemText(comparatorOption.GetSelectedId());
		ifNode.comparator = comparator;
	}
	public override void SetupDisplay()
	{
		if (node is not IfNode ifNode) { return; }
		HBoxContainer valueContainer = GetValueContainer();

		OptionButton itemOption = valueContainer.GetNode<OptionButton>("./Item");
		itemOption.Clear();
		itemOption.AddItem("Select item...");

		foreach (ItemData itemData in GameData.availableItems.Values)
		{
			// Unlike the craft display, this list includes every researched item, whether or not
			// it has inputs, shown by its readable name.
			if (GameData.availableResearch[itemData.Research].state == ResearchState.RESEARCHED)
			{
				itemOption.AddItem(itemData.GetReadableName());
			}
		}

		if (ifNode.selectedItem != null)
		{
			for (int i = 0; i < itemOption.ItemCount; i++)
			{
				if (ItemData.GetIndex(itemOption.GetItemText(i).Split(":")[0]) == ifNode.selectedItem.data.Id)
				{
					itemOption.Select(i);
					break;
				}
			}
		}

		OptionButton comparatorOption = valueContainer.GetNode<OptionButton>("./Comparator");
		// The comparator dropdown is not rebuilt here; an entry is selected only when its text
		// exactly equals the stored comparator.
		if (ifNode.comparator != null)
		{
			for (int i = 0; i < comparatorOption.ItemCount; i++)
			{
				if (comparatorOption.GetItemText(i) == ifNode.comparator)
				{
					comparatorOption.Select(i);
					break;
				}
			}
		}
	}
}
