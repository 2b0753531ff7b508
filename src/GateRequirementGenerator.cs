/*
 * Assigns each layer's gate a set of crafted ingredients and amounts, working through the layers
 * in array order. A resource list shared across all layers grows as each layer's own resources and
 * the items they make craftable are added, so later layers can draw on everything earlier layers
 * unlocked. For each layer, BuildRequirementOptions collects the craftable items and their
 * craft-time range, and ApplyLayerRequirements picks items whose craft time lies near a target set
 * by the layer's depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public static class GateRequirementGenerator
{
    private class GateRequirementOptions
    {
        /// <summary>
        /// Rebuilt fresh for every layer, so an item craftable in an earlier layer is offered again
        /// here.
        /// </summary>
        public List<ItemData> PossibleIngredients = new();
        public double LowestCraftTime = double.MaxValue;
        public double HighestCraftTime;
    }

    public static void ApplyGateRequirements(Layer[] layers)
    {
        var availableResources = new List<string>();

        foreach (var layer in layers)
        {
            var options = BuildRequirementOptions(layer, availableResources);
            ApplyLayerRequirements(layer, options);
        }
    }

    private static GateRequirementOptions BuildRequirementOptions(
        Layer layer,
        List<string> availableResources
    )
    {
        var options = new GateRequirementOptions();

        foreach (var resource in layer.currentResources)
        {
            if (!availableResources.Contains(resource))
                availableResources.Add(resource);
        }

        bool addedNewIngredient;

        // Repeats full passes until one adds nothing, so an item whose inputs were only just added
        // in this pass is still found.
        do
        {
            addedNewIngredient = false;

            foreach (var item in GameData.availableItems.Values)
            {
                if (options.PossibleIngredients.Any(existing => existing.Id == item.Id))
                    continue;

                if (!CanCraftItem(item, availableResources))
                    continue;

                options.PossibleIngredients.Add(item);
                availableResources.Add(item.Id);

                options.LowestCraftTime = Mathf.Min(options.LowestCraftTime, item.CraftTime);
                options.HighestCraftTime = Mathf.Max(options.HighestCraftTime, item.CraftTime);

                addedNewIngredient = true;
            }
        }
        while (addedNewIngredient);

        return options;
    }

    private static bool CanCraftItem(ItemData item, List<string> availableResources)
    {
        return item.Inputs.All(input => availableResources.Contains(input.Item));
    }

    private static void ApplyLayerRequirements(Layer layer, GateRequirementOptions options)
    {
        double goalCraftTime = GetGoalCraftTime(layer, options);

        // Integer division: level 7 gives 1 + 2 = 3 ingredients, and level 9 or deeper is capped
        // at 4.
        int amountOfGateIngredients = Mathf.Clamp(1 + layer.level / 3, 1, 4);
        float craftTimeModifier = 0f;

        for (int i = 0; i < amountOfGateIngredients; i++)
        {
            var validIngredients = GetValidIngredients(
                layer,
                options,
                goalCraftTime,
                craftTimeModifier
            );

            // Retries the same slot with the time window widened by a further 5% of the goal on
            // each side.
            if (validIngredients.Count == 0)
            {
                i--;
                craftTimeModifier += 0.05f;
                continue;
            }

            AddGateIngredient(layer, validIngredients);
            // Each new slot starts again from an exact-time match.
            craftTimeModifier = 0f;
        }
    }

    private static double GetGoalCraftTime(Layer layer, GateRequirementOptions options)
    {
        // Level 5 of a ruin size of 10 gives 0.5, a goal midway between the fastest and slowest
        // craft times.
        float levelRatio = Mathf.Clamp((float)layer.level / GameData.ruinSize, 0f, 1f);

        return Mathf.Lerp(
            options.LowestCraftTime,
            options.HighestCraftTime,
            levelRatio
        );
    }

    private static List<ItemData> GetValidIngredients(
        Layer layer,
        GateRequirementOptions options,
        double goalCraftTime,
        float craftTimeModifier
    )
    {
        // With goal 10 and modifier 0.1 the window is 9 to 11; at modifier 0 only items with
        // exactly the goal time qualify.
        double craftTimeLower = goalCraftTime - goalCraftTime * craftTimeModifier;
        double craftTimeUpper = goalCraftTime + goalCraftTime * craftTimeModifier;

        return options.PossibleIngredients
            .Where(item =>
            {
                if (item.CraftTime < craftTimeLower || item.CraftTime > craftTimeUpper)
                    return false;

                // Skips items already on this gate, so a gate never lists the same item twice.
                return !layer.gateIngredients.Any(
                    ingredient => ingredient.Item == item.Id
                );
            })
            .ToList();
    }

    private static void AddGateIngredient(
        Layer layer,
        List<ItemData> validIngredients
    )
    {
        ItemData chosen = validIngredients[GameData.rand.Next(validIngredients.Count)];

        layer.gateIngredients.Add(new Ingredient
        {
            Item = chosen.Id,
            Amount = GameData.rand.Next(
                3 + layer.level * 2,
                9 + layer.level * 4
            )
        });
    }
}
