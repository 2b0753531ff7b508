using Godot;
using System.Collections.Generic;

public static class ResourceDistributor
{
    public static Dictionary<string, Texture2D> resources = ResourceLoader.LoadResourceSymbols();
    public static Dictionary<string, float[]> weights = ResourceLoader.LoadResourceWeights();

    public static string GetResource(int layer)
    {
        return ChooseWeighted(layer);
    }

    private static string ChooseWeighted(int layer)
    {
        // Sum of all weights -> normalization factor
        float normalization = 0f;
        foreach(string res in resources.Keys)
            normalization += GetWeight(res, layer);

        // Random roll
        float rand = (float)(GameData.rand.NextDouble() * normalization);

        float curr = 0f;
        foreach (string res in resources.Keys)
        {
            curr += GetWeight(res, layer);
            if(rand <= curr)
                return res;
        }

        // Reached only when rounding leaves the roll above the final sum or no weights exist.
        return "stone";
    }

    private static float GetWeight(string resource, int layer)
    {
        // Lerp with the layer's depth ratio as t: weights [1, 3] give 1 at the top and 2 half-way
        // down the ruin.
        return Mathf.Lerp(weights[resource][0], weights[resource][1], Mathf.Clamp((float)layer / GameData.ruinSize, 0f, 1f));
    }
}
