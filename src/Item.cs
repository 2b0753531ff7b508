/*
 * Tracks one crafting job for an item type. Each Craft call advances time and adds one unit to
 * GameData.inventory for each elapsed CraftTime, then reports when the requested count is done.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

public enum CraftingResult
{
    FAILED,
    CRAFTING,
    FINISHED
}

public class Item
{
    public ItemData data;
    public int currentAmount;
    public double elapsedCraftTime;
    public int amountCrafted;

    public CraftingResult Craft(int amount, double delta)
    {
        elapsedCraftTime += delta;

        if (elapsedCraftTime >= data.CraftTime)
        {
            // Subtracting instead of resetting carries overshoot into the next unit, and each call
            // makes at most one unit.
            elapsedCraftTime -= data.CraftTime;
            if (!GameData.inventory.AddItem(this, 1))
            {
                return CraftingResult.FAILED;
            }

            foreach (Ingredient ingredient in data.Inputs)
            {
                GameData.inventory.RemoveItem(ingredient.Item, ingredient.Amount);
            }

            amountCrafted++;
            if (amountCrafted >= amount)
            {
                amountCrafted = 0;
                elapsedCraftTime = 0;
                return CraftingResult.FINISHED;
            }
        }

        return CraftingResult.CRAFTING;
    }
}
