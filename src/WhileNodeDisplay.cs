/*
 * Edits a while node's item, comparator and amount through an Item OptionButton, a Comparator
 * OptionButton and an Amount SpinBox. SetupDisplay fills the item list with researched items and
 * reselects the node's current item and comparator. ReadParameters reads the controls back into
 * the node. LoadContent restores values from saved comma-separated text.
 */
using Godot;
using System;

[GlobalClass]
public partial class WhileNodeDisplay : NodeDisplay
{
    protected override ProgramNode CreateProgramNode()
    {
        return new WhileNode();
    }

    protected override void LoadContent(NodeDisplay display, string content)
    {
        HBoxContainer container = GetValueContainer(display);
        // Fields 1 to 3 are expected as "Item:…", "Comparator:…" and "Amount:…". With fewer fields
        // an index error is thrown.
        string[] parts = content.Split(",");
        string item = parts[1].Replace("Item:", "").Trim();
        string comparator = parts[2].Replace("Comparator:", "").Trim();
        // An item of "empty", in any case, leaves both the item and the comparator unset. The
        // amount is still loaded.
        if (item.ToLower() != "empty")
        {
            if (display.node is WhileNode whileNode)
            {
                whileNode.selectedItem = new Item{data = GameData.availableItems[item]};
                whileNode.comparator = comparator;
            }
        }
        string amount = parts[3].Replace("Amount:", "").Trim();
        // The amount goes into the SpinBox only.
        container.GetNode<SpinBox>("./Amount").Value = int.Parse(amount);
    }

    public override void ReadParameters()
    {
        if (node is not WhileNode whileNode)
        {
            return;
        }
        HBoxContainer container = GetValueContainer();
        OptionButton itemButton = container.GetNode<OptionButton>("./Item");
        // Items are added with id -1, so Godot uses their index as the id and GetSelectedId can be
        // passed to GetItemText. Only the part of the label before the first ":" is used to look
        // the item up.
        string itemName = itemButton.GetItemText(itemButton.GetSelectedId()).Split(":")[0];
        // If the label does not map to a known item, for example the "Select item..." entry, the
        // previous selection is kept.
        if(GameData.availableItems.ContainsKey(ItemData.GetIndex(itemName))){
            whileNode.selectedItem = new Item{data = GameData.availableItems[ItemData.GetIndex(itemName)]};
        }
        
        whileNode.amount = (int) container.GetNode<SpinBox>("./Amount").Value;
        OptionButton comparatorButton = container.GetNode<OptionButton>("./Comparator");
        // -1 means no comparator is selected. The node's comparator is then left as it was.
        if(comparatorButton.GetSelectedId() == -1) {
            return;
        }
        whileNode.comparator = comparatorButton.GetItemText(comparatorButton.GetSelectedId());
    }
    

    public override void SetupDisplay()
    {
        if (node is not WhileNode whileNode)
        {
            return;
        }
        HBoxContainer container = GetValueContainer();
        OptionButton itemButton = container.GetNode<OptionButton>("./Item");
        // The list is rebuilt on every call. The placeholder sits at index 0, followed by only
        // those items whose research is RESEARCHED.
        itemButton.Clear();
        itemButton.AddItem("Select item...", -1);
        foreach(ItemData itemData in GameData.availableItems.Values)
        {
            if (GameData.availableResearch[itemData.Research].state == ResearchState.RESEARCHED)
            {
                itemButton.AddItem(itemData.GetReadableName(), -1);
            }
        }
        if (whileNode.selectedItem != null)
        {
            for (int i = 0; i < itemButton.ItemCount; i++)
            {
                // An entry matches when its label prefix maps to the stored item's Id. If the item
                // is no longer listed, nothing is selected by this loop.
                if (ItemData.GetIndex(itemButton.GetItemText(i).Split(":")[0]) == whileNode.selectedItem.data.Id)
                {
                    itemButton.Select(i);
                    break;
                }
            }
        }
        
        
        OptionButton comparatorButton = container.GetNode<OptionButton>("./Comparator");
        
        if (whileNode.comparator != null)
        {
            
            for (int i = 0; i < comparatorButton.ItemCount; i++)
            {
                // The comparator is restored by exact text match. Without a match the button's
                // selection is not changed.
                if (comparatorButton.GetItemText(i) == whileNode.comparator) {
                    comparatorButton.Select(i);
                    break;
                }
            }
        }
    }
}
