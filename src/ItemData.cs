/*
 * A recipe definition read from JSON, plus helpers that turn snake_case ids into display names and
 * back.
 */
using Godot;
using System.Collections.Generic;
using System.Text.Json.Serialization;

public class ItemData
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("inputs")]
    public List<Ingredient> Inputs { get; set; }

    [JsonPropertyName("output")]
    public Ingredient Output { get; set; }

    [JsonPropertyName("workstation")]
    public string Workstation { get; set; }

    [JsonPropertyName("texture")]
    public string Texture { get; set; }

    [JsonPropertyName("research")]
    public string Research { get; set; }

    [JsonPropertyName("crafttime")]
    public double CraftTime { get; set; }

    [JsonPropertyName("stacksize")]
    public int StackSize { get; set; }

    public string GetReadableName() => GetReadableName(Id);
    public static string GetReadableName(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return "";
        }

        // Lowercases the text, then capitalises the first letter, so "iron_ore" becomes "Iron
        // ore"; GetIndex turns that back into "iron_ore".
        string s = input.Replace("_", " ").ToLower();

        return char.ToUpper(s[0]) + s.Substring(1);
    }

    public static string GetIndex(string readable)
    {
        return readable.ToLower().Replace(" ", "_");
    }

    public string GetCraftingDisplay()
    {
        // The early return is needed because the trim below would otherwise cut the header's
        // trailing space and carriage return when no ingredient line follows.
        if (Inputs.Count <= 0)
        {
            return GetReadableName() + ": \r";
        }

        string text = GetReadableName() + ": \r";

        foreach (var item in Inputs)
        {
            text = text + $"{GetReadableName(item.Item)} ({item.Amount}),\r";
        }

        // Drops the trailing comma and carriage return after the last ingredient, so an input of 2
        // iron_ore yields "Name: \rIron ore (2)".
        text = text.Remove(text.Length - 2);

        return text;
    }
}
