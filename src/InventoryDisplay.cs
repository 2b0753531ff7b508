/*
 * Keeps a panel's item list and space label in step with the shared GameData inventory. The panel
 * subscribes to the inventory's update event while it is in the tree. It rebuilds on each update
 * and each time it becomes visible. A rebuild discards every row, then instantiates one
 * ItemDisplay per inventory item.
 */
using Godot;

public partial class InventoryDisplay : PanelContainer
{
    [Export]
    VBoxContainer itemList;

    [Export]
    RichTextLabel inventorySpace;

    /// <summary>
    /// Loaded once per panel and reused for every row.
    /// </summary>
    private readonly PackedScene itemDisplayPrefab = ResourceLoader.LoadItemDisplay();

    public override void _Ready()

    {
        GameData.inventory.OnInventoryUpdate += OnInventoryUpdate;
    }

    public override void _ExitTree()
    {
        // Unsubscribing on leaving the tree stops the shared inventory from calling back into a
        // panel that is gone.
        GameData.inventory.OnInventoryUpdate -= OnInventoryUpdate;
    }

    public override void _Notification(int id)
    {
        if (id == NotificationVisibilityChanged)
        {
            // A hidden panel skips the rebuild and catches up when shown again.
            if (!Visible)
            {
                return;
            }
            ReloadItems();
            UpdateInventorySpace();
        }
    }

    void UpdateInventorySpace()
    {
        // Capacity is the per-robot size times the robot count, so 10 and 3 with four entries give
        // "Used space: 4/30"; entries count, not amounts.
        inventorySpace.Text = $"Used space: {GameData.inventory.items.Count}/{GameData.inventory.maxInventorySize * GameData.maxRobotCount}";
    }

    public void ReloadItems()
    {
        ClearItems();
        foreach (var item in GameData.inventory.items)
        {
            itemList.AddChild(CreateItemDisplay(item));
        }
    }

    void ClearItems()
    {
        foreach (Node child in itemList.GetChildren())
        {
            // QueueFree only deletes at frame end, so detaching first keeps old rows from sitting
            // beside new ones.
            itemList.RemoveChild(child);
            child.QueueFree();
        }
    }

    ItemDisplay CreateItemDisplay(Item item)
    {
        var itemDisplay = itemDisplayPrefab.Instantiate<ItemDisplay>();
        itemDisplay.item = item;

        itemDisplay.text.Text = item.data.GetReadableName();
        // Shows the stack fill, e.g. "5/20".
        itemDisplay.amount.Text = $"{item.currentAmount}/{item.data.StackSize}";
        itemDisplay.texture.Texture = ResourceLoader.LoadPath(item.data.Texture);

        return itemDisplay;
    }

    public void OnInventoryUpdate(object sender, System.EventArgs args)
    {
        ReloadItems();
        UpdateInventorySpace();
    }
}
