/*
 * Research topic definitions read from JSON, with effects listed as stat and value pairs.
 * Research.Execute pays Inputs once and then waits CraftTime seconds. Research.Complete then
 * passes Effects to GameData.robotStats.Apply.
 */
using Godot;
using System.Collections.Generic;
using System.Text.Json.Serialization;

public class ResearchData
{
    /// <summary>
    /// the 'index' of the recipe
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; }

    /// <summary>
    /// a list of the needed ingredients to proceed
    /// </summary>
    [JsonPropertyName("inputs")]
    public List<Ingredient> Inputs { get; set; }

    /// <summary>
    /// the needed research in order to craft
    /// </summary>
    [JsonPropertyName("research")]
    public string Research { get; set; }

    [JsonPropertyName("crafttime")]
    public double CraftTime { get; set; }

    [JsonPropertyName("texture")]
    public string Texture { get; set; }

    [JsonPropertyName("effects")]
    public List<ResearchEffect> Effects { get; set; }

    public string GetReadableName() => ItemData.GetReadableName(Id);
    public static string GetIndex(string readable) => ItemData.GetIndex(readable);
}

public class ResearchEffect
{
    /// <summary>
    /// Matched by exact string in GetDisplayText.
    /// </summary>
    [JsonPropertyName("stat")]
    public string Stat { get; set; }

    /// <summary>
    /// A fraction for percentage stats and a plain count for robot_count_increase.
    /// </summary>
    [JsonPropertyName("value")]
    public float Value { get; set; }

    public string GetDisplayText()
    {
        // Percentage stats hold fractions that are shown rounded to a whole percent, so 0.15 reads
        // "Robot speed +15%". The robot count shows Value as it is, and an unknown stat falls back
        // to its raw id.
        return Stat switch
        {
            "robot_speed_bonus" => $"Robot speed +{Value * 100f:0}%",
            "robot_energy_use_reduction" => $"Robot energy use -{Value * 100f:0}%",
            "robot_heat_gain_reduction" => $"Robot heat gain -{Value * 100f:0}%",
            "robot_cooling_bonus" => $"Robot cooling +{Value * 100f:0}%",
            "robot_maintenance_loss_reduction" => $"Robot maintenance loss -{Value * 100f:0}%",
            "robot_minimum_efficiency_bonus" => $"Damaged robot efficiency +{Value * 100f:0}%",
            "robot_count_increase" => $"Allows more robots +{Value}",
            _ => Stat
        };
    }
}
