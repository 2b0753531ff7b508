/*
 * Holds stacked items in a list of slots capped at maxInventorySize times GameData.maxRobotCount,
 * and raises OnInventoryUpdate after each successful add or remove. AddItem first checks
 * GetFreeCapacity, then tops up partial stacks before opening new slots. TryRemoveItem first
 * checks GetItemAmount, then drains slots from the end. CanCraft only reads totals and changes
 * nothing.
 */
using Godot;
using System.Collections.Generic;

public class Inventory
{
    public event System.EventHandler OnInventoryUpdate;

    public List<Item> items = new List<Item>();

    public int maxInventorySize = 10;

    public bool AddItem(Item item, int amount)
    {
        // The whole amount is rejected before any slot is touched, so a failed add changes nothing
        // and raises no event.
        if(GetFreeCapacity(item.data.Id, item.data.StackSize) < amount)
        {
            return false;
        }

        int amountLeft = amount;

        foreach(Item slot in items)
        {
            if(slot.data.Id != item.data.Id)
            {
                continue;
            }

            if(slot.currentAmount >= slot.data.StackSize)
            {
                continue;
            }

            int freeSpace = slot.data.StackSize - slot.currentAmount;
            int amountToAdd = System.Math.Min(amountLeft, freeSpace);

            slot.currentAmount += amountToAdd;
            amountLeft -= amountToAdd;

            if(amountLeft <= 0)
            {
                NotifyInventoryChanged();
                return true;
            }
        }

        // Reached only when partial stacks could not absorb everything; each new slot takes up to
        // one full stack.
        while(amountLeft > 0 && items.Count < maxInventorySize * GameData.maxRobotCount)
        {
            int amountToAdd = System.Math.Min(amountLeft, item.data.StackSize);

            items.Add(new Item { data = item.data, currentAmount = amountToAdd});

            amountLeft -= amountToAdd;
        }

        NotifyInventoryChanged();
        return amountLeft <= 0;
    }

    /// <summary>
    /// Per-unit ingredient counts are scaled by amount, so 3 units of a recipe needing 2 ore
    /// require 6 ore in total.
    /// </summary>
    public bool CanCraft(List<Ingredient> neededIngredients, int amount)
    {
        foreach(Ingredient ingredient in neededIngredients)
        {
            if(GetItemAmount(ingredient.Item) < ingredient.Amount * amount)
            {
                return false; 
            }
        }
        return true;
    }

    public void RemoveItem(string id, int amount)
    {
        TryRemoveItem(id, amount);
    }

    public bool TryRemoveItem(string id, int amount)
    {
        if (GetItemAmount(id) < amount)
        {
            return false;
        }

        int amountLeft = amount;
        // Walks backward so that RemoveAt on an emptied slot does not shift slots not yet visited.
        for (int i = items.Count - 1; i >= 0 && amountLeft > 0; i--)
        {
            Item slot = items[i];
            if (slot.data.Id != id)
            {
                continue;
            }

            int amountToRemove = System.Math.Min(slot.currentAmount, amountLeft);
            slot.currentAmount -= amountToRemove;
            amountLeft -= amountToRemove;

            if (slot.currentAmount <= 0)
            {
                items.RemoveAt(i);
            }
        }

        NotifyInventoryChanged();
        return true;
    }

    public int GetItemAmount(string id)
    {
        int itemAmount = 0;

        foreach (Item item in items)
        {
            if(item.data.Id == id)
            {
                itemAmount += item.currentAmount;
            }
        }

        return itemAmount;
    }

    void NotifyInventoryChanged()
    {
        OnInventoryUpdate?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Counts the room left in matching slots plus a full stack for each empty slot, using the
    /// passed stackSize for both. With 10 slots in total and one of them holding 30 of a 50-stack
    /// item: 20 + 9 × 50 = 470.
    /// </summary>
    public int GetFreeCapacity(string id, int stackSize)
    {
        int freeCapacity = 0;

        foreach(Item item in items)
        {
            if(item.data.Id == id)
            {
                freeCapacity += stackSize - item.currentAmount;
            }
        }

        int emptySlots = (maxInventorySize * GameData.maxRobotCount) - items.Count;
        freeCapacity += emptySlots * stackSize;

        return freeCapacity;
    }
}
